using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    /// <summary>
    /// Unknown is value 0; Proxmox was placed last so earlier values keep their numbers.
    /// </summary>
    [DataContract]
    public enum HostType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        HyperV,
        [EnumMember]
        VmWare,
        [EnumMember]
        PhysicalServer,
        [EnumMember]
        Proxmox,
        [EnumMember]
        LannotoDrive,
        [EnumMember]
        Offsite,
        [EnumMember]
        AmsaHost,
        [EnumMember]
        BackupAgent,
        [EnumMember]
        File,
        [EnumMember]
        DiskLocation,
        // The kinds of an account's replication host link: its default local host, or a
        // recovery host.
        [EnumMember]
        Local,
        [EnumMember]
        Recovery
    }
}
