/*
 * Serializable enums describe an offsite copy setting, the kind of restore and the outcome of a
 * job. Each enum exposes its contract names as EnumMember entries. The restore and result enums
 * also add alias names that reuse those values, so differently spelled names resolve to one state.
 */
using System.Runtime.Serialization;

namespace Lannoto.WindowsAgent.Providers.Common.Contracts.Data
{
    [DataContract]
    public enum OffsiteCopy
    {
        [EnumMember]
        None,
        [EnumMember]
        AOS
    }

    /// <summary>
    /// Members take implicit values 0 to 3 in declaration order, so reordering the four EnumMember
    /// entries changes their numbers.
    /// </summary>
    [DataContract]
    public enum RestoreTypes
    {
        [EnumMember]
        RestoreDisks,
        [EnumMember]
        RestoreVm,
        [EnumMember]
        RestoreFileGranular,
        [EnumMember]
        RestoreFileFull,
        /// <summary>
        /// Aliases carry no EnumMember attribute. Because each equals a marked member, a value set
        /// through an alias serializes under that member's name; for example, Flr is
        /// RestoreFileGranular.
        /// </summary>
        Full = RestoreFileFull,
        Selective = RestoreFileGranular,
        VmRestore = RestoreVm,
        VirtualMachine = RestoreVm,
        PhysicalDisk = RestoreDisks,
        PhysicalMachine = RestoreDisks,
        VolumeLevel = RestoreDisks,
        FileLevel = RestoreFileGranular,
        Flr = RestoreFileGranular,
        RestoreVolumeAsVirtualDisk = RestoreDisks,
        FileRestore = RestoreFileFull,
        FullOrVolumes = RestoreFileFull,
        FlrRecovery = RestoreFileGranular
    }

    /// <summary>
    /// Values are explicit, so Empty, SuccessRestarted and Queued can sit among the aliases without
    /// shifting any number. Many aliases, such as CompletedWithErrors and PartialSuccess, fold into
    /// SuccessWithWarnings.
    /// </summary>
    [DataContract]
    public enum ResultType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Success = 1,
        [EnumMember]
        Failed = 2,
        [EnumMember]
        Aborted = 3,
        [EnumMember]
        InProgress = 4,
        [EnumMember]
        SuccessWithWarnings = 5,
        [EnumMember]
        Skipped = 6,
        [EnumMember]
        BackupFailureRetry = 7,
        Successful = Success,
        Error = Failed,
        Failure = Failed,
        Processing = InProgress,
        Running = InProgress,
        RestoreInProgress = InProgress,
        Warning = SuccessWithWarnings,
        InternalWarning = SuccessWithWarnings,
        SuccessfulWithWarnings = SuccessWithWarnings,
        Success_WithWarnings = SuccessWithWarnings,
        RestoredWithWarnings = SuccessWithWarnings,
        Abort = Aborted,
        Fail = Failed,
        [EnumMember]
        Empty = 8,
        SuccessWarning = SuccessWithWarnings,
        Cancelled = Aborted,
        CompletedWithErrors = SuccessWithWarnings,
        Stopped = Aborted,
        SkippedLocked = Skipped,
        Canceled = Aborted,
        [EnumMember]
        SuccessRestarted = 9,
        [EnumMember]
        Queued = 10,
        err_Error = Failed,
        suc_Successful = Success,
        SkippedTimeWindowExceeded = Skipped,
        SuccessWithMessages = SuccessWithWarnings,
        PartialSuccess = SuccessWithWarnings
    }  
}
