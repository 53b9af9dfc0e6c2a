/*
 * Color-mode keywords as compile-time constants, usable in switch labels without creating an
 * instance.
 */
namespace IppCore.Jobs.Attributes
{
    public class PrintColorMode
    {
        public const string Auto = "auto";
        public const string AutoMonochrome = "auto-monochrome";
        public const string Monochrome = "monochrome";
        public const string Color = "color";
    }
}
