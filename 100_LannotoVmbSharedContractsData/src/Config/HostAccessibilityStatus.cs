/*
 * Data-contract enum of whether and how a host can be reached: connected, disconnected, or blocked
 * by an install, update, protocol, port, token or credential problem. AccessibleHost and
 * NotAccessibleHost share the values of Connected and Disconnected. The later members have
 * explicit values 9 to 13, which continue right after BackupAgentTokenIssue (8).
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    public enum HostAccessibilityStatus
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Disconnected,
        [EnumMember]
        Connected,
        [EnumMember]
        InstallRequired,
        [EnumMember]
        UpdateRequired,
        [EnumMember]
        InstallInProgress,
        [EnumMember]
        BackupAgentProtocolVersionMismatch,
        [EnumMember]
        PortNotOpen,
        [EnumMember]
        BackupAgentTokenIssue,
        // The offsite server library's (264) names.
        AccessibleHost = Connected,
        NotAccessibleHost = Disconnected,
        // Appended for the engine (221), which names them.
        [EnumMember] BackupAgentDoesNotSupportStatusCalls = 9,
        [EnumMember] NotManagedByUserAgent = 10,
        [EnumMember] ManagementServerUnreachable = 11,
        [EnumMember] ErrorCredentials = 12,
        [EnumMember] LegacyFallbackOnline = 13
    }
}
