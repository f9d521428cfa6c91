using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Minimal VM identity (system id and display name) returned by discovery.
    /// </summary>
    [DataContract]
    public class VirtualMachineNodeDiscover
    {
        /// <summary>
        /// System id of virtual machine
        /// </summary>
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        /// <summary>
        /// The UI name of the VM
        /// </summary>
        [DataMember]
        public string VirtualMachineName { get; set; }
    }
}
