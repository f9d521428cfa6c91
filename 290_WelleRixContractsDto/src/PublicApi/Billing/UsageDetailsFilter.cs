/*
 * Filters a paged, sortable usage details query by a start and end month and year, a search string
 * and an id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class UsageDetailsFilter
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
        public string SearchString {get;set;}
        /// <summary>
        /// Offset is the number of rows to skip and PageSize the number to return; with Offset 0
        /// and PageSize 25 the first 25 rows come back.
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
        /// Nullable, so a request may send no direction; SortField is optional as well.
        /// </summary>
        [DataMember]
        public bool? SortAscending { get; set; }
        [DataMember]
        public string Id { get; set; }
    }
}
