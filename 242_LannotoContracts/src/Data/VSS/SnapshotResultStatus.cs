using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.VSS
{
    /// <summary>
    /// Unknown is 0. Creating is 7, after the failure values, so its number does not show where
    /// it falls in the order of states; the VSS manager's states follow it.
    /// </summary>
    [DataContract]
    public enum SnapshotResultStatus
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Requested,
        [EnumMember]
        Successful,
        [EnumMember]
        SnapshotFailed,
        [EnumMember]
        VssLimitReached,
        [EnumMember]
        Error,
        [EnumMember]
        VssTimeout,
        [EnumMember]
        Creating,
        [EnumMember]
        Processing,
        [EnumMember]
        CacheHit,
        [EnumMember]
        TooManySnapshots,
        [EnumMember]
        SnapshotTaking,
        [EnumMember]
        ErrorWithDetails,
        [EnumMember]
        FailedWithError,
    }
}
