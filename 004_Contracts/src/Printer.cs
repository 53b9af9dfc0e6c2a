namespace Contracts
{
    /// <summary>
    /// A printer that jobs are sent to.
    /// </summary>
    public class Printer
    {
        public PrinterVendor Vendor { get; set; }

        public string HostName { get; set; }

        public bool IsAvailable { get; set; } = true;
    }
}
