using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Constants;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.DataBehaviors;
using WelleRix.Contracts.Dto.Enums.Common;
using CdpAppConsistency = Lannoto.Contracts.Data.Cdp.CdpAppConsistency;
using CdpMaxFrequency = Lannoto.Contracts.Data.Cdp.CdpMaxFrequency;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Per-VM backup options; the constructor defaults apply to any VM that has no explicit
    /// settings.
    /// </summary>
    [DataContract]
    public class VirtualMachineBackupSettings : IIdentifiable
    {
        public const int DefaultRetentionDays = 14;
        public const int DefaultSecondaryRetentionDays = 14;
        public const int DefaultReverseDeltaResetCount = 30;
        public const GfsArchivalPolicy DefaultGfsArchivalPolicy = GfsArchivalPolicy.DeleteOldBackups;

        [DataMember]
        public string ID { get; set; }

        /// <summary>
        /// ReverseDeltaResetCount is the configured limit, default 30, and ReverseDelta starts at
        /// 0; both are kept as plain ints here.
        /// </summary>
        [DataMember]
        public int ReverseDeltaResetCount { get; set; }

        [DataMember]
        public int ReverseDelta { get; set; }

        [DataMember]
        public bool UseCompression { get; set; }

        [DataMember]
        public bool UseEncryption { get; set; }

        [DataMember]
        public bool BackupIsos { get; set; }

        [DataMember]
        public bool FailOnIsos { get; set; }

        [DataMember]
        public bool SkipVss { get; set; }

        [DataMember]
        public bool TruncateLogs { get; set; }

        [DataMember]
        public VssAgentStatus VssAgentStatus { get; set; }

        /// <summary>
        /// Both retention values default to 14 days.
        /// </summary>
        [DataMember]
        public int RetentionDays { get; set; }

        [DataMember]
        public int SecondaryRetentionDays { get; set; }

        /// <summary>
        /// Never null after construction, and Clone copies it into a new list so that the copies do
        /// not share it.
        /// </summary>
        [DataMember]
        public List<string> ExcludedVirtualDiskList { get; set; }

        /// <summary>
        /// Indicates if cbt is enabled.
        /// </summary>
        [DataMember]
        public bool CbtEnabled { get; set; }

        /// <summary>
        /// indicates if cbt should be turned on automatically
        /// </summary>
        [DataMember]
        public bool AutoEnableCbt { get; set; }

        /// <summary>
        /// Selected version to create new backups in.
        /// </summary>
        [DataMember]
        public BackupVersionFormat BackupVersionFormat { get; set; }

        /// <summary>
        /// Determines if deduplication should be enabled for the VM.
        /// Backup job should only start when deduplication is enabled and client is registered with the dedup service.
        /// </summary>
        [DataMember]
        public bool DedupEnabled { get; set; }

        /// <summary>
        /// Value is null if no template assigned
        /// </summary>
        [DataMember]
        public string CmcConfigurationTemplateVersionGuid { get; set; }

        /// <summary>
        /// Kept separate from the template status so that an attempt can be recorded even when it
        /// failed.
        /// </summary>
        [DataMember]
        public DateTime? LastAttemptedTemplateAssignmentDate { get; set; }

        /// <summary>
        /// indicates if template was successfully applied to vm or not
        /// </summary>
        [DataMember]
        public TemplateAppliedStatus CmcConfigurationTemplateStatus { get; set; }

        /// <summary>
        /// indicates is data verification is enabled
        /// </summary>
        [DataMember]
        public bool DataVerificationEnabled { get; set; }

        /// <summary>
        /// indicates if continous data protection backups are enabled
        /// </summary>
        [DataMember]
        public bool? CdpEnabled { get; set; }

        /// <summary>
        /// specifies how many backups should be taken during a 1 hour window
        /// </summary>
        [DataMember]
        public CdpMaxFrequency CdpFrequency { get; set; }

        /// <summary>
        /// Indicates how often Application consistent backups should be taken when CDP is enabled
        /// </summary>
        [DataMember]
        public CdpAppConsistency CdpAppConsistency { get; set; }

        /// <summary>
        /// Indicates the strategy used when archiving backups when CDP is in use
        /// </summary>
        [DataMember]
        public GfsArchivalPolicy GfsArchivalPolicy { get; set; }

        /// <summary>
        /// Indicates since when the most recent weekly backup is taken to be retained.
        /// In days
        /// </summary>
        [DataMember]
        public int GfsArchiveWeekly { get; set; }

        /// <summary>
        /// Indicates since when the most recent monthly backup is taken to be retained.
        /// In days
        /// </summary>
        [DataMember]
        public int GfsArchiveMonthly { get; set; }

        /// <summary>
        /// Indicates since when the most recent yearly backup is taken to be retained.
        /// In days
        /// </summary>
        [DataMember]
        public int GfsArchiveYearly { get; set; }
        
        /// <summary>
        /// Indicates if this VM is part of a Replication enabled. Once on, the backup will consider replication. This can be turned off / resumed.
        /// </summary>
        [DataMember]
        public bool? ReplicationEnabled { get; set; }

        /// <summary>
        /// Indicates if this VM is currently in replication mode. Users can pause / resume. That will control this variable.
        /// </summary>
        [DataMember]
        public bool? ReplicationActive { get; set; }

        [DataMember]
        public string ReplicationTargetHostId { get; set; }

        /// <summary>
        /// Determines if the PERFORM REPLICATION condition is TRUE: replication is enabled and active.
        /// </summary>
        public bool PerformReplication => ReplicationEnabled.HasValue && ReplicationEnabled.Value == true &&
                                          ReplicationActive.HasValue && ReplicationActive.Value == true;

        /// <summary>
        /// VSS is skipped by default, but VssAgentStatus still defaults to Required.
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
            CmcConfigurationTemplateStatus = default(TemplateAppliedStatus);
            ExcludedVirtualDiskList = new List<string>();
            DedupEnabled = true;
            BackupVersionFormat = BackupVersionFormat.Version7;
            DataVerificationEnabled = false;
            CdpEnabled = false;
            CdpFrequency = CdpMaxFrequency.EveryHour;
            CdpAppConsistency = CdpAppConsistency.OnceEveryFourHours;
            GfsArchivalPolicy = GfsArchivalPolicy.DeleteOldBackups;
            // GFS windows come from the shared retention policies instead of local constants.
            GfsArchiveWeekly = Constants.Retention.RetentionPolicies.ArchiveWeekly;
            GfsArchiveMonthly = Constants.Retention.RetentionPolicies.ArchiveMonthly;
            GfsArchiveYearly = Constants.Retention.RetentionPolicies.ArchiveYearly;
            ReplicationEnabled = false;
            ReplicationActive = false;
        }
        
        /// <summary>
        /// Copies every field, and the disk list is copied into a new list.
        /// </summary>
        public VirtualMachineBackupSettings Clone()
        {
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
