/*
 * Two kinds of network entry: NrgGroup has value 0 and DefaultFlexiSpooler has value 1.
 */
namespace Contracts
{
    public enum NetworkEntryType
    {
        NrgGroup,

        DefaultFlexiSpooler,
    }
}
