using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Contracts.Data.Messages;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// Parameters for a VM backup. The constructor gives every collection an empty instance and
    /// picks defaults for the CDP settings.
    /// </summary>
    [DataContract]
    public class BackupParameters : BaseOperationParameters
    {
        /// <summary>
        /// These defaults apply only when the object is constructed in code. Deserialization skips
        /// the constructor, so members absent from the payload come back as null or zero.
        /// </summary>
        public BackupParameters()
        {
            // SnapshotIdentifier starts as an empty string rather than null, so it renders as
            // empty until a snapshot id is assigned.
            this.SnapshotIdentifier = "";
            this.SnapshotErrorMessage = null;
            this.AdditionalExclusions = new List<KeyValuePair<string, string>>();
            this.BackupSourceFiles = new List<BackupSourceFile>();
            this.CbtChangesets = new Dictionary<string, string>();
            // A backup counts as Scheduled unless the caller says otherwise.
            this.CdpBackupTriggerType = CdpBackupTriggerType.Scheduled;
            // TimeSpan.Zero means no extra window is granted for application-consistent snapshots.
            CdpApplicationConsistentTimeWindow = TimeSpan.Zero;
        }

        /// <summary>
        /// The VersionTime contains the point when the backup should occur. It provides information about point of time when we captured the changes.
        /// It's always set to backup start time by default. CdpBackupEngine overrides it and sets it to snapshot time.
        /// </summary>
        [DataMember]
        public DateTime VersionTime { get; set; }

        /// <summary>
        /// The consistency type to use during the snapshot creation
        /// </summary>
        [DataMember]
        public SnapshotResult SnapshotResult { get; set; }

        /// <summary>
        /// Arbitrary metadata that's optionally passed face to face during a backup operation
        /// </summary>
        [DataMember]
        public string SnapshotMetadata { get; set; }

        /// <summary>
        /// The collection of disk, config, and other custom files to back up 
        /// </summary>
        [DataMember]
        public List<BackupSourceFile> BackupSourceFiles { get; set; }

        /// <summary>
        /// The backup location to use as the target for the backup operation
        /// </summary>
        [DataMember]
        public BackupLocation BackupLocationOverride { get; set; }

        /// <summary>
        /// Flag that can toggle whether free space should be calculated for the specific location
        /// Used for RotationContainers
        /// </summary>
        [DataMember]
        public bool FreeSpaceOverride { get; set; }

        /// <summary>
        /// Contains all previous backup versions for a given vm and cbt id
        /// First BaseOperation::MaxDurationTimestamp must be set
        /// </summary>
        [DataMember]
        public Dictionary<string, string> CbtChangesets { get; set; }

        /// <summary>
        /// Holds information about a possible issue while snapshotting
        /// Can be filled with the result value of the Snapshot engine
        /// </summary>
        [DataMember]
        public ErrorMessage SnapshotErrorMessage { get; set; }

        /// <summary>
        /// Optional list of additional paths to be excluded from OssBackup. Meant as a subset of exclusions that cannot be managed in the config file.
        /// </summary>
        [DataMember]
        public List<KeyValuePair<string, string>> AdditionalExclusions { get; set; }

        /// <summary>
        /// The id of the just created snapshot in the snapshot provider. No functionality behind it for the time being
        /// </summary>
        [DataMember]
        public string SnapshotIdentifier { get; set; }

        /// <summary>
        /// Wether or not a reset exists and what kind of reset it is, if it exists.
        /// </summary>
        [DataMember]
        public Store.Contracts.ResetCorruptionDetail ResetCorruptionDetail { get; set; }

        /// <summary>
        /// A value which can be used to control whether a backup or to not perform stale copy on a running VM.
        /// The VM will be considered stale only if we cannot create a cbt backup, and cannot perform a snapshot(either to be unsupported or cannot perform hard cbt due to utm order)
        /// By default, we will used VirtualMachineState.Unkown, in this case A backup is considered stale if we cannot perform a cbt or crash-consistent snapshot
        /// Based on OSS decision if this value is set to running, the vm will be considered running only if a snaptshot cannot be performed
        /// and the cbt cannot be performed, so basically the backup operation will fail here as now we are telling explicitly that the VM is running and should not be considered stale
        /// </summary>
        [DataMember]
        public VirtualMachineState? VirtualMachineState { get; set; }

        /// <summary>
        /// The source of cdp backup trigger type: scheduled cdp backup, corruption(or migration)
        /// </summary>
        [DataMember]
        public CdpBackupTriggerType CdpBackupTriggerType { get; set; }

        /// <summary>
        /// In CDP Backups it is desired to have a wider utm glitch window for application-consistent snaphsots (in order to avoid recovery snapshots)
        /// <br/> Currently, we want <see cref="SnapshotResult"/> to be <see cref="Store.Contracts.SnapshotResult.CrashConsistentRecovery"/> only after we exhausted all possible alternatives, regardless of time constraints
        /// <br/> In short, only SQL like applications will deliver app consistent snapshots and this is controlled by this window duration
        /// </summary>
        [DataMember]
        public TimeSpan CdpApplicationConsistentTimeWindow { get; set; }

        /// <summary>
        /// Used only for DRH offsite copies.
        /// After successfully putting a version, Drh Engine tries to apply latest retention policies (based on status of local backup) for target realm.
        /// </summary>
        [DataMember]
        public RetentionSettings RetentionPolicySettings { get; set; }

        /// <summary>
        /// Collections and settings are rendered as they are, but the location override is reduced
        /// to its ID. For example, an override with ID "L1" renders as "L1", and a null override
        /// renders as null.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);

            props[nameof(this.VersionTime)] = this.VersionTime;
            props[nameof(this.SnapshotResult)] = this.SnapshotResult;
            props[nameof(this.SnapshotMetadata)] = this.SnapshotMetadata;
            props[nameof(this.BackupSourceFiles)] = this.BackupSourceFiles;
            props[nameof(this.BackupLocationOverride)] = this.BackupLocationOverride?.ID;
            props[nameof(this.AdditionalExclusions)] = this.AdditionalExclusions;
            props[nameof(this.SnapshotIdentifier)] = this.SnapshotIdentifier;
            props[nameof(this.ResetCorruptionDetail)] = this.ResetCorruptionDetail;
            // The nameof here resolves to the same name as this.VirtualMachineState, so the key
            // stays "VirtualMachineState".
            props[nameof(VirtualMachineState)] = this.VirtualMachineState;
            props[nameof(CdpBackupTriggerType)] = this.CdpBackupTriggerType;
            props[nameof(FreeSpaceOverride)] = this.FreeSpaceOverride;
            props[nameof(CdpApplicationConsistentTimeWindow)] = this.CdpApplicationConsistentTimeWindow;
        }
    }
}
