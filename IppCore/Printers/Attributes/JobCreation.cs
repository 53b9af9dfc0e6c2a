/*
 * Names of the fourteen job-creation attributes, each listed once. The field is readonly but the
 * list it holds is not, so Add or Remove through it changes what every reader sees.
 */
using System.Collections.Generic;

namespace IppCore.Printers.Attributes
{
    public static class JobCreation
    {
        public static readonly IList<string> JobCreationAttributes =  new List<string> {
                "copies",
                "ipp-attribute-fidelity",
                "job-name",
                "media",
                "media-col",
                "finishings",
                "orientation-requested",
                "multiple-document-handling",
                "page-ranges",
                "output-bin",
                "print-color-mode",
                "print-quality",
                "printer-resolution",
                "sides"
            };
    }
}
