/*
 * Data-contract enum classifying each backup history entry, numbered implicitly from Unknown (0)
 * to MilestoneSendToCloudWarningDuringCheckpointMerge (21). VersionDetails carries one per version
 * and defaults it to Unknown.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Cdp
{
    [DataContract]
    public enum CdpBackupHistoryType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        CdpMilestone,
        [EnumMember]
        CdpInterim,
        [EnumMember]
        Scheduled,
        [EnumMember]
        Manual,
        [EnumMember]
        LastMilestone,
        [EnumMember]
        WriteFilter,
        [EnumMember]
        WriteFilterMilestone,
        /// <summary>
        /// Interim (8) and Interims (9) are distinct values; because numbers follow position,
        /// inserting a member above them shifts both and every later one.
        /// </summary>
        [EnumMember]
        Interim,
        [EnumMember]
        Interims,
        [EnumMember]
        Milestone,
        [EnumMember]
        ImageMilestone,
        [EnumMember]
        Full,
        [EnumMember]
        Immediate,
        [EnumMember]
        StartMilestone,
        [EnumMember]
        BackupCycleEnded,
        [EnumMember]
        UserInterim,
        [EnumMember]
        UserContinuousInterim,
        [EnumMember]
        UserContinuousManual,
        [EnumMember]
        MilestoneSendToCloud,
        [EnumMember]
        MilestoneSendToCloudTransient,
        [EnumMember]
        MilestoneSendToCloudWarningDuringCheckpointMerge
    }
}
