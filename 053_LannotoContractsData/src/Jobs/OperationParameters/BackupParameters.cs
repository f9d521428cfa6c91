using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Messages;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Node;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Handlers;
using Lannoto.Contracts.ExceptionHandling;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// The inputs for a backup operartion.
    /// </summary>
    [DataContract]
    public class BackupParameters : BaseOperationParameters
    {
        [DataMember]
        public DateTime VersionTime { get; set; }

        [DataMember]
        public SnapshotResult SnapshotResult { get; set; }

        [DataMember]
        public string SnapshotMetadata { get; set; }

        [DataMember]
        public List<BackupSourceFile> BackupSourceFiles { get; set; }

        [DataMember]
        public BackupLocation BackupLocationOverride { get; set; }

        [DataMember]
        public bool FreeSpaceOverride { get; set; }

        [DataMember]
        public Dictionary<string, string> CbtChangesets { get; set; }

        /// <summary>
        /// Any error encountered during snapshot phase. Will be written to the BackupHistory object.
        /// </summary>
        [DataMember]
        public ErrorMessage SnapshotErrorMessage { get; set; }

        /// <summary>
        /// Additionnal file or folders to exclude from main backup.
        /// A dictionary indicating which files should not be backed up with which volume the exclusion is relative to.
        /// </summary>
        [DataMember]
        public List<KeyValuePair<string, string>> AdditionalExclusions { get; set; }

        /// <summary>
        /// The snapshot set id on the host, used by some snapshot providers.
        /// </summary>
        [DataMember]
        public string SnapshotIdentifier { get; set; }

        [DataMember]
        public ResetCorruptionDetail ResetCorruptionDetail { get; set; }

        [DataMember]
        public VirtualMachineState? VirtualMachineState { get; set; }

        [DataMember]
        public Cdp.CdpBackupTriggerType CdpBackupTriggerType { get; set; }

        [DataMember]
        public TimeSpan CdpApplicationConsistentTimeWindow { get; set; }

        [DataMember]
        public RetentionSettings RetentionPolicySettings { get; set; }

        /// <summary>
        /// Collections start empty and SnapshotIdentifier starts as an empty string, so backup code
        /// can read them without a null check. CDP backups default to Scheduled with no
        /// application-consistent time window.
        /// </summary>
        public BackupParameters()
        {
            SnapshotIdentifier = "";
            SnapshotErrorMessage = null;
            AdditionalExclusions = new List<KeyValuePair<string, string>>();
            BackupSourceFiles = new List<BackupSourceFile>();
            CbtChangesets = new Dictionary<string, string>();
            CdpBackupTriggerType = Cdp.CdpBackupTriggerType.Scheduled;
            CdpApplicationConsistentTimeWindow = TimeSpan.Zero;
        }
    }
}
