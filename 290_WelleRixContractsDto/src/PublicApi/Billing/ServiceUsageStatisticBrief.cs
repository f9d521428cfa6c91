/*
 * Pairs one subscription service type with its UsageStatisticBrief, adding both to the fields
 * inherited from BaseBrief.
 */
using System;
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class ServiceUsageStatisticBrief : BaseBrief
    {
        [DataMember]
        public SubscriptionService ServiceType { get; set; }
        [DataMember]
        public UsageStatisticBrief Usages { get; set; }
    }
}
