namespace Lannoto.RestService.Interface.DTO
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    /// <summary>
    /// Defines the VirtualMachineRestoreDetails; a DTO containing all the data about a virtual machine's restore details.
    /// </summary>
    [DataContract]
    public class VirtualMachineRestoreDetails
    {   /// <summary>
        /// Initializes a new instance of the <see cref="VirtualMachineRestoreDetails"/> class.
        /// </summary>
        public VirtualMachineRestoreDetails()
        {
            // The name starts empty and the version list starts as an empty list, so code that
            // builds this object can append versions straight away. After WCF deserialization the
            // constructor does not run, so a missing member arrives as null.
            this.VirtualMachineName = string.Empty;
            // Each entry is a backup version string, which can be used as the RestoreBackupVersion
            // or VerificationBackupVersion in a restore or verification request.
            this.Versions = new List<string>();
        }

        /// <summary>
        /// Gets or sets the hypervisor virtual machine UUID.
        /// </summary>
        /// <value>
        /// The UUID of the virtual machine in the Hypervisor environment.
        /// </value>
        [DataMember]
        public string HypervisorVirtualMachineUuid { get; set; }

        /// <summary>
        /// Gets or sets the name of the hypervsisor
        /// </summary>
        /// <value>
        /// The name of the hypervisor
        /// </value>
        [DataMember]
        public string LannotoHypervisorName { get; set; }

        /// <summary>
        /// Gets or sets the altarohostid
        /// </summary>
        /// <value>
        /// The identifier of the lannoto host
        /// </value>
        [DataMember]
        public string LannotoHostId { get; set; }

        /// <summary>
        /// Gets or sets the name of the host.
        /// </summary>
        /// <value>
        /// The name of the Hypervisor.
        /// </value>
        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        /// Gets or sets the hypervisor type.
        /// </summary>
        /// <value>
        /// The type of the hypervisor - this parameter is typesafe ENUM, and will be represented as string.
        /// </value>
        [DataMember]
        public string HypervisorType { get; set; }

        /// <summary>
        /// Gets or sets the name of the Virtual Machine.
        /// </summary>
        /// <value>
        /// The name given to the Virtual Machine in the Hypervisor environment.
        /// </value>
        [DataMember]
        public string VirtualMachineName { get; set; }

        /// <summary>
        /// Gets or sets the id of the Backup Location.
        /// </summary>
        /// <value>
        /// The Backup Location Id.
        /// </value>
        [DataMember]
        public string BackupLocationId { get; set; }

        /// <summary>
        /// Gets or sets the backup folder path.
        /// </summary>
        /// <value>
        /// The Path relative to the Backup Location root.
        /// </value>
        [DataMember]
        public string BackupFolderPath { get; set; }

        /// <summary>
        /// Gets or sets the available versions.
        /// </summary>
        /// <value>
        /// The List of Backup Version strings which are to be found on the respective Backup Location related to the Virtual Machine Restore Info. 
        /// </value>
        [DataMember]
        public List<string> Versions { get; set; }

        /// <summary>
        /// Gets or sets the status of the restore.
        /// </summary>
        /// <value>
        ///  The value of the restore.
        /// </value>
        [DataMember]
        public string RestoreStatus { get; set; }

        /// <summary>
        /// Gets or sets the latest backup status.
        /// </summary>
        /// <value>
        ///  The value of the latest backup status.
        /// </value>
        [DataMember]
        public string LatestBackupResult { get; set; }
    }
}
