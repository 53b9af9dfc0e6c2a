/*
 * Punching options by edge and hole count, with Off as the default value 0.
 */
namespace Contracts
{
    public enum SafeQCloudPunching
    {
        Off,
        Left2,
        Left3,
        Left4,
        Right2,
        Right3,
        Right4,
        Top2,
        Top3,
        Top4
    }
}
