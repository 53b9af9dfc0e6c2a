/*
 * Feature keywords as const strings. Const values are copied into any calling assembly at compile
 * time, so changing one here means those callers must be rebuilt.
 */
namespace IppCore.Printers.Attributes
{
    public class IppFeaturesSupported
    {
        public const string AirPrintv16 = "airprint-1.6";
        public const string AirPrintv15 = "airprint-1.5";
        public const string None = "none";
        public const string JobSave = "job-save";
        public const string PageOverrides = "page-overrides";
        public const string ProofPrint = "proof-print";
        public const string SubscriptionObject = "subscription-object";
    }
}
