/*
 * Outcome of a consent attempt for an entity. It carries the expected tenant, grant mode, domain
 * and its display name, redirect URI, an optional access token, and error details flagged by
 * HasError.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class DeaConsentResult
    {
        [Required]
        [DataMember]
        public string EntityId { get; set; }

        [Required]
        [DataMember]
        public string ExpectedTenantId { get; set; }

        /// <summary>
        /// Required on an enum never fails validation, since the property always holds a value.
        /// </summary>
        [Required]
        [DataMember]
        public GrantMode GrantMode { get; set; }

        [Required]
        [DataMember]
        public string Office365Domain { get; set; }

        [Required]
        [DataMember]
        public string Office365DomainDisplayName { get; set; }

        [Required]
        [DataMember]
        public string RedirectUri { get; set; }

        /// <summary>
        /// Not marked Required, so like the error fields it can be absent.
        /// </summary>
        [DataMember]
        public string AccessToken { get; set; }

        [DataMember]
        public string ErrorCode { get; set; }

        [DataMember]
        public string ErrorDescription { get; set; }

        [Required]
        [DataMember]
        public bool HasError { get; set; }

        [DataMember]
        public string RequestId { get; set; }
    }
}
