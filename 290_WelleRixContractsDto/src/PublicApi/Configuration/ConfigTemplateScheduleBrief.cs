/*
 * Describes one scheduled operation in a configuration template: its kind as raw ints, an on/off
 * flag, a start time, a day selector and seven weekday flags.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Configuration
{
    [DataContract]
    public class ConfigTemplateScheduleBrief
    {
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// ScheduleType, OperationType and SubOperationType are plain ints, so the contract carries
        /// numeric codes whose meaning this type does not define.
        /// </summary>
        [DataMember]
        public int ScheduleType { get; set; }

        [DataMember]
        public int OperationType { get; set; }

        [DataMember]
        public int SubOperationType { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        /// <summary>
        /// Hour and minute are separate ints, and this type checks neither range.
        /// </summary>
        [DataMember]
        public int StartHour { get; set; }

        [DataMember]
        public int StartMinute { get; set; }

        [DataMember]
        public bool FollowedByOffsite { get; set; }

        /// <summary>
        /// IsDayOfMonth and DayIdentifier are separate members, and nothing here ties them to the
        /// weekday flags below.
        /// </summary>
        [DataMember]
        public bool IsDayOfMonth { get; set; }

        [DataMember]
        public int DayIdentifier { get; set; }

        /// <summary>
        /// One bool per weekday, so any set of days, from none to all seven, can be expressed.
        /// </summary>
        [DataMember]
        public bool Monday { get; set; }

        [DataMember]
        public bool Tuesday { get; set; }

        [DataMember]
        public bool Wednesday { get; set; }

        [DataMember]
        public bool Thursday { get; set; }

        [DataMember]
        public bool Friday { get; set; }

        [DataMember]
        public bool Saturday { get; set; }

        [DataMember]
        public bool Sunday { get; set; }
    }
}
