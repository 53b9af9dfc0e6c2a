/*
 * Media-type keyword as an instance field, so reading it needs an object.
 */
namespace IppCore.Printers.Attributes
{
    public class MediaTypeSupported
    {
        public readonly string AirPrintDefault = "auto";
    }
}
