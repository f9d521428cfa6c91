using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.DataBehaviors;
using Lannoto.Constants.Retention;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class VirtualMachineNodeDiscover
    {
        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }
    }

    [DataContract]
    public class VirtualMachine : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public VirtualMachineType VirtualMachineType { get; set; }

        [DataMember]
        public string LastKnowNodeCache { get; set; }

        [DataMember]
        public string EncryptionKeyOverride { get; set; }

        [DataMember]
        public VirtualMachineBackupSettings BackupSettings { get; set; }

        [DataMember]
        public BackupLocationPool PrimaryRepositoryPool { get; set; }

        [DataMember]
        public BackupLocationPool SecondaryRepositoryPool { get; set; }

        [DataMember]
        public BackupLocationPool ReplicationRepositoryPool { get; set; }

        /// <summary>
        /// Backup settings are created here so they are never null on a new instance, though
        /// deserialisation can still leave them null.
        /// </summary>
        public VirtualMachine()
        {
            BackupSettings = new VirtualMachineBackupSettings();
        }

        /// <summary>
        /// This drops the three repository pools and keeps the machine's own identity and settings.
        /// </summary>
        public void ClearNonVmRelatedData()
        {
            PrimaryRepositoryPool = null;
            SecondaryRepositoryPool = null;
            ReplicationRepositoryPool = null;
        }
    }

    /// <summary>
    /// Object used when browsing to add new backup clients.
    /// </summary>
    [DataContract]
    public class UnconfiguredVirtualMachine
    {
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public HostType HostType { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public VirtualMachineType VirtualMachineType { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public bool HostRemoved { get; set; }
    }

    [DataContract]
    public class VirtualMachineBackupSettings : IIdentifiable
    {
        public const int DefaultRetentionDays = 14;
        public const int DefaultSecondaryRetentionDays = 14;
        public const int DefaultReverseDeltaResetCount = 30;
        public const GfsArchivalPolicy DefaultGfsArchivalPolicy = GfsArchivalPolicy.DeleteOldBackups;

        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public int ReverseDeltaResetCount { get; set; }

        /// <summary>
        /// How many backups until the next type of backup required
        /// </summary>
        [DataMember]
        public int ReverseDelta { get; set; }

        [DataMember]
        public bool UseCompression { get; set; }

        [DataMember]
        public bool UseEncryption { get; set; }

        /// <summary>
        /// Enable Hyper-V Explorer backup protections
        /// </summary>
        [DataMember]
        public bool BackupIsos { get; set; }

        /// <summary>
        /// fail protection if HV Explorer backup fail
        /// </summary>
        [DataMember]
        public bool FailOnIsos { get; set; }

        /// <summary>
        /// skip VSS protections
        /// </summary>
        [DataMember]
        public bool SkipVss { get; set; }

        /// <summary>
        /// Truncate SQL backup logs
        /// </summary>
        [DataMember]
        public bool TruncateLogs { get; set; }

        /// <summary>
        /// VSS Agent Status
        /// </summary>
        [DataMember]
        public VssAgentStatus VssAgentStatus { get; set; }

        /// <summary>
        /// Days to retain backups before deletion
        /// </summary>
        [DataMember]
        public int RetentionDays { get; set; }

        /// <summary>
        /// Days to retain secondary backups before deletion or move to primary pool
        /// </summary>
        [DataMember]
        public int SecondaryRetentionDays { get; set; }

        [DataMember]
        public List<string> ExcludedVirtualDiskList { get; set; }

        [DataMember]
        public bool CbtEnabled { get; set; }

        /// <summary>
        /// Auto Enable EBT Setting
        /// </summary>
        [DataMember]
        public bool AutoEnableCbt { get; set; }

        /// <summary>
        /// Last backup version, use for CBT logic
        /// </summary>
        [DataMember]
        public BackupData.BackupVersionFormat BackupVersionFormat { get; set; }

        /// <summary>
        /// Enable the new dedup architecture
        /// </summary>
        [DataMember]
        public bool DedupEnabled { get; set; }

        /// <summary>
        /// Set today when assigning a new template to this VM. 
        /// If the VM were to be part of two templates that get assigned on the same day, however, then
        /// only the first one will be assigned, because the second template will recognize the VM as already having it assigned
        /// through this Guid check.
        /// </summary>
        [DataMember]
        public string CmcConfigurationTemplateVersionGuid { get; set; }
        
        /// <summary>
        /// Used by CMC so that repeated failed assignments will not be attempted.
        /// </summary>
        [DataMember]
        public System.DateTime? LastAttemptedTemplateAssignmentDate { get; set; }

        /// <summary>
        /// If true, do a full Data Verification if a backup is a File Sync backup type
        /// </summary>
        [DataMember]
        public bool DataVerificationEnabled { get; set; }
        
        [DataMember]
        public bool? CdpEnabled { get; set; }

        [DataMember]
        public CdpMaxFrequency CdpFrequency { get; set; }

        [DataMember]
        public CdpAppConsistency CdpAppConsistency { get; set; }

        [DataMember]
        public GfsArchivalPolicy GfsArchivalPolicy { get; set; }

        [DataMember]
        public int GfsArchiveWeekly { get; set; }

        [DataMember]
        public int GfsArchiveMonthly { get; set; }

        [DataMember]
        public int GfsArchiveYearly { get; set; }

        /// <summary>
        /// Indicates whether replication is enabled on this VM
        /// </summary>
        [DataMember]
        public bool? ReplicationEnabled { get; set; }

        /// <summary>
        /// Indicates if replication is active. 
        /// </summary>
        [DataMember]
        public bool? ReplicationActive { get; set; }

        [DataMember]
        public string ReplicationTargetHostId { get; set; }

        /// <summary>
        /// This is true only when ReplicationEnabled is true and ReplicationActive is true; a null
        /// in either gives false.
        /// </summary>
        public bool PerformReplication
        {
            get
            {
                // shouldn't ever be null, but just in case...
                if (this.ReplicationEnabled != null && this.ReplicationEnabled.Value)
                {
                    if (this.ReplicationActive != null)
                    {
                        return this.ReplicationActive.Value;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Every default must also appear in Clone, or a copy will silently return to these values.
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
            ExcludedVirtualDiskList = new List<string>();
            DedupEnabled = true;
            BackupVersionFormat = BackupData.BackupVersionFormat.Version7;
            DataVerificationEnabled = false;
            // CdpEnabled is nullable but starts as false, so null appears only when it is set
            // explicitly or from serialised data.
            CdpEnabled = false;
            CdpFrequency = CdpMaxFrequency.EveryHour;
            CdpAppConsistency = CdpAppConsistency.OnceEveryFourHours;
            GfsArchivalPolicy = GfsArchivalPolicy.DeleteOldBackups;
            GfsArchiveWeekly = RetentionPolicies.ArchiveWeekly;
            GfsArchiveMonthly = RetentionPolicies.ArchiveMonthly;
            GfsArchiveYearly = RetentionPolicies.ArchiveYearly;
            ReplicationEnabled = false;
            ReplicationActive = false;
        }

        /// <summary>
        /// The excluded-disk list gets a new list, so the copy can change it without affecting this
        /// instance. A null list here throws ArgumentNullException.
        /// </summary>
        public VirtualMachineBackupSettings Clone()
        {
            return new VirtualMachineBackupSettings()
            {
                ID = this.ID,
                ReverseDeltaResetCount = this.ReverseDeltaResetCount,
                ReverseDelta = this.ReverseDelta,
                UseCompression = this.UseCompression,
                UseEncryption = this.UseEncryption,
                BackupIsos = this.BackupIsos,
                FailOnIsos = this.FailOnIsos,
                SkipVss = this.SkipVss,
                TruncateLogs = this.TruncateLogs,
                VssAgentStatus = this.VssAgentStatus,
                RetentionDays = this.RetentionDays,
                SecondaryRetentionDays = this.SecondaryRetentionDays,
                ExcludedVirtualDiskList = new List<string>(this.ExcludedVirtualDiskList),
                CbtEnabled = this.CbtEnabled,
                AutoEnableCbt = this.AutoEnableCbt,
                BackupVersionFormat = this.BackupVersionFormat,
                DedupEnabled = this.DedupEnabled,
                CmcConfigurationTemplateVersionGuid = this.CmcConfigurationTemplateVersionGuid,
                LastAttemptedTemplateAssignmentDate = this.LastAttemptedTemplateAssignmentDate,
                DataVerificationEnabled = this.DataVerificationEnabled,
                CdpEnabled = this.CdpEnabled,
                CdpFrequency = this.CdpFrequency,
                CdpAppConsistency = this.CdpAppConsistency,
                GfsArchivalPolicy = this.GfsArchivalPolicy,
                GfsArchiveWeekly = this.GfsArchiveWeekly,
                GfsArchiveMonthly = this.GfsArchiveMonthly,
                GfsArchiveYearly = this.GfsArchiveYearly,
                ReplicationEnabled = this.ReplicationEnabled,
                ReplicationActive = this.ReplicationActive,
                ReplicationTargetHostId = this.ReplicationTargetHostId
            };
        }
    }
}
