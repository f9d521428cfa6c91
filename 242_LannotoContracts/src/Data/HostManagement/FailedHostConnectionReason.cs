using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HostManagement
{
    /// <summary>
    /// Unknown (0) is distinct from None (1). Only None means no failure, so a default value does
    /// not signal success.
    /// </summary>
    [DataContract]
    public enum FailedHostConnectionReason
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        None,
        [EnumMember]
        NoResponse,
        [EnumMember]
        Error,
        [EnumMember]
        FailedAuthentication,
        [EnumMember]
        IncompatibleVersion,
        [EnumMember]
        FreeEsxiNotSupported,
        [EnumMember]
        BackupAgentDisconnected,
        [EnumMember]
        AlreadyManaged,
        // The backup agent's (259) name for a sign-in that failed for no reason: None.
        Authenticated = None,
        // A host name that does not resolve, which the offsite server library (264) names.
        [EnumMember] namenotresolved = 9,
        // Appended for the engine (221), which names them.
        [EnumMember] SoftwareNotStarted = 10,
        [EnumMember] Banned = 11,
        [EnumMember] Unused = 12,
        [EnumMember] InvalidSsoCredentials = 13,
        [EnumMember] VmwareLoginFailed = 14,
        [EnumMember] UnknownVmwareStatusCode = 15,
        [EnumMember] VmwareNotStarted = 16
    }
}
