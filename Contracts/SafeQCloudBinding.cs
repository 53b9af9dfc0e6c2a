/*
 * Binding edge options; BindLeft has value 0 and is the default.
 */
namespace Contracts
{
    public enum SafeQCloudBinding
    {
        BindLeft,
        BindRight,
        BindTop,
        BindBottom
    }
}
