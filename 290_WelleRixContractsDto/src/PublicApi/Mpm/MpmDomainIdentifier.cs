/*
 * Identifies a domain by name within one entity. Both parts are Required, so null, empty or
 * whitespace values fail validation.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Mpm
{
    [System.Runtime.Serialization.DataContract]
    public class MpmDomainIdentifier
    {
        [System.Runtime.Serialization.DataMember]
            [System.ComponentModel.DataAnnotations.Required]
        public string DomainName { get; set; }
        [System.Runtime.Serialization.DataMember]
            [System.ComponentModel.DataAnnotations.Required]
        public string EntityId { get; set; }
    }
}
