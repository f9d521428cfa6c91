/*
 * Serializable filter for agent health queries: entity ids that DataAnnotations validation
 * requires, a stale interval held as a long, and a flag for grouping entities.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Widgets
{
    [DataContract]
    public class AgentHealthFilter
    {
        [Required]
        [DataMember]
        public List<string> EntityIds { get; set; }
        [DataMember]
        public long StaleInterval { get; set; }
        [DataMember]
        public bool GroupEntity { get; set; }
    }
}
