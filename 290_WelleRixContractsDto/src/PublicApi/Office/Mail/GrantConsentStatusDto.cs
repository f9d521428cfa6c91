/*
 * Request naming a domain, an entity and a redirect URL. All three are marked Required, so
 * validation rejects a null or empty string for any of them.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class GrantConsentStatusDto
    {
        [Required]
        [DataMember]
        public string DomainName { get; set; }

        [Required]
        [DataMember]
        public string EntityId { get; set; }

        [Required]
        [DataMember]
        public string RedirectUrl { get; set; }
    }
}
