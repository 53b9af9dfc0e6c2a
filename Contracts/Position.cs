/*
 * A three-by-three grid of positions, ordered row by row from the top left.
 */
namespace Contracts
{
    public enum Position
    {
        TopLeft,
        TopCenter,
        TopRight,

        MiddleLeft,
        MiddleCenter,
        MiddleRight,

        BottomLeft,
        BottomCenter,
        BottomRight,
    }
}
