/*
 * Pairs an entity, named by EntityId and EntityTypeCode, with a subscription service and whether
 * that service renews automatically; all four members are serialized.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class AutoRenewActiveSubscriptionBrief
    {
        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public SubscriptionService ServiceType { get; set; }

        [DataMember]
        public string EntityTypeCode { get; set; }

        [DataMember]
        public bool AutoRenew { get; set; }
    }
}
