using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Cdp
{
    /// <summary>
    /// Unknown is first and so is the default value 0 for an unset field.
    /// </summary>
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
        MilestoneSendToCloud,
        [EnumMember]
        MilestoneSendToCloudTransient,
        [EnumMember]
        MilestoneSendToCloudWarningDuringCheckpointMerge,
        [EnumMember]
        InProgress,
        [EnumMember]
        MilestoneCommitted,
        [EnumMember]
        CommittedCrash,
        [EnumMember]
        Physical,
        [EnumMember]
        MilestonePlus,
        [EnumMember]
        MilestoneUpload,
        [EnumMember]
        Normal,
        [EnumMember]
        ChainedMarkerHistoryType,
        [EnumMember]
        ChainedHistoryType,
        [EnumMember]
        FileLevelBackup,
        // Appended for the backup data manager (218), which names them: ByTime, Forced and
        // Persistent are the kinds it counts neither as milestones nor as protected data;
        // IncrementalBackup is what it reads for a history row written without a kind.
        [EnumMember]
        ByTime,
        [EnumMember]
        Forced,
        [EnumMember]
        Persistent,
        [EnumMember]
        IncrementalBackup,
        // Appended for the offsite server library (264), which names them.
        [EnumMember] ConsolidatedHistoryBackup = 36,
        [EnumMember] HistoryBackup = 37,
        [EnumMember] PointInTimeConsolidatedHistoryBackup = 38,
        // Other names of this version's kinds, which the retention policies and milestone
        // providers (243, 254) read: the same values, not kinds of their own.
        LastMilestone = CdpMilestone, WriteFilter = Scheduled, WriteFilterMilestone = Manual, Interim = CdpInterim,
        BackupCycleEnded = CdpMilestone, UserInterim = CdpInterim, UserContinuousInterim = Scheduled, UserContinuousManual = Manual,
    }
}
