/*
 * Two override keywords held as instance fields, so reading either needs an object.
 */
namespace IppCore.Printers.Attributes
{
    public class PdlOverrideSupported
    {
        public readonly string AttemptedAirPrintDefault = "attempted";
        public readonly string Guaranteed = "guaranteed";
    }
}
