using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.VSS
{
    /// <summary>
    /// Unknown is 0. Creating comes last at 7, after the failure values, so its number does not
    /// show where it falls in the order of states.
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
    }
}
