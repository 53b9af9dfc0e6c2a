/*
 * The same four color-mode keywords as PrintColorMode, but as instance readonly fields, so reading
 * them needs an object.
 */
namespace IppCore.Printers.Attributes
{
    public class PrintColorModeSupported
    {
        public readonly string Auto = "auto";
        public readonly string AutoMonochrome = "auto-monochrome";
        public readonly string Monochrome = "monochrome";
        public readonly string Color = "color";
    }
}
