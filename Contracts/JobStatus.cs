/*
 * Names the states of a print job, each mapped by EnumMember to an uppercase string for
 * data-contract serialization.
 */
using System.Runtime.Serialization;

namespace Contracts
{
    public enum JobStatus
    {
        [EnumMember(Value = "ACCEPTED")]
        Accepted,

        [EnumMember(Value = "PRINTED")]
        Printed,

        [EnumMember(Value = "PRINTING")]
        Printing,

        [EnumMember(Value = "PENDING")]
        Pending,

        [EnumMember(Value = "REQUEUED")]
        Requeued,

        [EnumMember(Value = "CANCELED")]
        Canceled,
    }
}
