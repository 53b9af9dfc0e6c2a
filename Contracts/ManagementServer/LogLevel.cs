/*
 * Log severity levels in rising order from Debug to Error, each serialized under the uppercase
 * string given by EnumMember.
 */
using System.Runtime.Serialization;

namespace Contracts.ManagementServer
{
    public enum LogLevel
    {
        [EnumMember(Value = "DEBUG")]
        Debug,

        [EnumMember(Value = "INFO")]
        Info,

        [EnumMember(Value = "WARN")]
        Warn,

        [EnumMember(Value = "ERROR")]
        Error
    }
}
