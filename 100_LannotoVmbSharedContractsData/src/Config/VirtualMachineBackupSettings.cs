using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Constants.Retention;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    /// <summary>
    /// These settings are VM specific but not host specific.
    /// 
    /// Any non-host-specific, VM-specific settings should be stored in both the SDS for durability and the CrimsonHost for quicker
    /// job access times
    /// </summary>
    [DataContract]
    public class VirtualMachineBackupSettings : IIdentifiable
    {
        /// <summary>
        /// Defaults used by the constructor; changing them alters every settings object created
        /// without explicit values, including those built during deserialization only if the
        /// serializer runs constructors.
        /// </summary>
        public const int DefaultRetentionDays = 14;
        public const int DefaultSecondaryRetentionDays = 14;
        public const int DefaultReverseDeltaResetCount = 30;
        /// <summary>
        /// The default archival policy removes old backups rather than keeping archives.
        /// </summary>
        public const GfsArchivalPolicy DefaultGfsArchivalPolicy = GfsArchivalPolicy.DeleteOldBackups;

        /// <summary>
        /// Virtual machine ID
        /// </summary>
        [DataMember]
        public string ID { get; set; }
        /// <summary>
        /// Reverse delta reset count - Value assigned by higher level component (normally machine level) to control the number of backups before a full is taken.
        /// </summary>
        [DataMember]
        public int ReverseDeltaResetCount { get; set; }
        /// <summary>
        /// Reverse delta for VM - value assigned internally
        /// </summary>
        [DataMember]
        public int ReverseDelta { get; set; }
        /// <summary>
        /// Compression should be used on file in SAN
        /// </summary>
        [DataMember]
        public bool UseCompression { get; set; }
        /// <summary>
        /// Encryption should be used on file in SAN
        /// </summary>
        [DataMember]
        public bool UseEncryption { get; set; }
        /// <summary>
        /// Indicates if ISO Images should be backed up with VMs, or alerted otherwise
        /// </summary>
        [DataMember]
        public bool BackupIsos { get; set; }
        /// <summary>
        /// Indicates if job should fail if ISO Images should be backedup, or be just reported
        /// </summary>
        [DataMember]
        public bool FailOnIsos { get; set; }
        /// <summary>
        /// Indicate that VSS Agent be used, and that VSS Fail will be tolerable if can't connect to VSS Agent.
        /// </summary>
        [DataMember]
        public bool SkipVss { get; set; }
        /// <summary>
        /// Indicates if logs should be truncated after backup finishes. Applies to MS SQL Transaction Logs backups, VSS Agent is enabled but logs will be backed up neverthless
        /// </summary>
        [DataMember]
        public bool TruncateLogs { get; set; }
        /// <summary>
        /// Indicates if VSS agent (which this machine should already be registered against) is required or will fail
        /// </summary>
        [DataMember]
        public VssAgentStatus VssAgentStatus { get; set; }
        /// <summary>
        /// Number of days the backups should be retained
        /// </summary>
        [DataMember]
        public int RetentionDays { get; set; }
        /// <summary>
        /// Number of days the backups should be retained on cloud. When less or equal to zero, no retention will be applied.
        /// </summary>
        [DataMember]
        public int SecondaryRetentionDays { get; set; }
        /// <summary>
        /// Whether the retention in the secondary/offsite should be immutable or not (If immutable, the backup can't be deleted)
        /// </summary>
        [DataMember]
        public bool SecondaryRetentionIsImmutable { get; set; }
        /// <summary>
        /// List of disk IDs to be excluded from the backup. Each disk ID is in Virtual Hard Disk Full Path format.
        /// </summary>
        [DataMember]
        public List<string> ExcludedVirtualDiskList { get; set; }
        /// <summary>
        /// Indicates if CBT be used for this VM
        /// </summary>
        [DataMember]
        public bool CbtEnabled { get; set; }
        /// <summary>
        /// Indicates if CBT for a VM should be enabled when needed automatically
        /// </summary>
        [DataMember]
        public bool AutoEnableCbt { get; set; }
        /// <summary>
        /// Backup Version Format. Applies to MS SQL, Windows Backups, and future SBS backup formats.
        /// </summary>
        [DataMember]
        public BackupVersionFormat BackupVersionFormat { get; set; }
        /// <summary>
        /// Indicates if DeDup will be enabled
        /// </summary>
        [DataMember]
        public bool DedupEnabled { get; set; }
        /// <summary>
        /// Indicates the CMC Configuration Template this Crimson Machine configuration is linked to
        /// </summary>
        [DataMember]
        public string CmcConfigurationTemplateVersionGuid { get; set; }
        /// <summary>
        /// Indicates when a configuration template assignment was last attempted
        /// </summary>
        [DataMember]
        public DateTime? LastAttemptedTemplateAssignmentDate { get; set; }
        /// <summary>
        /// Indicates the status of the CMC Configuration Template applied to this Crimson Machine configuration
        /// </summary>
        [DataMember]
        public TemplateAppliedStatus CmcConfigurationTemplateStatus { get; set; }

        /// <summary>
        /// Indicates if any VMs checksums should be calculated pre and post backup
        /// </summary>
        [DataMember]
        public bool DataVerificationEnabled { get; set; }


        /// <summary>
        /// Indicates if CDP is enabled for this VM's backups
        /// </summary>
        [DataMember]
        public bool? CdpEnabled { get; set; }

        /// <summary>
        /// The max allowed frequency for the CDP Lite schedule
        /// </summary>
        [DataMember]
        public CdpMaxFrequency CdpFrequency { get; set; }

        /// <summary>
        /// The min allowed frequency between application consistent CDP backups
        /// </summary>
        [DataMember]
        public CdpAppConsistency CdpAppConsistency { get; set; }

        /// <summary>
        /// Archival policy and the weekly, monthly and yearly counts below describe how many
        /// backups are kept as archives per period.
        /// </summary>
        [DataMember]
        public GfsArchivalPolicy GfsArchivalPolicy { get; set; }

        [DataMember]
        public int GfsArchiveWeekly { get; set; }

        [DataMember]
        public int GfsArchiveMonthly { get; set; }

        [DataMember]
        public int GfsArchiveYearly { get; set; }


        /// <summary>
        /// Indicates if this VM's backup should copy all the VM's backups to a secondary host
        /// N.B: Indicates that a VM can copy its backups to another host, but does not indicate that backups will be copied.
        /// A user should also specify whether the copying to a secondary host is active or not and specify a target host for it to copy to.
        /// </summary>
		[DataMember]
        public bool? ReplicationEnabled { get; set; }

        /// <summary>
        /// Must be used in conjunction with ReplicationEnabled. Indicates if this VM's backup should copy all the VM's
        /// backups to a secondary host
        /// </summary>
        [DataMember]
		public bool? ReplicationActive { get; set; }

        /// <summary>
        /// Host that receives copied backups when replication is performed; left null by the
        /// constructor.
        /// </summary>
        [DataMember]
        public string ReplicationTargetHostId { get; set; }

        /// <summary>
        /// True only when both flags are explicitly true; null on either nullable flag counts as
        /// off, so enabling without activating copies nothing. A target host id is not checked
        /// here.
        /// </summary>
        public bool PerformReplication => ReplicationEnabled == true && ReplicationActive == true;

        /// <summary>
        /// Fills every setting with its default. Compression, change tracking with auto-enable,
        /// dedup and skipping VSS start on; encryption, ISO handling, log truncation, verification,
        /// continuous protection and replication start off.
        /// </summary>
        public VirtualMachineBackupSettings()
        {
            ReverseDeltaResetCount = DefaultReverseDeltaResetCount;
            ReverseDelta = 0;
            UseCompression = true;
            UseEncryption = false;
            BackupIsos = false;
            FailOnIsos = false;
            SkipVss = true;
            TruncateLogs = false;
            VssAgentStatus = VssAgentStatus.Required;
            RetentionDays = DefaultRetentionDays;
            SecondaryRetentionDays = DefaultSecondaryRetentionDays;
            CbtEnabled = true;
            AutoEnableCbt = true;
            CmcConfigurationTemplateVersionGuid = null;
            CmcConfigurationTemplateStatus = TemplateAppliedStatus.Unknown;
            // Starts with an empty list rather than null so callers and Clone can enumerate it
            // without a null check.
            ExcludedVirtualDiskList = new List<string>();
            DedupEnabled = true;
            BackupVersionFormat = BackupVersionFormat.Version9;
            DataVerificationEnabled = false;
            
            // The nullable continuous protection and replication flags start as false, not null,
            // so a fresh object reads as explicitly disabled.
            CdpEnabled = false; 
            CdpFrequency = CdpMaxFrequency.EveryHour;
            CdpAppConsistency = CdpAppConsistency.OnceEveryFourHours;

            GfsArchivalPolicy = DefaultGfsArchivalPolicy;
            // The weekly, monthly and yearly archive counts come from the shared retention policy
            // constants, keeping them in step with that policy.
            GfsArchiveWeekly = RetentionPolicies.ArchiveWeekly;
            GfsArchiveMonthly = RetentionPolicies.ArchiveMonthly;
            GfsArchiveYearly = RetentionPolicies.ArchiveYearly;

            ReplicationEnabled = false;
            ReplicationActive = false;

        }

        /// <summary>
        /// Returns a copy whose disk exclusion list is a new list, so adding or removing exclusions
        /// on the copy leaves the source untouched. All other members are strings, value types or
        /// nullable values, so a member-wise copy is independent. A new property must be added here
        /// too or the copy silently takes the constructor default. Throws if the exclusion list has
        /// been set to null.
        /// </summary>
        public VirtualMachineBackupSettings Clone()
        {
            // Object initializer runs after the constructor, so each listed member overwrites its
            // default.
            return new VirtualMachineBackupSettings
            {
                ID = ID,
                ReverseDeltaResetCount = ReverseDeltaResetCount,
                ReverseDelta = ReverseDelta,
                UseCompression = UseCompression,
                UseEncryption = UseEncryption,
                BackupIsos = BackupIsos,
                FailOnIsos = FailOnIsos,
                SkipVss = SkipVss,
                TruncateLogs = TruncateLogs,
                VssAgentStatus = VssAgentStatus,
                RetentionDays = RetentionDays,
                SecondaryRetentionDays = SecondaryRetentionDays,
                SecondaryRetentionIsImmutable = SecondaryRetentionIsImmutable,
                ExcludedVirtualDiskList = new List<string>(ExcludedVirtualDiskList),
                CbtEnabled = CbtEnabled,
                AutoEnableCbt = AutoEnableCbt,
                BackupVersionFormat = BackupVersionFormat,
                DedupEnabled = DedupEnabled,
                CmcConfigurationTemplateVersionGuid = CmcConfigurationTemplateVersionGuid,
                LastAttemptedTemplateAssignmentDate = LastAttemptedTemplateAssignmentDate,
                CmcConfigurationTemplateStatus = CmcConfigurationTemplateStatus,
                DataVerificationEnabled = DataVerificationEnabled,
                CdpEnabled = CdpEnabled,
                CdpFrequency = CdpFrequency,
                CdpAppConsistency = CdpAppConsistency,
                GfsArchivalPolicy = GfsArchivalPolicy,
                GfsArchiveWeekly = GfsArchiveWeekly,
                GfsArchiveMonthly = GfsArchiveMonthly,
                GfsArchiveYearly = GfsArchiveYearly,
                ReplicationEnabled = ReplicationEnabled,
                ReplicationActive = ReplicationActive,
                ReplicationTargetHostId = ReplicationTargetHostId
            };
        }
    }
}
