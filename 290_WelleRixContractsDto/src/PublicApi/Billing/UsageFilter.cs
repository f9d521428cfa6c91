/*
 * Filters usage by a start and end month and year, and optionally by a list of ids.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class UsageFilter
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
        /// Unlike StorageFilter.Ids, this list carries DataMember, so it is part of the serialized
        /// contract.
        /// </summary>
        [DataMember]
        public List<string> Ids { get; set; }
    }
}
