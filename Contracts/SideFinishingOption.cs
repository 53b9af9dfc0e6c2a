/*
 * Simplex and duplex choices, including the duplex edge; Unset is the default value 0.
 */
namespace Contracts
{
    public enum SideFinishingOption
    {
        Unset,
        Duplex,
        Simplex,
        DuplexLongEdge,
        DuplexShortEdge
    }
}
