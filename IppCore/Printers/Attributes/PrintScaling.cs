/*
 * Scaling keywords as constants, with Scaling gathering all five in declaration order. That list
 * is readonly only as a reference and can still be edited.
 */
using System.Collections.Generic;

namespace IppCore.Printers.Attributes
{
    public static class PrintScaling
    {
        public const string Auto = "auto";
        public const string AutoFit = "auto-fit";
        public const string Fill = "fill";
        public const string Fit = "fit";
        public const string None = "none";

        public static readonly List<string> Scaling = new List<string>
        {
            Auto, AutoFit, Fill, Fit, None
        };
    }
}
