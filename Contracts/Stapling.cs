/*
 * Staple count and placement choices, with Unset as the default value 0.
 */
namespace Contracts
{
    public enum Stapling
    {
        Unset,
        TopLeftOneStaple,
        TopRightOneStaple,
        TopTwoStaples,
        LeftTwoStaples,
        RightTwoStaples
    }
}
