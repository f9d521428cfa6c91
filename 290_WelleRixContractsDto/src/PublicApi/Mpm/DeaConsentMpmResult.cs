/*
 * Holds the result of a consent grant for an MPM domain. Besides the entity, expected tenant,
 * grant mode and error fields, it adds the domain's display name, a redirect URI and an optional
 * access token.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Mpm
{
    public class DeaConsentMpmResult
    {
        [DataMember, Required]
        public string EntityId { get; set; }



        [DataMember, Required]
        public string ExpectedTenantId { get; set; }




        [DataMember, Required]
        public GrantMode GrantMode { get; set; }



        [DataMember, Required]
        public string MpmDomain { get; set; }



        [DataMember, Required]
        public string MpmDomainDisplayName { get; set; }



        [DataMember, Required]
        public string RedirectUri { get; set; }



        /// <summary>
        /// Not Required, so validation passes when it is null.
        /// </summary>
        [DataMember]
        public string AccessToken { get; set; }



        [DataMember]
        public string ErrorCode { get; set; }



        [DataMember]
        public string ErrorDescription { get; set; }



        /// <summary>
        /// Required cannot fail on a non-nullable bool; an absent value is simply false.
        /// </summary>
        [DataMember, Required]
        public bool HasError { get; set; }



        [DataMember]
        public string RequestId { get; set; }
    }
}
