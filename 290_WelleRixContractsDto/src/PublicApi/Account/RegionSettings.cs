/*
 * Regional preferences for one account: currency, language and Windows time zone id. Each is
 * marked Required along with the account id, so validation fails if any is left out.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Account
{
    [DataContract]
    public class RegionSettings
    {
        [DataMember][Required]
        public string AccountId { get; set; }

        [DataMember]
        [Required]
        public string CurrencyCode { get; set; }

        [DataMember]
        [Required]
        public string LanguageId { get; set; }

        [DataMember]
        [Required]
        public string WindowsTimezoneId { get; set; }
    }
}
