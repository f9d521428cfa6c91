/*
 * Returns a Spla key with its expiry date and two status values, one for the Spla state and one
 * for the subscription.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;
namespace WelleRix.Contracts.Dto.AgentApi.Billing
{
    [Serializable]
    [DataContract]
    public class SplaKeyResponse
    {
        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public DateTime ExpiryDate { get; set; }

        [DataMember]
        public SplaStatus SplaStatus { get; set; }

        [DataMember]
        public SubscriptionStatus SubscriptionStatus { get; set; }
    }
}
