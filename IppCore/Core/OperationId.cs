/*
 * Operation codes for the 16-bit operation-id field of an IPP request header, backed by short so a
 * value casts straight to those two bytes. Reserved and unlisted codes are skipped, and the CUPS
 * code sits in the vendor range that starts at 0x4000.
 */
namespace IppCore.Core
{
    public enum OperationId : short
    {
        UnsupportedOperation = 0x0000, //Not used in IPP
        PrintJob = 0x0002,
        PrintUri = 0x0003,
        ValidateJob = 0x0004,
        CreateJob = 0x0005,
        SendDocument = 0x0006,
        SendUri = 0x0007,
        CancelJob = 0x0008,
        GetJobAttributes = 0x0009,
        GetJobs = 0x000A,
        GetPrinterAttributes = 0x000B,
        HoldJob = 0x000C,
        ReleaseJob = 0x000D,
        RestartJob = 0x000E,
        PausePrinter = 0x0010,
        ResumePrinter = 0x0011,
        PurgeJobs = 0x0012,
        SetPrinterAttributes = 0x0013,
        /// <summary>
        /// https://tools.ietf.org/html/rfc3380#section-3.2.7
        /// </summary>
        GetPrinterSupportedValues = 0x0015,
        /// <summary>
        /// https://tools.ietf.org/html/rfc3380#section-3.2.4
        /// </summary>

        CancelMyJobs = 0x0039,
        /// <summary>
        /// https://tools.ietf.org/html/rfc3380#section-3.3.2
        /// </summary>

        CloseJob = 0x003B,
        /// <summary>
        /// Asks the printer to make itself noticed using the actions listed under
        /// identify-actions-supported.
        /// </summary>
        IdentifyPrinter = 0x003c,

        #region CUPS specific operations

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/mt595858(v=winembedded.82).aspx#impl_ipp_printer_defaults_defaults_operations_supported 
        /// </summary>
        CUPSGetPrinters = 0x4002//16386
        #endregion
    }
}
