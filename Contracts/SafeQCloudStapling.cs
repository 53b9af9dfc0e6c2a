/*
 * Stapling positions, with Off as the default value 0.
 */
namespace Contracts
{
    public enum SafeQCloudStapling
    {
        Off,
        UpperLeft,
        UpperRight,
        LeftW,
        RightW,
        UpperW,
        CenterW,
    }
}
