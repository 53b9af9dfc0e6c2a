/*
 * Supported quality values. The array is readonly only as a reference, so its elements can be
 * overwritten.
 */
namespace IppCore.Printers.Attributes
{
    public static class PrintQualitySupported
    {
        public static readonly int[] Quality = new int[] { 3, 4, 5 };
    }
}
