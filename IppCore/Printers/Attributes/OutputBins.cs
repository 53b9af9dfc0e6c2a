/*
 * Output-bin keyword as an instance field, so reading it needs an object.
 */
namespace IppCore.Printers.Attributes
{
    public class OutputBins
    {
        public readonly string AirPrintDefault = "auto";
    }
}
