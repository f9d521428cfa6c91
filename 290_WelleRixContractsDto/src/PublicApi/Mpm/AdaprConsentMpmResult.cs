/*
 * Carries the outcome of a consent grant for an application on an MPM domain: the entity, the
 * expected and actual tenant ids, the grant mode, error details and a request id. Members marked
 * Required fail DataAnnotations validation when null, and Required strings also fail when empty.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Mpm
{
    [DataContract]
    public class AdaprConsentMpmResult
    {
        [DataMember, Required]
        public string EntityId { get; set; }



        [DataMember, Required]
        public string ExpectedTenantId { get; set; }



        /// <summary>
        /// Optional, unlike ExpectedTenantId, so it can be null even when the expected tenant is
        /// set.
        /// </summary>
        [DataMember]
        public string ActualTenantId { get; set; }



        [DataMember, Required]
        public string MpmDomain { get; set; }




        [DataMember, Required]
        public string AdaprApplicationId { get; set; }



        [DataMember, Required]
        public GrantMode GrantMode { get; set; }



        [DataMember]
        public string ErrorCode { get; set; }



        [DataMember]
        public string ErrorDescription { get; set; }



        /// <summary>
        /// Required on a non-nullable bool always passes validation, so a value that was never sent
        /// reads as false.
        /// </summary>
        [DataMember, Required]
        public bool HasError { get; set; }



        [DataMember]
        public string RequestId { get; set; }
    }
}
