/*
 * Result of a consent request for an entity: the expected tenant id, the tenant id actually
 * returned, the grant mode, a request id, and error details.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Mpm
{
    public class MeaConsentMpmResult


    {
        [System.Runtime.Serialization.DataMember]
            [System.ComponentModel.DataAnnotations.Required]
        public string EntityId { get; set; }
        [System.Runtime.Serialization.DataMember]
            [System.ComponentModel.DataAnnotations.Required]
        public string ExpectedTenantId { get; set; }
        /// <summary>
        /// Not Required, so it may be null. Comparing it with ExpectedTenantId is left to the
        /// consumer.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ActualTenantId { get; set; }
        [System.Runtime.Serialization.DataMember]
            [System.ComponentModel.DataAnnotations.Required]
        public WelleRix.Contracts.Dto.Enums.GrantMode GrantMode { get; set; }
        /// <summary>
        /// ErrorCode and ErrorDescription are optional strings that are read together with
        /// HasError.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ErrorCode { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string ErrorDescription { get; set; }
        [System.Runtime.Serialization.DataMember]
            [System.ComponentModel.DataAnnotations.Required]
        public bool HasError { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string RequestId { get; set; }
    }
}
