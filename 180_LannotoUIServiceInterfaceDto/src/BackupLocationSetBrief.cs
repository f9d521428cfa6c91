/*
 * Defines the virtual machine identity shared by several DTOs, and a DTO that attaches primary and
 * secondary backup location pools to one machine.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// Identity fields of one virtual machine with its host and cluster; the settings, schedule and
    /// location-set DTOs inherit these, so each payload names the machine it belongs to.
    /// </summary>
    [DataContract]
    public class VirtualMachineBrief
    {
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public int HostType { get; set; }

        [DataMember]
        public string HostDescription { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineId { get; set; }

        [DataMember]
        public string VirtualMachineType { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }
    }

    [DataContract]
    public class BackupLocationSetBrief : VirtualMachineBrief
    {
        /// <summary>
        /// Neither pool is created by a constructor, so both stay null until assigned.
        /// </summary>
        [DataMember]
        public BackupLocationPoolBrief PrimaryBackupLocationPoolBrief { get; set; }

        [DataMember]
        public BackupLocationPoolBrief SecondaryBackupLocationPoolBrief { get; set; }
    }
}
