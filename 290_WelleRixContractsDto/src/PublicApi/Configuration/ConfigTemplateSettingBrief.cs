/*
 * Holds one configuration template setting as a flat set of on/off switches and integer values,
 * all serialized as plain bools and ints.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Configuration
{
    [DataContract]
    public class ConfigTemplateSettingBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public bool UseEncryption { get; set; }

        [DataMember]
        public bool UseDeduplication { get; set; }

        [DataMember]
        public bool SkipVss { get; set; }

        [DataMember]
        public bool CbtEnabled { get; set; }

        [DataMember]
        public bool BackupIso { get; set; }

        /// <summary>
        /// The two retention counts are stored independently, and nothing here requires
        /// SecondaryRetentionDays to relate to RetentionDays.
        /// </summary>
        [DataMember]
        public int RetentionDays { get; set; }

        [DataMember]
        public int SecondaryRetentionDays { get; set; }

        /// <summary>
        /// EnableCdp and the two Cdp integers are independent members, so the integers are
        /// serialized even when EnableCdp is false.
        /// </summary>
        [DataMember]
        public bool EnableCdp { get; set; }

        [DataMember]
        public int CdpFrequency { get; set; }

        [DataMember]
        public int CdpAppConsistency { get; set; }
    }
}
