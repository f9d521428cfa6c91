/*
 * Data contract enum of infrastructure node kinds, from vCenter, folder, datacenter and cluster
 * down to host and virtual machine, plus infrastructure and root. Site is set to 9, right after
 * Root at 8.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HostManagement
{
    
    [DataContract]
    public enum NodeType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        VCenter,
        [EnumMember]
        Folder,
        [EnumMember]
        Datacenter,
        [EnumMember]
        Cluster,
        [EnumMember]
        Host,
        [EnumMember]
        VirtualMachine,
        [EnumMember]
        Infrastructure,
        [EnumMember]
        Root,
        // Appended for the engine (221), which names them.
        [EnumMember] Site = 9
    }
}
