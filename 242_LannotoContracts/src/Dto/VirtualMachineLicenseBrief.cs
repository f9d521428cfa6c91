/*
 * Links a virtual machine, by id, host id, cluster id, system id and name, to a license id and a
 * nested LicenseDetailsBrief. The nested license stays null until set, so readers must check it
 * before use.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class VirtualMachineLicenseBrief
    {
        [DataMember]
        public string VirtualMachineId { get; set; }
        [DataMember]
        public string VirtualMachineHostId { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public string VirtualMachineLicenseId { get; set; }
        [DataMember]
        public string VirtualMachineClusterId { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public LicenseDetailsBrief License { get; set; }
    }
}
