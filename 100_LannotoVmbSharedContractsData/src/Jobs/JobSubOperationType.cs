using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs
{
    /// <summary>
    /// None is 0, so a plain operation has no sub-type.
    /// </summary>
    [DataContract]
    public enum JobSubOperationType
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        SandboxRestore = 1,

        [EnumMember]
        ReverseSeed = 2,

        [EnumMember]
        ReplicationAdd = 3,

        [EnumMember]
        ReplicationAttach = 4,

        [EnumMember]
        CrossPlatform = 5,
        [EnumMember]
        Verification = 6,
        [EnumMember]
        FullVerification = 7,
        [EnumMember]
        RemoteNoneIncremental = 8,
        [EnumMember]
        Restore = 9,
        // The start and stop of a replication session.
        [EnumMember]
        ReplicationStart = 10,
        [EnumMember]
        ReplicationStop = 11,
        [EnumMember]
        RemoteBackupAsDiff = 12
    }
}
