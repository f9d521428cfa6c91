/*
 * Holds a serializable set of auto-configuration choices: selected pool, schedule and retention
 * policy ids, plus protection and exclusion options. Nothing is validated here, and no member has
 * an initializer.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class AutoConfigurationSettingsBrief
    {
        /// <summary>
        /// None of the id lists is created in a constructor, so each is null until assigned or
        /// deserialized, and readers must allow for that.
        /// </summary>
        [DataMember]
        public List<string> SelectedPrimaryDefaultLocationPoolIds { get; set; }
        [DataMember]
        public List<string> SelectedOffsiteDefaultLocationPoolIds { get; set; }
        [DataMember]
        public List<string> SelectedDefaultScheduleIds { get; set; }
        [DataMember]
        public List<string> SelectedPrimaryDefaultRetentionPolicyIds { get; set; }
        [DataMember]
        public List<string> SelectedOffsiteDefaultRetentionPolicyIds { get; set; }
        [DataMember]
        public bool VssSettingsEnabled { get; set; }
        [DataMember]
        public bool CdpEnabled { get; set; }
        /// <summary>
        /// The selected frequencies and the assign method are raw integer codes, passed through
        /// unchecked.
        /// </summary>
        [DataMember]
        public int MaximumFrequencySelected { get; set; }
        [DataMember]
        public int ApplicationConsistentFrequencySelected { get; set; }
        [DataMember]
        public bool DeduplicationEnabled { get; set; }
        [DataMember]
        public bool ExcludeISO { get; set; }
        [DataMember]
        public bool UseCBT { get; set; }
        [DataMember]
        public bool EncryptionEnabled { get; set; }
        [DataMember]
        public int VmsAssignMethodSelected { get; set; }
        [DataMember]
        public bool ExcludeSpecificNamesEnabled { get; set; }
        [DataMember]
        public bool ExcludeSandboxRestoreEnabled { get; set; }
        /// <summary>
        /// A single string, so any splitting of the names happens outside this type.
        /// </summary>
        [DataMember]
        public string ExcludeNames { get; set; }
    }
}
