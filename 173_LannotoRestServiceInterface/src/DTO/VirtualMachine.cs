namespace Lannoto.RestService.Interface.DTO
{
   
    using System.Runtime.Serialization;
    /// <summary>
    /// Defines the VirtualMachineRestSvcObject; a DTO containing all the data related to a virtual machine.
    /// </summary>
    [DataContract]
    public class VirtualMachine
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
        /// Gets or sets the name of the Virtual Machine.
        /// </summary>
        /// <value>
        /// The name given to the Virtual Machine in the Hypervisor environment.
        /// </value>
        [DataMember]
        public string VirtualMachineName { get; set; }

        /// <summary>
        /// Gets or sets the type of the hypervisor.
        /// </summary>
        /// <value>
        /// A typesafe ENUM value presented as a string in the interface, Represents the type of the hypervisor.
        /// </value>
        [DataMember]
        public string HypervisorType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the virtual machine is configured.
        /// </summary>
        /// <value>
        /// A boolean state of the Virtual Machine - if it is already configured for backups or not.
        /// </value>
        [DataMember]
        public bool Configured { get; set; }

        /// <summary>
        /// Gets or sets the name of the host.
        /// </summary>
        /// <value>
        /// The name of the Hypervisor which hosts this virtual machine.
        /// </value>
        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        /// Gets or sets the server address of the host the virtual machine is sitting on.
        /// </summary>
        /// <value>
        /// The IP address of the Hypervisor which hosts this virtual machine.
        /// </value>
        [DataMember]
        public string HostAddress { get; set; }

        /// <summary>
        /// Gets or sets the last backup time.
        /// </summary>
        /// <value>
        /// The time when the last backup of this virtual machine happened.
        /// </value>
        [DataMember]
        public string LastBackupTime { get; set; }

        /// <summary>
        /// Gets or sets the next backup time.
        /// </summary>
        /// <value>
        /// The time when the next backup of this virtual machine will happen.
        /// </value>
        [DataMember]
        public string NextBackupTime { get; set; }

        /// <summary>
        /// Gets or sets the last backup result.
        /// </summary>
        /// <value>
        /// The last backup result which was recorded for this virtual machine.
        /// </value>
        [DataMember]
        public string LastBackupResult { get; set; }

        /// <summary>
        /// Gets or sets the duration of the latest backup operation.
        /// </summary>
        /// <value>
        /// The duration of the last backup for this Virtual Machine in seconds.
        /// </value>
        [DataMember]
        public long LastBackupDuration { get; set; }

        /// <summary>
        /// Gets or sets the last offsite copy time.
        /// </summary>
        /// <value>
        /// The time when the last offsite copy of this virtual machine happened.
        /// </value>
        [DataMember]
        public string LastOffsiteCopyTime { get; set; }

        /// <summary>
        /// Gets or sets the next offsite copy time.
        /// </summary>
        /// <value>
        /// The time when the next offsite copy of this virtual machine will happen.
        /// </value>
        [DataMember]
        public string NextOffsiteCopyTime { get; set; }

        /// <summary>
        /// Gets or sets the last offsite copy result.
        /// </summary>
        /// <value>
        /// The last offsite copy result which was recorded for this virtual machine.
        /// </value>
        [DataMember]
        public string LastOffsiteCopyResult { get; set; }

        /// <summary>
        /// Gets or sets the duration of the latest offsite copy operation.
        /// </summary>
        /// <value>
        /// The duration of the last offsite copy for this Virtual Machine in seconds.
        /// </value>
        [DataMember]
        public long LastOffsiteCopyDuration { get; set; }

        /// <summary>
        /// The size of the data that was transferred over the network the last backup(uncompressed)
        /// </summary>

        [DataMember]
        public long LastBackupTransferSizeUncompressed { get; set; }
        /// <summary>
        /// The size of the data that was transferred over the network in the last backup(compressed)
        /// </summary>
        [DataMember]
        public long LastBackupTransferSizeCompressed { get; set; }

        /// <summary>
        /// The total size of the differential backup chain(compressed size)
        /// </summary>
        [DataMember]
        public long TotalBackupSizeCompressed { get; set; }
        /// <summary>
        /// The size of the data that was transferred over the network in the last offsite copy(uncompressed)
        /// </summary>

        [DataMember]
        public long LastOffsiteCopyTransferSizeUncompressed { get; set; }
        /// <summary>
        /// The size of the data that was transferred over the network in the last offsite copy(compressed)
        /// </summary>
        [DataMember]
        public long LastOffsiteCopyTransferSizeCompressed { get; set; }

        /// <summary>
        /// The total size of the offsite copy differential chain(compressed size)
        /// </summary>
        [DataMember]
        public long TotalOffsiteCopySizeCompressed { get; set; }


    }
}
