using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.HostManagement
{
    /// <summary>
    /// Unknown at 0 and None at 1 differ: the default value is Unknown, not None.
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
        [EnumMember]
        CurrentInstallationIdDoesNotMatchTheLicences
    }
}
