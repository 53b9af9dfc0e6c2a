/*
 * Four printer-kind keywords held as instance readonly fields, so callers need an object.
 */
namespace IppCore.Printers.Attributes
{
    public class PrinterKind
    {
        public readonly string Disc = "disc";
        public readonly string Document = "document";
        public readonly string Label = "label";
        public readonly string LargeFormat = "large-format";
    }
}
