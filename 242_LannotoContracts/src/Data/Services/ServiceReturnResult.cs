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
        // The backup agent (259): a failed share whose reply still carries the credentials to save.
        [EnumMember]
        FailWithData,
        // Succeeded, Ok and OK are other names of Success, which most service callers compare
        // against; they stand last so that they number no member after them.
        Succeeded = Success,
        Ok = Success,
        OK = Success,
        // The backup agent's (259) and the engine's (221) names: Fail and CommonException (an
        // exception caught while serving a call) are other names of Error, and
        // AccessDeniedAlreadyManagedByOtherHost of AlreadyManaged.
        Fail = Error,
        CommonException = Error,
        AccessDeniedAlreadyManagedByOtherHost = AlreadyManaged,
        // The offsite server library's (264) names.
        AuthenticationFailed = FailedAuthentication,
        [EnumMember] PrivilegeEscalationError = 19,
        [EnumMember] OperationFailedNonCriticalServiceError = 20,
        // The engine (221) names these outcomes, which no member above holds.
        [EnumMember] SecurityChallengeFailed = 21,
        [EnumMember] DuplicateJob = 22,
        [EnumMember] RestoreSessionExpired = 23,
        [EnumMember] OperationTimedOut = 24,
        [EnumMember] LimitExceeded = 25,
        [EnumMember] Deleting = 26,
        [EnumMember] AlreadyInitialized = 27,
        [EnumMember] EmptyCredentialsAndPath = 28,
        [EnumMember] ApiKeyNotValid = 29,
        [EnumMember] FailAgentNotAvailable = 30,
    }
}
