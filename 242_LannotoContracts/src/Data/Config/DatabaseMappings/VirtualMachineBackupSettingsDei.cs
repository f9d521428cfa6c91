using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using CdpAppConsistency = Lannoto.Vmb.SharedContracts.Data.Cdp.CdpAppConsistency;
using CdpMaxFrequency = Lannoto.Vmb.SharedContracts.Data.Cdp.CdpMaxFrequency;
using TemplateAppliedStatus = Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus;

namespace Lannoto.Contracts.Data.Config.DatabaseMappings
{
    /// <summary>
    /// Backup settings for one VM as stored in the database. According to their own comments,
    /// several flags take effect when the backup is reset.
    /// </summary>
    [DataContract]
    public class VirtualMachineBackupSettingsDei
    {
        [DataMember]
        public int ReverseDeltaResetCount { get; set; }
        
        [DataMember]
        public bool UseEncryption { get; set; }  //when we reset backup should we enable  encryption
        [DataMember]
        public bool BackupIsos { get; set; }   

        [DataMember]
        public bool SkipVss { get; set; }  //when we reset backup should we skip vss
        [DataMember]
        public bool TruncateLogs { get; set; }  //when we reset backup should we truncate logs
        [DataMember]
        public VssAgentStatus VssAgentStatus { get; set; }
        [DataMember]
        public bool UseCompression { get; set; }  //when we reset backup should we enable compression
        [DataMember]
        public bool CbtEnabled { get; set; }  //when we reset backup should we enable CBT
        [DataMember]
        public bool AutoEnableCbt { get; set; }  //when we reset backup should we auto enable CBT if  we can and switch back to RCT if we can't

        /*
         * Related to Monster Chunky Files          
         */
        [DataMember]
        public BackupVersionFormat BackupVersionFormat { get; set; }
        [DataMember]
        public bool DedupEnabled { get; set; }  //Enable Dedupe

        /// <summary>
        /// Just a simple implementation in case someone gets bold in the OSH UI
        /// </summary>
        [DataMember]
        public String CmcConfigurationTemplateVersionGuid { get; set; }

        /// <summary>
        /// To specify when the template was last applied
        /// </summary>
        [DataMember]
        public TemplateAppliedStatus CmcConfigurationTemplateStatus { get; set; }

        /// <summary>
        /// To specify the time of the last attmpted template assignment
        /// </summary>
        [DataMember]
        public DateTime? LastAttemptedTemplateAssignmentDate { get; set; }

        /// <summary>
        /// To specify if data verification is enabled
        /// </summary>
        [DataMember]
        public bool DataVerificationEnabled { get; set; }

        /// <summary>
        /// Nullable, so null is a third state distinct from false.
        /// </summary>
        [DataMember]
        public bool? CdpEnabled { get; set; }

        [DataMember]
        public CdpMaxFrequency CdpFrequency { get; set; }

        [DataMember]
        public CdpAppConsistency CdpAppConsistency { get; set; }

        /// <summary>
        /// GFS Archiving policy for the backup
        /// </summary>
        [DataMember]
        public GfsArchivalPolicy GfsArchivalPolicy { get; set; }

        /// <summary>
        /// Retention for GFS weekly
        /// </summary>
        [DataMember]
        public int GfsArchiveWeekly { get; set; }

        /// <summary>
        /// Retention for GFS monthly
        /// </summary>
        [DataMember]
        public int GfsArchiveMonthly { get; set; }

        /// <summary>
        /// Retention for GFS yearly
        /// </summary>
        [DataMember]
        public int GfsArchiveYearly { get; set; }
    }
}
