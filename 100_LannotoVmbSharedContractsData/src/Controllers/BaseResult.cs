using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Controllers
{
    /// <summary>
    /// Unknown is value 0, so an unset result reads as neither success nor failure.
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
        [EnumMember]
        RanWithExceptionWarnings,
        /// <summary>
        /// A failed backup whose changes have been rolled back, so it no longer waits for a
        /// rollback.
        /// </summary>
        [EnumMember]
        RolledBack,
        [EnumMember]
        NotStarted,
        [EnumMember]
        Skipped,
        [EnumMember]
        CompletedWithErrors,
        [EnumMember]
        Abort,
        [EnumMember]
        NoReplication,
        [EnumMember]
        Password,
        [EnumMember]
        SuccessWithWarnings,
        [EnumMember]
        Incomplete,
        [EnumMember]
        NotAvailable,
        [EnumMember]
        Corrupted,
        // Appended for the job scheduler (250): a scheduled job that found another of its kind
        // still running or queued. Failure is the name the scheduler and job handler give Failed.
        [EnumMember]
        TriggeredButAlreadyRunning,
        Failure = Failed,
        // Appended for the MSP client (294), which names them.
        [EnumMember] Warning = 19,
        [EnumMember] NotRun = 20,
        [EnumMember] Warnings = 21,
        [EnumMember] Cancelled = 22,
        [EnumMember] Undefined = 23,
        [EnumMember] ErrorOperationCancelled = 24,
        [EnumMember] Fail = 25,
        // The data sync's (168) name for a job still running.
        Running = InProgress,
        // The offsite server library's (264) names.
        Successful = Success,
        Error = Failed,
        CancelledByUser = Cancelled,
        JOB_RESULT_ABORTED = Aborted,
        JOB_RESULT_COMPLETED = Success,
        JOB_RESULT_FAILED = Failed,
        None = Unknown,
        NotSet = Unknown,
        // Appended for the engine (221), which names them.
        [EnumMember] WarningThresholdExceeded = 26,
        [EnumMember] BackupsLimited = 27
    }
}
