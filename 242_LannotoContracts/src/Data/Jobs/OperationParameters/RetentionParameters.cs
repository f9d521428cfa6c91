/*
 * Carries the settings for a retention run on a virtual machine's backups: the DeleteOlderThan
 * cutoff, host, backup location and folder, version format, and flags for primary location, folder
 * deletion and data file shrinking. The Entity property builds its identifier on first read from
 * CustomerId, ClusterId and the machine's system id. Those values and VirtualMachine must be set
 * before Entity is first read.
 */
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    [DataContract]
    public class RetentionParameters : BaseOperationParameters
    {
        /// <summary>
        /// This is the globally unique bucket of storage for the identifiable entity associated with this operation.
        /// </summary>
        private EntityIdentifier entity;

        [DataMember]
        public DateTime DeleteOlderThan { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public Host Host { get; set; }

        [DataMember]
        public VirtualMachineRestoreDetails VirtualMachine { get; set; }

        [DataMember]
        public BackupLocation BackupLocation { get; set; }

        [DataMember]
        public string VmBackupFolderPath { get; set; }

        [DataMember]
        public bool IsPrimaryLocation { get; set; }

        [DataMember]
        public bool DeleteFolder { get; set; }

        [DataMember]
        public BackupVersionFormat VersionFormat { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public bool ShrinkDataFiles { get; set; }

        [DataMember]
        public EntityIdentifier Entity
        {
            get
            {
                // If the system id is null or empty, nothing is built and Entity returns null.
                // Once built, the identifier is cached, so later changes to CustomerId or
                // ClusterId do not change it unless the setter replaces it.
                if (entity == null && !string.IsNullOrEmpty(VirtualMachine.VirtualMachineSystemId))
                {
                    entity = new VirtualMachineIdentifier(
                        CustomerId,
                        ClusterId,
                        VirtualMachine.VirtualMachineSystemId);
                }

                return entity;
            }

            set
            {
                entity = value;
            }
        }
    }
}
