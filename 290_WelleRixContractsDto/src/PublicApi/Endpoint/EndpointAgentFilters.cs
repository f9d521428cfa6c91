/*
 * Filters a paged, sortable search of endpoint agents across a list of customer entities. The
 * search can be narrowed further by an entity type code and a search string.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Endpoint
{
    public class EndpointAgentFilters
    {
        /// <summary>
        /// [Required] on a list rejects only null, so an empty list passes validation.
        /// </summary>
        [DataMember, Required]
        public List<string> CustomerEntityIds { get; set; }

        /// <summary>
        /// Offset and Limit are ints, so [Required] accepts any value here, including 0.
        /// </summary>
        [DataMember, Required]
        public int Offset { get; set; }

        [DataMember, Required]
        public int Limit { get; set; }

        [DataMember]
        public string EntityTypeCode { get; set; }

        [DataMember]
        public string SortField { get; set; }

        [DataMember]
        public bool? SortAscending { get; set; }

        [DataMember]
        public string SearchString { get; set; }
    }
}
