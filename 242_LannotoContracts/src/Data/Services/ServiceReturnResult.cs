using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Services
{
    /// <summary>
    /// Success is 0, so a default or unset result reads as Success. PartialSuccess is a separate
    /// value, so equality checks against Success do not match it.
    /// </summary>
    [DataContract]
    public enum ServiceReturnResult
    {
        [EnumMember]
        Success,
        [EnumMember]
        Error,
        [EnumMember]
        NetworkError,
        [EnumMember]
        FailedAuthentication,
        [EnumMember]
        UserNotAllowed,
        [EnumMember]
        NotInitialized,
        [EnumMember]
        IncompatibleVersion,
        [EnumMember]
        InvalidSessionToken,
        [EnumMember]
        AnotherConsoleIsRegistered,
        [EnumMember]
        ExpiredBeta,
        [EnumMember]
        ApiSessionIsRegistered,
        [EnumMember]
        PartialSuccess,
        [EnumMember]
        AlreadyManaged,
        [EnumMember]
        OperationNotAllowed,
        // Appended for the callers that name it: a reply whose outcome was never set, such as a
        // service call that did not run.
        [EnumMember]
        UnknownError,
        // Appended for the callers that name it: the agent answers MigratingHistoryToCentral while
        // it moves job history to the central store.
        [EnumMember]
        MigratingHistoryToCentral,
        // The backup agent accepts a job while others of the VM are still queued (217).
        [EnumMember]
        WarningJobsExist,
        // The engine's web controllers (221): the default result of a failure that the web layer
        // itself reports.
        [EnumMember]
        UserInterfaceServiceError,
        // Succeeded, Ok and OK are other names of Success, which most service callers compare
        // against; they stand last so that they number no member after them.
        Succeeded = Success,
        Ok = Success,
        OK = Success,
    }
}
