namespace Lannoto.RestService.Interface.DTO
{
   
    using System.Runtime.Serialization;
    /// <summary>
    /// Defines the VirtualMachineIdentificationDetails; a DTO containing all IDs of a particular virtual machine.
    /// </summary>
    [DataContract]
    public class VirtualMachineIdentificationDetails
    {
        /// <summary>
        /// Gets or sets the lannoto virtual machine reference.
        /// </summary>
        /// <value>
        /// The Lannoto reference of the Virtual Machine.
        /// </value>
        [DataMember]
        public string LannotoVirtualMachineRef { get; set; }

        /// <summary>
        /// Gets or sets the hypervisor virtual machine UUID.
        /// </summary>
        /// <value>
        /// The UUID of the virtual machine in the Hypervisor environment.
        /// </value>
        [DataMember]
        public string HypervisorVirtualMachineUuid { get; set; }

        /// <summary>
        /// Gets or sets the lannoto hypervisor reference.
        /// </summary>
        /// <value>
        /// The Lannoto reference of the Hypervisor.
        /// </value>
        [DataMember]
        public string LannotoHypervisorRef { get; set; }

        /// <summary>
        /// Gets or sets the name of the host.
        /// </summary>
        /// <value>
        /// The name of the Hypervisor.
        /// </value>
        [DataMember]
        public string HostName { get; set; }

    }
}
