/*
 * Two printer-state-reason keywords as static readonly fields, readable without an instance.
 */
namespace IppCore.Printers.Attributes
{
    public class PrinterStateReasons
    {
        public static readonly string None = "none";
        public static readonly string Shutdown = "shutdown";
    }
}
