using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.HostManagement
{
    /// <summary>
    /// Unknown is value 0; Proxmox comes last to keep earlier numbers stable.
    /// </summary>
    [DataContract]
    public enum ClusterType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        HyperV,
        [EnumMember]
        VmWare,
        [EnumMember]
        StandaloneHost,
        [EnumMember]
        Proxmox,
        [EnumMember]
        Numi,
        [EnumMember]
        Cluster
    }
}
