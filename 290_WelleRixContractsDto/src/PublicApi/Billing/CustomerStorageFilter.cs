/*
 * Extends StorageFilter with paging and sorting for customer storage queries: Offset and Limit
 * pick a page, SortField and SortAscending order it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    [Serializable]
    public class CustomerStorageFilter : StorageFilter
    {
        /// <summary>
        /// [Required] accepts any int here, including 0, since a value type is never null.
        /// </summary>
        [DataMember, Required]
        public int Offset { get; set; }

        [DataMember, Required]
        public int Limit { get; set; }

        [DataMember]
        public string SortField { get; set; }

        /// <summary>
        /// Nullable, so an omitted direction stays distinct from an explicit false.
        /// </summary>
        [DataMember]
        public bool? SortAscending { get; set; }
    }
}
