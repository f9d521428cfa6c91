/*
 * Extends BaseItemFilters with optional AdvancedSearchParameters, so mail item queries also get
 * the tenant, id, paging and as-of-date fields.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;
using System.ComponentModel.DataAnnotations;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class ItemFilters : BaseItemFilters
    {
        [DataMember]
        public AdvancedSearchParameters AdvancedSearchParameters { get; set; }
    }
}
