/*
 * Enum values for orientation-requested, numbered from 3 as IPP defines them.
 */
namespace IppCore.Printers.Enums
{
    public enum Orientation
    {
        Portrait = 0x03,
        Landscape = 0x04,
        ReverseLandscape = 0x05,
        ReversePortrait = 0x06,
        None = 0x07
    }

}
