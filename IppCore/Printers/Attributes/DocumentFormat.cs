using System.Collections.Generic;

namespace IppCore.Printers.Attributes
{
    /// <summary>
    /// Document formats this service lists as accepted, as MIME type strings.
    /// </summary>
    public static class DocumentFormat
    {
        /// <summary>
        /// Public, mutable static list, so anything holding it sees later edits. Order is kept as
        /// written, each format once.
        /// </summary>
        public static List<string> DocumentFormatList = new List<string> { "text/plain",
                                                                             "application/pdf",
                                                                             "image/jpeg",
                                                                             "image/urf",
                                                                             "text/html",
                                                                             "application/postscript", 
                                                                             "application/octet-stream" };
    }
}
