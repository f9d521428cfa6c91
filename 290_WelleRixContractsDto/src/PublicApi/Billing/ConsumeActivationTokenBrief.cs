/*
 * Gathers what is sent to consume an activation token: the target entity by id and type code, the
 * subscription service, the token itself, a nested entity description and a region string.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class ConsumeActivationTokenBrief
    {
        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public SubscriptionService ServiceType { get; set; }

        [DataMember]
        public string EntityTypeCode { get; set; }

        /// <summary>
        /// Sent as given; this type applies no format check to the token.
        /// </summary>
        [DataMember]
        public string ActivationToken { get; set; }

        [DataMember]
        public EntityApPortalBrief EntityInfo { get; set; }

        [DataMember]
        public string CmcRegion { get; set; }
    }
}
