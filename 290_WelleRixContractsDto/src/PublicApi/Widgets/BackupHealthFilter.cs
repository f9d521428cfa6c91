/*
 * Serializable filter for backup health queries: a required list of entity ids, a grouping flag,
 * an offsite switch, and a time range from Start to End.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Widgets
{
    [DataContract]
    public class BackupHealthFilter
    {
        [Required]
        [DataMember]
        public List<string> EntityId { get; set; }
        [DataMember]
        public bool GroupEntity { get; set; }
        [DataMember]
        public bool IsOffsite { get; set; }
        [DataMember]
        public DateTime Start { get; set; }
        [DataMember]
        public DateTime End { get; set; }
    }
}
