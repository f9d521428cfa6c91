/*
 * Identifies a tenant by its id alone, which Required makes mandatory.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Mpm
{
    [System.Runtime.Serialization.DataContract]
    public class MpmTenantIdentifier
    {
        [System.Runtime.Serialization.DataMember]
            [System.ComponentModel.DataAnnotations.Required]
        public string TenantId { get; set; }
    }
}
