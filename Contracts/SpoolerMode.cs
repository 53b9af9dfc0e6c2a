/*
 * Spooler modes; Client, not Unknown, is the default value 0.
 */
namespace Contracts
{
    public enum SpoolerMode
    {
        Client,
        Server,
        Unknown
    }
}
