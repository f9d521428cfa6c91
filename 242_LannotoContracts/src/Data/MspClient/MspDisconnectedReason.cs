/*
 * Gives the reason a connection is down, serialized by name. Members number in declared order from
 * 0 to 20, and None, at zero, is the default.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.MspClient
{
    [DataContract]
    public enum MspDisconnectedReason
    {
        [EnumMember]
        None,
        [EnumMember]
        NotRegistered,
        [EnumMember]
        FailedAuthentication,
        [EnumMember]
        NetworkIssues,
        [EnumMember]
        MissingPrivateKey,
        [EnumMember]
        SocketClosed,
        [EnumMember]
        FailedMspDetailsRetrieval,
        [EnumMember]
        InvalidPortalAccountType,
        [EnumMember]
        ClientNotsupported,
        /// <summary>
        /// Unknown is 9; UnknownError, further down, is a separate value, 20.
        /// </summary>
        [EnumMember]
        Unknown,
        [EnumMember]
        AccountLocked,
        // Appended for the MSP client (294), which names them.
        [EnumMember] NotAuthenticated,
        [EnumMember] NoPkc,
        [EnumMember] RetrievalFailed,
        [EnumMember] NotDisconnected,
        [EnumMember] InvalidInputOrServerError,
        [EnumMember] VersionNotSupported,
        [EnumMember] EntityDisabled,
        [EnumMember] InvalidPassword,
        [EnumMember] AgentNotFound,
        /// <summary>
        /// UnknownError is 20, and the alias after it shares that number, so Enum.ToString on 20
        /// may return either name.
        /// </summary>
        [EnumMember] UnknownError,
        // The offsite server library's (264) name.
        APPLICATION_LEVEL_PROBMEM = UnknownError,
    }
}
