/*
 * Input for an internal invite of a new entity. It carries company and contact details, billing
 * and distribution flags, optional per-service limits and the subscription service type.
 */
using System.ComponentModel.DataAnnotations;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Access
{
    public class InternalInviteRequest
    {
        public string ParentEntityId { get; set; }
        public string CompanyName { get; set; }
        /// <summary>
        /// Email has no Required attribute, so it may be omitted; DataType only tags the expected
        /// format.
        /// </summary>
        [DataType(DataType.EmailAddress)]
        public string Email { get; set; }
        [Required]
        public string EntityTypeCode { get; set; }
        [Required]
        public bool IsSplaBillingMode { get; set; }
        [Required]
        public bool GrantPortalAccess { get; set; }
        [Required]
        public bool AddDefaultContact { get; set; }
        public string ContactFirstName { get; set; }
        public string ContactLastName { get; set; }
        [Required]
        public bool IsDistribution { get; set; }
        public string DistributorRef { get; set; }
        public string DistributorName { get; set; }
        public string CountryCode { get; set; }
        public string SubscriptionActivationToken { get; set; }
        /// <summary>
        /// These nullable ints let a caller leave the trial days and each service limit unset
        /// instead of sending 0.
        /// </summary>
        public int? SplaTrialDays { get; set; }
        public int? ServiceLimit { get; set; }
        public int? SharePointServiceLimit { get; set; }
        public int? EndpointServiceLimit { get; set; }
        [Required]
        public SubscriptionService ServiceType { get; set; }
    }
}
