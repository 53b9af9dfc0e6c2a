/*
 * Capability and handling tags covering page description languages, device features, forcing
 * options, finishing, document formats and 3D printing.
 */
namespace Contracts
{
    public enum Tag
    {
        /// <summary>
        /// PostScript is 0 and each later member is one more, so inserting a tag shifts the value
        /// of every tag after it.
        /// </summary>
        PostScript,

        Pcl5,

        PclXl,

        Prescribe,

        Pjl,

        Hpgl,

        Rpcs,

        Other,

        Cpca,

        Pdf,

        Qpdl,

        Pcl3Gui,

        HasA3,

        HasDuplex,

        EcoMode,

        Colour,

        DeleteJob,

        Virtual,

        DoNotForce,

        ForceBW,

        ForceDuplex,

        Mobile,

        ForceSimplex,

        XcptXerox,

        // Finishing.
        Stapling,

        Punching,

        Folding,

        Binding,

        // Document format.
        Xps,

        // 3D print job.
        Print3D
    }
}
