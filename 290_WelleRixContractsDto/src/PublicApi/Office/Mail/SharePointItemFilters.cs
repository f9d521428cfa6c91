/*
 * Adds advanced SharePoint search parameters and a drive id to the shared item filters.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class SharePointItemFilters : BaseItemFilters
    {
        [DataMember]
        public AdvancedSharePointSearchParameters AdvancedSearchParameters { get; set; }



        [DataMember]
        public string DriveId { get; set; }
    }
}
