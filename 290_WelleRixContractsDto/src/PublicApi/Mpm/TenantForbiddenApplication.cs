/*
 * Pairs an application id with the admin consent URI for it.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Mpm
{
    [System.Runtime.Serialization.DataContract]
    public class TenantForbiddenApplication
    {
        [System.Runtime.Serialization.DataMember]
        public string ApplicationId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string AdminConsentUri { get; set; }
    }
}
