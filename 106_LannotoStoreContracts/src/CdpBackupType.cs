using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Unknown (0) is the default for an unset value.
    /// </summary>
    [DataContract]
    public enum CdpBackupType
    { 
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        Milestone = 1,

        [EnumMember]
        Interim = 2,
        [EnumMember] OneTime = 3,
        [EnumMember] PinnedBackupVersion = 4,
        [EnumMember]
        Scheduled = 5,
        [EnumMember]
        Normal = 6,
        [EnumMember]
        Retry = 7,
        [EnumMember]
        LogHistory = 8,
        // The job handler's (281) name for no (valid) backup type.
        Invalid = Unknown,
        // Appended for the offsite server library (264), which names them.
        [EnumMember] SinglePass = 9,
        [EnumMember] Stable = 10,
        [EnumMember] Sync = 11,
    }
}
