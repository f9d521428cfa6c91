using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.BackupData
{
    /// <summary>
    /// Enum to show CBT state
    /// </summary>
    [DataContract]
    public enum BackupCbtStatus
    {
        /// <summary>
        /// Legacy backups, do not have this info.
        /// </summary>
        [EnumMember]
        Unknown,
        /// <summary>
        /// The CBT driver is not installed on this machine or 
        /// is not on path or something else happened. 
        /// </summary>
        [EnumMember]
        CbtUnavailable,
        /// <summary>
        /// CBT driver installed and enabled by the user
        /// </summary>
        [EnumMember]
        CbtAvailable,
        /// <summary>
        /// User has disabled CBT driver manually.
        /// </summary>
        [EnumMember]
        CbtUserDisabled,
        /// <summary>
        /// File sits on a system 
        /// that does not support CBT driver. 
        /// </summary>
        [EnumMember]
        CbtNotSupported,
        /// <summary>
        /// CBT IOCTL call failed. 
        /// </summary>
        [EnumMember]
        CbtGetChangedBlocksFailed,
        /// <summary>
        /// CBTServer.exe was unable to stop a service or add a driver.
        /// </summary>
        [EnumMember]
        CbtAvailableStealth,
        /// <summary>
        /// Somehow CBT driver IOCTL call failed and was able to revert to a previous good state.
        /// </summary>
        [EnumMember]
        CbtFaultedState,
        /// <summary>
        /// CBT OK, but backed up file is not trackable meaning a big file transfer is happening. 
        /// This is mostly for post backup processed VHD files like -AR.vhd and AFS files (pre 7.4) 
        /// </summary>
        [EnumMember]
        CbtNonTrackableFile,
        /// <summary>
        /// CBT OK, but the path could not be found inside loaded paths in the driver. 
        /// Most likely an invalid volume mount point or network location. 
        /// </summary>
        [EnumMember]
        CbtFileNotTrackedByDriver,
        /// <summary>
        /// CBT OK, but previous change id was not found in the cbt log.
        /// </summary>
        [EnumMember]
        CbtPreviousChangeIdMissing,
        /// <summary>
        /// CBT OK, but validation of the cbt shim file failed and this should be a full backup.
        /// </summary>
        [EnumMember]
        CbtValidationFailed,
        [EnumMember]
        CbtRequiredButDisabled,
        // Appended for the backup provider (254), which names it.
        [EnumMember]
        ChangesDetected,
        // Appended for the Hyper-V RCT backup controller (254): how RCT served a disk (a full copy
        // on demand, after an invalid previous change id or a failed session, an incremental as
        // planned) or that the job switched it off.
        [EnumMember] UsedOnDemand,
        [EnumMember] UsedAfterInvalidPrevChangeId,
        [EnumMember] UsedNormally,
        [EnumMember] UsedOnSessionFail,
        [EnumMember] DisabledOnJob,
        // Appended for the engine (221), which names them.
        [EnumMember] FullScanRequiredValidationFailed = 19,
        [EnumMember] UseCbt = 20,
        [EnumMember] ResetSnapshotFullScanAllocationChanged = 21,
        [EnumMember] ResetSnapshotFullScanChangelistChanged = 22,
        [EnumMember] ResetSnapshotFullScanHostReboot = 23,
        [EnumMember] ResetSnapshotFullScanChangelistTrimmed = 24,
        [EnumMember] ResetSnapshotFullScanFileCheckFailed = 25,
        [EnumMember] ResetSnapshotFullScanDeltafileNotEmpty = 26,
        [EnumMember] ResetSnapshotFullScanDeltasizeCheckFailed = 27,
        [EnumMember] ResetSnapshotFullScanCorruptedHeader = 28,
        [EnumMember] ResetSnapshotFullScanWindowsAbortedDueToTimeout = 29,
        [EnumMember] ResetSnapshotFullScanFileCheckFailedLannotoModule = 30
    }

    /// <summary>
    /// Explicit values keep stored data stable when members are reordered.
    /// </summary>
    [DataContract]
    public enum BackupHistoryConsistencyType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        ApplicationConsistent = 1,
        [EnumMember]
        CrashConsistent = 2,
        [EnumMember]
        Mixed = 3,
        // The offsite server library's (264) names.
        Application = ApplicationConsistent,
    }

    [DataContract]
    public enum BackupVerificationStatus
    {
        [EnumMember]
        NotVerified,
        [EnumMember]
        Verified,
        [EnumMember]
        VerificationFailed,
        [EnumMember]
        NotRequired
    }

    /// <summary>
    /// Serialized by member name; renaming a member breaks existing data.
    /// </summary>
    [DataContract]
    public enum BackupVersionFormat
    {
        [EnumMember]
        Version5,
        [EnumMember]
        Version7,
        [EnumMember]
        Version9,
        // Appended for the job handler's controller manager (281): the formats it tells apart for
        // verification (only change-block-tracking backups can be verified).
        [EnumMember]
        BasicFormat,
        [EnumMember]
        ChangeBlockTrackingFormat,
        // Appended for the engine (221), which names them.
        [EnumMember] Original = 5,
        // The QA console (165): the realm-folder layout of offsite server backups (value chosen in this build).
        [EnumMember] RealmFoldersApril2020 = 6
    }

    /// <summary>
    /// Why a disk in a version cannot be restored; None means it can.
    /// </summary>
    [DataContract]
    public enum RestoreDiskNotSupportedReason
    {
        [EnumMember]
        None,
        [EnumMember]
        IncompatibleProductVersion,
        [EnumMember]
        FileNotRestoreable
    }
}
