/*
 * Filters a paged storage details query by a month range, offsite servers, primary-location flag,
 * search text and sort order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class StorageDetailsFilter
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
        [DataMember]
        public List<string> OffsiteServerIds { get; set; }
        [DataMember]
        public bool? IsPrimaryLocation {get;set;}
        [DataMember]
        public string SearchString {get;set;}
        /// <summary>
        /// Offset and PageSize together pick the page: with Offset 40 and PageSize 20 the request
        /// covers rows 41 to 60 of the sorted result, if the server counts from zero.
        /// </summary>
        [DataMember]
        [Required]
        public int Offset {get;set;}
        [DataMember]
        [Required]
        public int PageSize {get;set;}
        [DataMember]
        public string SortField { get; set; }
        /// <summary>
        /// Nullable so that no sort direction can be sent; SortField is also optional, so both can
        /// be absent.
        /// </summary>
        [DataMember]
        public bool? SortAscending { get; set; }
        [DataMember]
        public string Id { get; set; }
    }
}
