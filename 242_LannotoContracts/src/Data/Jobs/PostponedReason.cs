/*
 * Data-contract enum of why a job was postponed, with explicit values None (0), CbtBoundary (1)
 * and InterimFailed (2).
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
{
    [DataContract]
    public enum PostponedReason
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        CbtBoundary = 1,
        [EnumMember]
        InterimFailed = 2,
    }
}
