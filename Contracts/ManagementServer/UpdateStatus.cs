/*
 * States of an update, each serialized through EnumMember under an uppercase string, so UpToDate
 * becomes UP_TO_DATE with an underscore.
 */
using System.Runtime.Serialization;

namespace Contracts.ManagementServer
{
    public enum UpdateStatus
    {
        [EnumMember(Value = "PENDING")]
        Pending,

        [EnumMember(Value = "UPDATING")]
        Updating,

        [EnumMember(Value = "FAILED")]
        Failed,

        [EnumMember(Value = "UP_TO_DATE")]
        UpToDate
    }
}
