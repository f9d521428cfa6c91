/*
 * Extends the virtual machine brief with backup options. These cover reverse delta counts,
 * compression, encryption and dedup switches, VSS agent credentials and status, retention counts
 * with labels, excluded disks, CBT, template state, CDP, GFS archival and replication flags.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class BackupSettingsBrief :
        VirtualMachineBrief
    {
        /// <summary>
        /// Both reverse delta values are plain ints, and this class checks no range or ordering
        /// between them.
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

        /// <summary>
        /// The status travels as a bare int, and this class does not derive its string tag and
        /// description fields from it.
        /// </summary>
        [DataMember]
        public int VssAgentStatus { get; set; }

        [DataMember]
        public string VssAgentDomain { get; set; }

        [DataMember]
        public string VssAgentUsername { get; set; }

        [DataMember]
        public string VssAgentPassword { get; set; }

        [DataMember]
        public string VssAgentStatusTag { get; set; }

        [DataMember]
        public string VssAgentStatusDescription { get; set; }

        /// <summary>
        /// Each retention count and its display label are independent fields, so setting a count
        /// leaves its label unchanged.
        /// </summary>
        [DataMember]
        public int RetentionDays { get; set; }

        [DataMember]
        public string RetentionDaysLabel { get; set; }

        [DataMember]
        public int SecondaryRetentionDays { get; set; }

        [DataMember]
        public string SecondaryRetentionDaysLabel { get; set; }

        /// <summary>
        /// Null until assigned, since the class declares no initializer.
        /// </summary>
        [DataMember]
        public List<string> ExcludedVirtualDiskList { get; set; }

        [DataMember]
        public bool CbtEnabled { get; set; }

        [DataMember]
        public bool AutoEnableCbt { get; set; }

        [DataMember]
        public bool Reset { get; set; }

        [DataMember]
        public bool DedupEnabled { get; set; }

        /// <summary>
        /// Kept apart from UseEncryption and DedupEnabled, and the class keeps no link between the
        /// initial and current values.
        /// </summary>
        [DataMember]
        public bool InitialUseEncryption { get; set; }

        [DataMember]
        public bool InitialDedupEnabled { get; set; }

        [DataMember]
        public int BackupVersionFormat { get; set; }

        [DataMember]
        public bool BackupVersionFormatToggled { get; set; }

        /// <summary>
        /// A GUID carried as a string, so its format is not checked when the object is
        /// deserialized.
        /// </summary>
        [DataMember]
        public string CmcConfigurationTemplateVersionGuid { get; set; }

        [DataMember]
        public int CmcConfigurationTemplateStatus { get; set; }

        [DataMember]
        public string LastAttemptedTemplateAssignmentDate { get; set; }

        [DataMember]
        public bool DataVerificationEnabled { get; set; }

        [DataMember]
        public bool CdpEnabled { get; set; }

        [DataMember]
        public int CdpFrequency { get; set; }

        [DataMember]
        public int CdpAppConsistency { get; set; }

        /// <summary>
        /// The policy and the weekly, monthly and yearly counts are separate ints, with no
        /// consistency rule applied here.
        /// </summary>
        [DataMember]
        public int GfsArchivalPolicy { get; set; }

        [DataMember]
        public int GfsArchiveWeekly { get; set; }

        [DataMember]
        public int GfsArchiveMonthly { get; set; }

        [DataMember]
        public int GfsArchiveYearly { get; set; }

        [DataMember]
        public bool ReplicationEnabled { get; set; }

        [DataMember]
        public bool ReplicationActive { get; set; }

        [DataMember]
        public bool HasPrimaryLocation { get; set; }
    }
}
