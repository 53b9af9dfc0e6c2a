/*
 * Enum values for print-quality, numbered from 3 as IPP defines them.
 */
namespace IppCore.Printers.Enums
{
    public enum PrintQuality
    {
        Draft = 0x03,
        Normal = 0x04,
        High = 0x05
    }
}
