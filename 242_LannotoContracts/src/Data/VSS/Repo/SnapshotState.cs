/*
 * Tracks a stored snapshot from request through creation to active, failed or archived; Unknown is
 * zero.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.VSS.Repo
{
    [DataContract]
    public enum SnapshotState
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Requested,
        [EnumMember]
        Creating,
        [EnumMember]
        Active,
        [EnumMember]
        Failed,
        [EnumMember]
        Archived
    }
}
