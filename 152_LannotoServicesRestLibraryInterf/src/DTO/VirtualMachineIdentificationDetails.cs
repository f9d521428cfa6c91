/*
 * Carries the few references that identify one virtual machine, which are a subset of the fields
 * on the full virtual machine contract, as serializable data.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.DTO
{
    [DataContract]
    public class VirtualMachineIdentificationDetails
    {
        [DataMember]
        public string LannotoVirtualMachineRef { set; get; }
        [DataMember]
        public string HypervisorVirtualMachineUuid { get; set; }
        [DataMember]
        public string LannotoHypervisorRef { get; set; }
        [DataMember]
        public string HostName { get; set; }
    }
}
