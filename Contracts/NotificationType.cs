/*
 * Three notification severities; unlike LogLevel, these members carry no EnumMember serialization
 * names.
 */
namespace Contracts
{
    public enum NotificationType
    {
        Info,

        Warning,

        Error
    }
}
