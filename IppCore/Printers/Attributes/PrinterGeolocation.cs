/*
 * One geolocation keyword as a static readonly field, readable without an instance.
 */
namespace IppCore.Printers.Attributes
{
    public class PrinterGeolocation
    {
        public static readonly string OutOfBand = "out-of-band";
    }
}
