/*
 * Serializable filter for backup statistics: required entity ids, optional agent and host ids,
 * offsite and grouping flags, and a time window held as a long.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Widgets
{
    [DataContract]
    public class BackupStatisticsFilter
    {
        [Required]
        [DataMember]
        public List<string> EntityIds { get; set; }
        [DataMember]
        public string  AgentId { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public bool IsOffsite { get; set; }
        [DataMember]
        public bool GroupEntity { get; set; }
        [DataMember]
        public long TimeWindow { get; set; }
    }
}
