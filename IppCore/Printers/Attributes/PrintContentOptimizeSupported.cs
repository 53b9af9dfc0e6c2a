/*
 * Content-optimize keyword as an instance field, so reading it needs an object.
 */
namespace IppCore.Printers.Attributes
{
    public class PrintContentOptimizeSupported
    {
        public readonly string Auto = "auto";
    }
}
