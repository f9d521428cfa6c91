using System;
using System.Runtime.Serialization;

namespace Lannoto.SubAgent.Interface.Data {
    /// <summary>
    /// Result of a service operation
    /// </summary>
    [Serializable, DataContract]
    public enum SubAgentServiceReturnResult {
        /// <summary>
        /// All good
        /// </summary>
        [EnumMember]
        Success,

        /// <summary>
        /// General error.
        /// </summary>
        [EnumMember]
        Error,

        /// <summary>
        /// Failed to connect to the server.
        /// This error result can never be returned by the server itself.
        /// </summary>
        [EnumMember]
        NetworkError,

        /// <summary>
        /// Authentication failed
        /// </summary>
        [EnumMember]
        FailedAuthentication,

        /// <summary>
        /// User account not allowed to connect to the agent
        /// </summary>
        /// <remarks>I.e. the user is not an administrator and
        /// also not in the "Lannoto Admins" group</remarks>
        [EnumMember]
        UserNotAllowed,

        /// <summary>
        /// The server has not been properly configured.
        /// </summary>
        [EnumMember]
        NotInitialized,

        /// <summary>
        /// Incompatible version of auth or management software.
        /// </summary>
        [EnumMember]
        IncompatibleVersion,

        /// <summary>
        /// Session token is invalid, session might have expired.
        /// </summary>
        [EnumMember]
        InvalidSessionToken,

        /// <summary>
        /// Another management console is already connected to this agent.
        /// </summary>
        [EnumMember]
        AnotherConsoleIsRegistered
    }
}
