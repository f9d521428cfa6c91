using System;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;
using System.ComponentModel.DataAnnotations;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    /// <summary>
    /// Shared paging and filter fields for item listing requests.
    /// </summary>
    [DataContract]
    public class BaseItemFilters
    {
        [Required]
        [DataMember]
        public string TenantId { get; set; }

        [Required]
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string FolderId { get; set; }

        /// <summary>
        /// short caps the page size at 32767; Required does not stop 0 on a value type.
        /// </summary>
        [Required]
        [DataMember]
        public short MaxItemCount { get; set; }

        [DataMember]
        public string SearchTerm { get; set; }

        /// <summary>
        /// Point-in-time backup version that items are read from.
        /// </summary>
        [Required]
        [DataMember]
        public DateTime AsOfDate { get; set; }

        /// <summary>
        /// this is used for paging, the first request will have nulls and the api will generate a continuation token
        /// which will be used on the next call. the api will return an empty list when it has reach the end
        /// if you supply a continuation token on the first call then the api will simply return the data
        /// and will not generate new tokens.
        /// </summary>
        [DataMember]
        public string ContinuationToken { get; set; }
    }
}
