/*
 * Media-source keyword held as an instance field, so reading it needs an object.
 */
namespace IppCore.Printers.Attributes
{
    public class MediaSourceSupported
    {
        public readonly string AirPrintDefault = "auto";
    }
}
