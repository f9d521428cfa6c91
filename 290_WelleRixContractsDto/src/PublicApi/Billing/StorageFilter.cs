/*
 * Filters storage figures by a start and end month and year, and optionally by offsite servers and
 * primary location.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class StorageFilter
    {
        [DataMember]
        [Required]
        public int StartMonth { get; set; }
        [DataMember]
        [Required]
        public int StartYear { get; set; }
        [DataMember]
        [Required]
        public int EndMonth { get; set; }
        [DataMember]
        [Required]
        public int EndYear { get; set; }
        /// <summary>
        /// Ids has no DataMember attribute, and a DataContract type serializes only marked members,
        /// so this list is not carried over the wire.
        /// </summary>
        public List<string> Ids { get; set; }
        [DataMember]
        public List<string> OffsiteServerIds { get; set; }
        [DataMember]
        public bool? IsPrimaryLocation {get;set;}
    }
}
