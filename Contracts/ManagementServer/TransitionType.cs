/*
 * Distinguishes an immediate transition from a scheduled one, with no serialization names set.
 */
namespace Contracts.ManagementServer
{
    public enum TransitionType
    {
        Immediate,

        Scheduled
    }
}
