/*
 * Data contract enum for a job group's early snapshot: Pending, Processing, then Ready or Failed.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
{
    [DataContract]
    public enum JobGroupEarlySnapshotStatus
    {
        [EnumMember]
        Pending,
        [EnumMember]
        Processing,
        [EnumMember]
        Ready,
        [EnumMember]
        Failed
    }
}
