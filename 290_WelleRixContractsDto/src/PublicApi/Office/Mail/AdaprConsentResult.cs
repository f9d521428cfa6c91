/*
 * Outcome of a consent attempt for an entity. It pairs the expected tenant with the actual one and
 * adds the domain, AdaprApplicationId, grant mode, and error details flagged by HasError.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class AdaprConsentResult
    {
        [Required]
        [DataMember]
        public string EntityId { get; set; }

        [Required]
        [DataMember]
        public string ExpectedTenantId { get; set; }

        /// <summary>
        /// Unlike ExpectedTenantId, this is not marked Required, so it may be absent.
        /// </summary>
        [DataMember]
        public string ActualTenantId { get; set; }

        [Required]
        [DataMember]
        public string Office365Domain { get; set; }

        [Required]
        [DataMember]
        public string AdaprApplicationId { get; set; }

        [Required]
        [DataMember]
        public GrantMode GrantMode { get; set; }

        [DataMember]
        public string ErrorCode { get; set; }

        [DataMember]
        public string ErrorDescription { get; set; }

        /// <summary>
        /// Required on a non-nullable bool never fails validation, because a bool always has a
        /// value.
        /// </summary>
        [Required]
        [DataMember]
        public bool HasError { get; set; }

        [DataMember]
        public string RequestId { get; set; }
    }
}
