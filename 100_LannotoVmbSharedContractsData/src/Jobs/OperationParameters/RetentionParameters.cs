using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// Parameters for one retention cutoff run against a single VM on a single backup location.
    /// </summary>
    [DataContract]
    public class RetentionParameters : BaseOperationParameters
    {
        /// <summary>
        /// Cutoff, the local time on the client that should be used to see when to delete orphaned backups
        /// </summary>
        [DataMember]
        public DateTime DeleteOlderThan { get; set; }


        /// <summary>
        /// The id of the cluster that's being affected
        /// </summary>
        [DataMember]
        public string ClusterId { get; set; }

        /// <summary>
        /// The host that's being affected
        /// </summary>
        [DataMember]
        public Host Host { get; set; }

        /// <summary>
        /// The virtual machine that's being affected
        /// </summary>
        [DataMember]
        public VirtualMachineRestoreDetails VirtualMachine { get; set; }

        /// <summary>
        /// The backup location that is being affected
        /// </summary>
        [DataMember]
        public BackupLocation BackupLocation { get; set; }

        /// <summary>
        /// Path of the VM's backup folder on BackupLocation.
        /// </summary>
        [DataMember]
        public string VmBackupFolderPath { get; set; }

        /// <summary>
        /// Indicates if the backup location the operation will work with is considered primary
        /// Important when used in Drive Rotation
        /// </summary>
        [DataMember]
        public bool IsPrimaryLocation { get; set; }


        /// <summary>
        /// Indicates if backup files should be removed or the entire backup set folder 
        /// Normally, this is done in V1 backups where we produce a backup set folder per backup operation
        /// versus creating new files in existing folders in the newer verions.
        /// Default Value = false
        /// </summary>
        [DataMember]
        public bool DeleteFolder { get; set; }

        /// <summary>
        /// Tells retention engine what format the backup is based on, and thus what criteria to use for deciding what to retain
        /// </summary>
        [DataMember]
        public BackupVersionFormat VersionFormat { get; set; }

        /// <summary>
        /// The target customer of the cutoff operation
        /// </summary>
        [DataMember]
        public string CustomerId { get; set; }
        
        /// <summary>
        /// Property which tells whether extent should be shrunk or deleted in case the whole extent is empty
        /// This property applies for deletion only to blocks. Both hashes and blocks get deleted, but they may have different needs in future
        /// </summary>
        [DataMember]
        public bool ShrinkDataFiles { get; set; }


        /// <summary>
        /// Used for deletion purposes in the entity implementation
        /// </summary>
        [DataMember]
        public EntityIdentifier Entity
        {
            // Builds a VirtualMachineIdentifier on first read, from the VM system id, ClusterId
            // and CustomerId. This happens only when no entity was set and the system id is
            // neither null nor empty.
            get
            {
                if (this.entity == null && !string.IsNullOrEmpty(this.VirtualMachine.VirtualMachineSystemId))
                {
                    // The identifier captures ClusterId and CustomerId at the moment of the first
                    // read. Changing them afterwards does not rebuild it.
                    this.entity = new VirtualMachineIdentifier(this.VirtualMachine.VirtualMachineSystemId, this.ClusterId, this.CustomerId);
                }

                return this.entity;
            }
            // A value set here takes priority over the one the getter would build. Setting null
            // lets the getter build it again on the next read.
            set
            {
                this.entity = value;
            }
        }
        private EntityIdentifier entity;
    }
}
