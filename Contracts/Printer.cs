namespace Contracts
{
    /// <summary>
    /// A printer that jobs are sent to.
    /// </summary>
    public class Printer
    {
        public PrinterVendor Vendor { get; set; }

        public string HostName { get; set; }

        /// <summary>
        /// The printer's LPD port and queue.
        /// </summary>
        public int Port { get; set; } = 515;

        public string Queue { get; set; }

        public bool IsAvailable { get; set; } = true;
    }
}
