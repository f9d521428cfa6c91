/*
 * RetentionParameters holds the inputs of a retention run. It names a VM by customer, cluster,
 * host and restore details, a backup location and a cutoff time, along with flags that control
 * deletion and data-file shrinking.
 */
using Lannoto.Contracts.Data.BackupData;
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Node;
using Lannoto.Contracts.Data.Retention;
using Lannoto.Contracts.Data.HostManagement;
using Backup = Lannoto.Contracts.Data.BackupData.Backup;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// This class is a registered known type of BaseOperationParameters, so it can travel wherever
    /// the base type is declared.
    /// </summary>
    [DataContract]
    public class RetentionParameters : BaseOperationParameters
    {
        /// <summary>
        /// This is the cutoff timestamp. Like the other DateTime members here, it carries whatever
        /// DateTimeKind the caller sets.
        /// </summary>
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

        /// <summary>
        /// This is the full path to the VM folder (a dir above the individual version folders) on the backup location
        /// </summary>
        [DataMember]
        public string VmBackupFolderPath { get; set; }

        [DataMember]
        public bool IsPrimaryLocation { get; set; }

        /// <summary>
        /// DeleteFolder and ShrinkDataFiles are independent booleans, and both default to false.
        /// </summary>
        [DataMember]
        public bool DeleteFolder { get; set; }

        [DataMember]
        public BackupVersionFormat VersionFormat { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public bool ShrinkDataFiles { get; set; }
    }
}
