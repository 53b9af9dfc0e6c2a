/*
 * Lists the supported resolutions, currently one at 600 by 600 Dpi, and encodes them as bytes.
 * DefaultResolution is the first entry, and the byte properties encode afresh on each access.
 * Emptying the list makes every first-entry read throw InvalidOperationException.
 */
using System.Collections.Generic;
using System.Linq;
using IppCore.Helpers;

namespace IppCore.Printers.Attributes
{
    public static class PrinterResolutions
    {
        public static Resolution DefaultResolution => SupportedResolutions.First();

        public static List<byte[]> SupportedResolutionsAsBytes => SupportedResolutions.Select(r => r.GetResolutionAsBytes()).ToList();

        public static byte[] DefaultResolutionAsBytes => SupportedResolutions.First().GetResolutionAsBytes();

        public static readonly List<Resolution> SupportedResolutions = new List<Resolution>()
        {
            new Resolution(600, 600, Metric.Dpi)
        };
    }

    public struct Resolution
    {        
        public Resolution(int x, int y, Metric metric)
        {
            feed = x;
            crossFeed = y;
            this.metric = metric;
        }

        public byte[] GetResolutionAsBytes()
        {
            // Produces nine bytes: feed and crossFeed as big-endian Int32, then the metric cast to
            // one byte. For 600 by 600, the first eight bytes are 00 00 02 58 twice.
            return EndianParser.ConvertInt32ToBigEndian(feed).Concat(EndianParser.ConvertInt32ToBigEndian(crossFeed)).Concat(new byte[] { (byte)metric }).ToArray();
        }


        private readonly int feed, crossFeed;
        private readonly Metric metric;
    }
}
