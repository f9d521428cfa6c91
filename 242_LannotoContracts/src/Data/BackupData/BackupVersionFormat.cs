using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.BackupData
{
    /// <summary>
    /// Explicit numbers keep Version5 at 0, which makes it the default when a value is missing.
    /// </summary>
    [DataContract]
    public enum BackupVersionFormat
    {
        [EnumMember]
        Version5 = 0,
        [EnumMember]
        Version7 = 1,
        [EnumMember]
        BackupChain = 2,
        // Appended for the offsite server library (264), which names them.
        [EnumMember] LocalTimeWithInternalTimeFormat = 3,
        [EnumMember] UtcWithInternalTimeFormat = 4,
    }
}
