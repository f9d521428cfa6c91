/*
 * Minimal identity of a virtual machine: the same reference, hypervisor UUID, hypervisor reference
 * and host name fields as the fuller VirtualMachine record, with no status.
 */
namespace Lannoto.Contracts.Dto.Rest
{
    using System.Runtime.Serialization;

    [DataContract]
    public class VirtualMachineIdentificationDetails
    {
        #region Members
        [DataMember]
        public string LannotoVirtualMachineRef { get; set; }
        [DataMember]
        public string HypervisorVirtualMachineUuid { get; set; }
        [DataMember]
        public string LannotoHypervisorRef { get; set; }
        [DataMember]
        public string HostName { get; set; }
        #endregion
    }
}
