/*
 * Long or short edge, with explicit values 0 and 1 so that the numbering stays fixed.
 */
namespace Contracts
{
    public enum SafeQCloudSide
    {
        LONG = 0,
        SHORT = 1,
    }
}
