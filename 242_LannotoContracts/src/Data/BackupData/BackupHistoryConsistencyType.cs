/*
 * Data-contract enum of how consistent a backup history entry is; Unknown is 0, the default.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.BackupData
{
    [DataContract]
    public enum BackupHistoryConsistencyType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        ApplicationConsistent,
        [EnumMember]
        CrashConsistent
    }
}
