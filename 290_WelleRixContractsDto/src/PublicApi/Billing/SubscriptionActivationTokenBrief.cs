/*
 * Pairs a subscription service type with its activation token.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class SubscriptionActivationTokenBrief
    {
        [DataMember]
        public SubscriptionService ServiceType { get; set; }
        [DataMember]
        public string ActivationToken { get; set; }
    }
}
