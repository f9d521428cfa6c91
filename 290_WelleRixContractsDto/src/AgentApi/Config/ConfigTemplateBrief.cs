/*
 * Describes a configuration template in condensed form: identity, version, name and code, a list
 * of schedules and one settings block. The schedule and setting classes are nested inside
 * ConfigTemplateBrief, so a template's whole configuration arrives as one graph.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Config
{
    [DataContract]
    public class ConfigTemplateBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Code { get; set; }

        [DataMember]
        public List<ConfigTemplateScheduleBrief> Schedules { get; set; }

        [DataMember]
        public ConfigTemplateSettingBrief Setting { get; set; }
    }

    [DataContract]
    public class ConfigTemplateScheduleBrief
    {
        [DataMember] public string Id { get; set; }
        /// <summary>
        /// ScheduleType, OperationType and SubOperationType travel as raw integers, so the receiver
        /// maps them to meanings; nothing here checks their range.
        /// </summary>
        [DataMember] public int ScheduleType { get; set; }
        [DataMember] public int OperationType { get; set; }
        [DataMember] public int SubOperationType { get; set; }
        [DataMember] public bool Enabled { get; set; }

        /// <summary>
        /// StartHour and StartMinute are separate ints with no range check.
        /// </summary>
        [DataMember] public int StartHour { get; set; }

        [DataMember] public int StartMinute { get; set; }

        [DataMember] public bool FollowedByOffsite { get; set; }

        [DataMember] public bool IsDayOfMonth { get; set; }

        [DataMember] public int DayIdentifier { get; set; }

        /// <summary>
        /// One bool per weekday, so any combination from none to all seven days can be selected.
        /// </summary>
        [DataMember] public bool Monday { get; set; }
        [DataMember] public bool Tuesday { get; set; }
        [DataMember] public bool Wednesday { get; set; }
        [DataMember] public bool Thursday { get; set; }
        [DataMember] public bool Friday { get; set; }
        [DataMember] public bool Saturday { get; set; }
        [DataMember] public bool Sunday { get; set; }
    }

    [DataContract]
    public class ConfigTemplateSettingBrief
    {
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
        /// Retention counts are ints with no bound enforced, so zero or negative values pass
        /// through unchanged.
        /// </summary>
        [DataMember]
        public int RetentionDays { get; set; }

        [DataMember]
        public int SecondaryRetentionDays { get; set; }

        /// <summary>
        /// CdpFrequency and CdpAppConsistency are plain ints with no unit or range stated here.
        /// </summary>
        [DataMember] public bool CdpEnabled { get; set; }
        [DataMember] public int CdpFrequency { get; set; }
        [DataMember] public int CdpAppConsistency { get; set; }
    }
}
