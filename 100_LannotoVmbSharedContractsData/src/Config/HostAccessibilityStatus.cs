using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    /// <summary>
    /// Unknown is value 0 and the default; order fixes the wire numbers, so append new states only
    /// at the end.
    /// </summary>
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
        BackupAgentTokenIssue
    }
}
