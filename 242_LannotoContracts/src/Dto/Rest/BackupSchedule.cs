/*
 * Data-contract record for one backup schedule: an id, its details and type as plain strings, and
 * an Enabled flag that is false when unset.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto.Rest
{
    [DataContract]
    public class BackupSchedule
    {
        #region Members
        [DataMember]
        public string ScheduleId { get; set; }
        [DataMember]
        public string ScheduleDetails { get; set; }
        [DataMember]
        public string ScheduleType { get; set; }
        [DataMember]
        public bool Enabled { get; set; }
        #endregion
    }
}
