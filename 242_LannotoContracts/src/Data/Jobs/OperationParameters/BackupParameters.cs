// ReSharper disable once SuggestVarOrType_Elsewhere
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Messages;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Cdp;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// Input for a backup job, extended by AOSConfigBackupParameters, and listed as a known type on
    /// BaseOperationParameters so it can travel in a base-typed member.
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
        [DataMember]
        public ErrorMessage SnapshotErrorMessage { get; set; }
        [DataMember]
        public List<KeyValuePair<string, string>> AdditionalExclusions { get; set; }
        [DataMember]
        public string SnapshotIdentifier { get; set; }
        [DataMember]
        public ResetCorruptionDetail ResetCorruptionDetail { get; set; }
        /// <summary>
        /// Nullable, so null stands for a state that was not supplied.
        /// </summary>
        [DataMember]
        public VirtualMachineState? VirtualMachineState { get; set; }
        [DataMember]
        public CdpBackupTriggerType CdpBackupTriggerType { get; set; }
        [DataMember]
        public TimeSpan CdpApplicationConsistentTimeWindow { get; set; }
        [DataMember]
        public RetentionSettings RetentionPolicySettings { get; set; }

        /// <summary>
        /// Collections start empty rather than null so callers can add to them directly, and the
        /// snapshot identifier starts as an empty string. These values hold for instances made with
        /// new; a deserializer that skips constructors, as DataContractSerializer does, leaves
        /// members missing from the payload at their type defaults.
        /// </summary>
        public BackupParameters()
        {
            SnapshotIdentifier = "";
            SnapshotErrorMessage = null;
            AdditionalExclusions = new List<KeyValuePair<string, string>>();
            BackupSourceFiles = new List<BackupSourceFile>();
            CbtChangesets = new Dictionary<string, string>();
            CdpBackupTriggerType = CdpBackupTriggerType.Scheduled;
            CdpApplicationConsistentTimeWindow = TimeSpan.Zero;
        }
    }
}
