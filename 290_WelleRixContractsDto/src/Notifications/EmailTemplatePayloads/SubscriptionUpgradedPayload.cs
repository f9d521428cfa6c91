/*
 * Adds AdditionalMailboxes to the members of SubscriptionRenewedPayload, which
 * DataContractSerializer writes first as base-class members.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Notifications.EmailTemplatePayloads
{
    [Serializable]
    [DataContract]
    public class SubscriptionUpgradedPayload : SubscriptionRenewedPayload
    {
        [DataMember]
        public int AdditionalMailboxes { get; set; }
    }
}
