/*
 * Hole-punch choices by edge and hole count; Unset has value 0 and is the default.
 */
namespace Contracts
{
    public enum Punching
    {
        Unset,
        LeftTwoHoles,
        LeftThreeHoles,
        LeftFourHoles,
        RightTwoHoles,
        RightThreeHoles,
        RightFourHoles,
        TopTwoHoles,
        TopThreeHoles,
        TopFourHoles
    }
}
