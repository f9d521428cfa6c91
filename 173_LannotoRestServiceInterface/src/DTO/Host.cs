namespace Lannoto.RestService.Interface.DTO
{
   
    using System.Runtime.Serialization;
    /// <summary>
    /// Defines the HostRestSvcObject; a DTO containing all the data needed for a hypervisor.
    /// </summary>
    [DataContract]
    public class Host
    {
        /// <summary>
        /// Gets or sets the Lannoto Hypervisor Id.
        /// </summary>
        /// <value>
        /// The ID of the Lannoto Hypervisor.
        /// </value>
        [DataMember]
        public string LannotoHostId { get; set; }

        /// <summary>
        /// Gets or sets the lannoto hypervisor reference.
        /// </summary>
        /// <value>
        /// The Lannoto reference of the Hypervisor.
        /// </value>
        [DataMember]
        public string LannotoHypervisorRef { get; set; }

        /// <summary>
        /// Gets or sets the type of the hypervisor.
        /// </summary>
        /// <value>
        /// A typesafe ENUM value presented as a string in the interface, Represents the type of the hypervisor.
        /// </value>
        [DataMember]
        public string HypervisorType { get; set; }

        /// <summary>
        /// Gets or sets the lannoto host label.
        /// </summary>
        /// <value>
        /// A custom label which the user of the customer application created for this hypervisor.
        /// </value>
        [DataMember]
        public string LannotoHostLabel { get; set; }

        /// <summary>
        /// Gets or sets the name of the host.
        /// </summary>
        /// <value>
        /// The name of the Hypervisor.
        /// </value>
        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        /// Gets or sets the server address.
        /// </summary>
        /// <value>
        /// The IP address of the Hypervisor.
        /// </value>
        [DataMember]
        public string ServerAddress { get; set; }

        /// <summary>
        /// Gets or sets the number of virtual machines on the host.
        /// </summary>
        /// <value>
        /// The NumberOfVirtualMachines.
        /// </value>
        [DataMember]
        public int NumberOfVirtualMachines { get; set; }

    }
}
