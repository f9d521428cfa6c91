/*
 * Data-contract enum of why a connection to a host failed. It covers no response, authentication,
 * version and licence mismatches, a host already managed, SSO, VMware, WMI and management-server
 * failures. Unknown (0) and None (1) are separate members. The first fifteen members take values 0
 * to 14 by position. From namenotresolved on, every member has an explicit value from 15 to 31,
 * with no gaps.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.HostManagement
{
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
        HypervisorAgentVersionIncompatible,
        [EnumMember]
        FreeEsxiNotSupported,
        [EnumMember]
        BackupAgentDisconnected,
        [EnumMember]
        AlreadyManaged,
        [EnumMember]
        HostVersionIncompatible,
        [EnumMember]
        InvalidFleecingStorage,
        [EnumMember]
        PluginNotInstalledOrInaccessible,
        [EnumMember]
        VmScreeningFailed,
        /// <summary>
        /// The local host is always reachable; a reconnect test does not apply to it.
        /// </summary>
        [EnumMember]
        LocalDoesNotSupportReconnect,
        /// <summary>
        /// Value 14 is the last one set by position. namenotresolved is pinned to 15, so a member
        /// inserted above this one would move it to 15 and it would share that value with
        /// namenotresolved.
        /// </summary>
        [EnumMember]
        CurrentInstallationIdDoesNotMatchTheLicences,
        // A host name that does not resolve, which the offsite server library (264) names.
        [EnumMember] namenotresolved = 15,
        // Appended for the engine (221), which names them.
        [EnumMember] SoftwareNotStarted = 16,
        [EnumMember] Banned = 17,
        [EnumMember] Unused = 18,
        [EnumMember] InvalidSsoCredentials = 19,
        [EnumMember] VmwareLoginFailed = 20,
        [EnumMember] UnknownVmwareStatusCode = 21,
        [EnumMember] VmwareNotStarted = 22,
        [EnumMember] FailToConnectManagingAgent = 23,
        [EnumMember] FailedHostConnection = 24,
        [EnumMember] DomainInvalid = 25,
        [EnumMember] ManagementServerHostAccessibilityStatusCodeNotFound = 26,
        [EnumMember] FailedManagementConnection = 27,
        [EnumMember] UnsupportedCharset = 28,
        [EnumMember] UnsupportedOperatingSystem = 29,
        [EnumMember] FailedWmiConnection = 30,
        [EnumMember] AccessDenied = 31
    }
}
