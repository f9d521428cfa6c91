using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers
{
    /// <summary>
    /// Unknown (0) is the default, used for LatestBackupResult before any backup result exists.
    /// </summary>
    [DataContract]
    public enum BaseResult
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Success,
        [EnumMember]
        Failed,
        [EnumMember]
        Aborted,
        [EnumMember]
        InProgress,
        [EnumMember]
        Postponed,
        // As in the Lannoto.Vmb.SharedContracts copy of this enum.
        [EnumMember]
        RanWithExceptionWarnings,
        [EnumMember]
        RolledBack,
        [EnumMember]
        NotStarted,
        [EnumMember]
        Skipped,
        // The offsite server library's (264) names.
        [EnumMember] StoreInUnlockedDb = 10,
    }
}
