/*
 * Holds the finishing a job carries in two shapes. FinishingOptions is immutable and set once
 * through its constructor. BasicOptions is mutable, with defaults that FinishingOptionParser
 * overwrites from the header. An extension tells which side options are duplex.
 */
using Contracts;

namespace JobReceiver
{
    /// <summary>
    /// The finishing a job asks for.
    /// </summary>
    public class FinishingOptions
    {
        /// <summary>
        /// Every parameter has a default, so callers name only what they set; anything left out
        /// stays Unset, NoFolding, false or null.
        /// </summary>
        public FinishingOptions(bool forceBw = false, SideFinishingOption side = SideFinishingOption.Unset,
            PageRange pageRange = null, int? copiesCount = null, PaperSize paperSize = null,
            Stapling stapling = Stapling.Unset, Punching punching = Punching.Unset, Folding folding = Folding.NoFolding,
            SafeQCloudBinding? binding = null, string watermarkText = null)
        {
            ForceBw = forceBw;
            Side = side;
            PageRange = pageRange;
            CopiesCount = copiesCount;
            PaperSize = paperSize;
            Stapling = stapling;
            Punching = punching;
            Folding = folding;
            Binding = binding;
            WatermarkText = watermarkText;
        }

        public bool ForceBw { get; }
        public SideFinishingOption Side { get; }
        public PageRange PageRange { get; }
        public int? CopiesCount { get; }
        public PaperSize PaperSize { get; }
        public Stapling Stapling { get; }
        public Punching Punching { get; }
        public Folding Folding { get; }
        public SafeQCloudBinding? Binding { get; }
        public string WatermarkText { get; }
    }

    /// <summary>
    /// The finishing read from a job's header.
    /// </summary>
    public class BasicOptions
    {
        public bool IsBW { get; set; }
        /// <summary>
        /// Simplex and one copy are the starting values, so a header with no duplex or copies key
        /// reads as a single simplex copy.
        /// </summary>
        public SideFinishingOption Side { get; set; } = SideFinishingOption.Simplex;
        /// <summary>
        /// Derived from Side on each read, so it follows any later change to Side.
        /// </summary>
        public bool IsDuplex => Side.IsDuplex();
        public int Copies { get; set; } = 1;
        public Stapling Stapling { get; set; }
        public Punching Punching { get; set; }
        public SafeQCloudBinding? Binding { get; set; }
    }

    /// <summary>
    /// NoFolding is the only member, and it is the constructor's default.
    /// </summary>
    public enum Folding
    {
        NoFolding
    }

    /// <summary>
    /// The driver that made a job, as its PJL comments tell.
    /// </summary>
    public enum Driver
    {
        Default,
        Hcp,
        SafeQ,
        PCL
    }

    public static class SideFinishingOptionExtensions
    {
        public static bool IsDuplex(this SideFinishingOption side)
        {
            // Only the three duplex members give true; Simplex and Unset give false.
            return side == SideFinishingOption.Duplex || side == SideFinishingOption.DuplexLongEdge
                || side == SideFinishingOption.DuplexShortEdge;
        }
    }
}
