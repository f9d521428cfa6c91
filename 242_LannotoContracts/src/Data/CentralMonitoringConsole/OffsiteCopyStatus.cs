using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.CentralMonitoringConsole
{
    /// <summary>
    /// This mirrors BackupStatus for offsite copies, using the same 48-hour window. Keep the two
    /// enums in step.
    /// </summary>
    [DataContract]
    public enum OffsiteCopyStatus
    {
        /// <summary>
        /// Last copy for all VMs is successful
        /// </summary>
        [EnumMember]
        LastCopyForAllVmsOk,

        /// <summary>
        /// OR condition of 1) last successful copy was more than 48 hours ago and 2) there was a copy that happened in the last 48 hours
        /// A subtle but important aspect here is that the specific VM from Case 4 is not being considered here as vm specific status is not being aggregated.
        /// </summary>
        [EnumMember]
        StaleCopyOfMoreThan48Hours,

        /// <summary>
        /// Last copy for 1 or more VMs has an ErrorLevel of error
        /// </summary>
        [EnumMember]
        OneOrMoreCopyErrors,

        /// <summary>
        /// Last copy for one or more VMs has an ErrorLevel of warning
        /// </summary>
        [EnumMember]
        OneOrMoreCopyWarnings,

        /// <summary>
        /// Last copy for least one is virtual machine is more than 48 hours old
        /// </summary>
        [EnumMember]
        StaleCopyNeverTaken,

        /// <summary>
        /// There is currently a copy in progress
        /// </summary>
        [EnumMember]
        CopyInProgress,
        /// <summary>
        /// There is a pending copy
        /// </summary>
        [EnumMember]
        CopyPending,
        /// <summary>
        /// If the status can not be determined, this is the status that is used.
        /// </summary>
        [EnumMember]
        Unknown,
        // Appended for the MSP client (294), which names them.
        [EnumMember] UnprotectedData,
        [EnumMember] LongTimeSinceLastOffsiteCopy,
        [EnumMember] Healthy,
        [EnumMember] NeverRun,
        [EnumMember] Warnings,
        [EnumMember] LastOffsiteCopyFailed,
        // The central monitoring provider's (207) names: two new statuses, then its names for
        // the statuses above.
        [EnumMember]
        NotOffsiteCopied,
        [EnumMember]
        NotConfigured,
        Success = LastCopyForAllVmsOk,
        StaleOffsiteCopy = StaleCopyOfMoreThan48Hours,
        OffsiteCopyError = OneOrMoreCopyErrors,
        OffsiteCopyWarning = OneOrMoreCopyWarnings,
        OffsiteCopyQueued = CopyPending,
        OffsiteCopyInProgress = CopyInProgress
    }
}
