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
        OperationNotAllowed
    }
}
