/*
 * Filter for host health queries: entity ids that DataAnnotations validation requires, an optional
 * host id, and a flag for grouping entities.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Widgets
{
    public class HostHealthFilter
    {
        [Required]
        [DataMember]
        public List<string> EntityIds { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public bool GroupEntity { get; set; }
    }
}
