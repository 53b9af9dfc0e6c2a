/*
 * Classifies a page's color content as blank, black-and-white or color.
 */
namespace Contracts
{
    public enum PageColor
    {
        Blank,
        BlackAndWhite,
        Color
    }
}
