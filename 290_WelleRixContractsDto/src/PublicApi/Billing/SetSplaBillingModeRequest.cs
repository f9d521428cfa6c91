/*
 * Switches SPLA billing mode for one entity and service, and can also carry trial days,
 * distributor details and per-kind service limits.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class SetSplaBillingModeRequest
    {       
        [Required]
        [DataMember]
        public string EntityId { get; set; }
        [Required]
        [DataMember]
        public bool IsSplaBillingMode { get; set; }
        /// <summary>
        /// Nullable so a request can leave the trial length unset; a null is distinct from an
        /// explicit 0.
        /// </summary>
        [DataMember]
        public int? SplaTrialDays { get; set; }
        [Required]
        [DataMember]
        public bool IsDistribution { get; set; }
        [DataMember]
        public string DistributorRef { get; set; }
        [DataMember]
        public string DistributorName { get; set; }
        /// <summary>
        /// The three limits are each nullable, so any one of the plain, SharePoint and endpoint
        /// limits can be sent alone while the others stay null.
        /// </summary>
        [DataMember]
        public int? ServiceLimit { get; set; }
        [DataMember]
        public int? SharePointServiceLimit { get; set; }
        [DataMember]
        public int? EndpointServiceLimit { get; set; }
        [Required]
        [DataMember]
        public SubscriptionService ServiceType { get; set; }
    }
}
