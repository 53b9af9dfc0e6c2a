/*
 * Keyword values for jpeg-features-supported, and the unit byte that ends a resolution value.
 */
namespace IppCore.Printers.Attributes
{
    public static class JpegFeaturesSupported
    {
        public const string None = "none";
        public const string Arithmetic = "arithmetic";
        public const string Cmyk = "cmyk";
        public const string Deep = "deep";
        public const string Hierarchical = "hierarchical";
        public const string Icc = "icc";
        public const string Lossless = "lossless";
        public const string Progressive = "progressive";
    }

    public enum Metric : byte
    {
        /// <summary>
        /// 3 means dots per inch and 4 means dots per centimeter, as IPP defines these units.
        /// </summary>
        Dpi = 0x03,
        Dpc = 0x04
    }
}
