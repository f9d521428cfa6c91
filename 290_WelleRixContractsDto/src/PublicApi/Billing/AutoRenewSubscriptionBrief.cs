/*
 * Reports one subscription service with its auto-renew flag, without naming any entity.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class AutoRenewSubscriptionBrief
    {
        [DataMember]
        public SubscriptionService ServiceType { get; set; }

        [DataMember]
        public bool AutoRenew { get; set; }
    }
}
