namespace IppCore.Printers.Attributes
{
    /// <summary>
    /// Values for finishings enum attributes. The gap between 0x09 and 0x14 is values this enum
    /// does not define, so unknown values received from a printer will not match a named member.
    /// </summary>
    public enum FinishingsSupported
    {
        None = 0x03,
        Staple = 0x04,
        Punch = 0x05,
        Cover = 0x06,
        Bind = 0x07,
        SaddleStitch = 0x08,
        EdgeStitch = 0x09,
        StapleTopLeft = 0x14,
        StapleBottomLeft = 0x15,
        StapleTopRight = 0x16,
        StapleBottomRight = 0x17,
        EdgeStitchLeft = 0x18
        //staple-top-left   (0x14) An IPP "finishings" keyword that selects a top-left staple.
        //staple-bottom-left(0x15) An IPP "finishings" keyword that selects a bottom-left staple.
        //staple-top-right(0x16) An IPP "finishings" keyword that selects a top-right staple.
        //staple-bottom-right  (0x17) An IPP "finishings" keyword that selects a bottom-right staple.
        //edge-stitch-left (0x18) An IPP "finishings" keyword that selects stitching along the left edge.
    }
}
