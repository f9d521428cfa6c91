/*
 * Serializable pairing of a VM's system id and its name.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    public class VirtualMachineNodeDiscover
    {
        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }
    }
}
