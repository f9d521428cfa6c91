using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.CentralMonitoringConsole
{
    /// <summary>
    /// Every window here is 48 hours. Unknown is the fallback when no other case applies.
    /// </summary>
    [DataContract]
    public enum BackupStatus
    {
        /// <summary>
        /// Last Backup for All VMs is successful
        /// </summary>
        [EnumMember]
        LastBackupForAllVmsOk,

        /// <summary>
        /// OR condition of 1) last successful backup was more than 48 hours ago and 2) there was a backup that happened in the last 48 hours
        /// A subtle but important aspect here is that the specific VM from Case 4 is not being considered here as vm specific status is not being aggregated.
        /// </summary>
        [EnumMember]
        StaleBackupOfMoreThan48Hours,

        /// <summary>
        /// Last backup for 1 or more VMs has an ErrorLevel of Error
        /// </summary>
        [EnumMember]
        OneOrMoreBackupErrors,

        /// <summary>
        /// Last backup for one or more VMs has an ErrorLevel of Warning
        /// </summary>
        [EnumMember]
        OneOrMoreBackupWarnings,

        /// <summary>
        /// Last copy for at least one VM is more than 48 hours old (VM level aggregated status is stale)
        /// </summary>
        [EnumMember]
        StaleCopyNeverTaken,

        /// <summary>
        /// There is currently a backup in progress
        /// </summary>
        [EnumMember]
        BackupInProgress,
        /// <summary>
        /// There is pending backup
        /// </summary>
        [EnumMember]
        BackupPending,
        /// <summary>
        /// If the status can not be determined, this is the status that is used.
        /// </summary>
        [EnumMember]
        Unknown,
        // Appended for the MSP client (294), which names them.
        [EnumMember] UnprotectedData,
        [EnumMember] LongTimeSinceLastBackup,
        [EnumMember] Healthy,
        [EnumMember] NeverRun,
        [EnumMember] Warnings,
        [EnumMember] LastBackupFailed,
        // The central monitoring provider's (207) names: two new statuses, then its names for
        // the statuses above.
        [EnumMember]
        NotBackedUp,
        [EnumMember]
        NotConfigured,
        Success = LastBackupForAllVmsOk,
        StaleBackup = StaleBackupOfMoreThan48Hours,
        BackupError = OneOrMoreBackupErrors,
        BackupWarning = OneOrMoreBackupWarnings,
        BackupQueued = BackupPending
    }
}
