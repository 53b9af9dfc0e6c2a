/*
 * Enum values for printer-state, the 3 to 5 codes that IPP defines.
 */
namespace IppCore.Printers.Enums
{
    public enum PrinterState
    {
        Idle = 0x03,
        Processing = 0x04,
        Stopped = 0x05
    }
}
