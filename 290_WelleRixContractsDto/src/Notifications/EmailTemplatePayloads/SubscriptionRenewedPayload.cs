/*
 * Supplies a renewal email template. SubscriptionUpgradedPayload extends it, so any member added
 * here also reaches upgrade emails.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Notifications.EmailTemplatePayloads
{
    [Serializable]
    [DataContract]
    public class SubscriptionRenewedPayload
    {
        [DataMember]
        public string AccountName { get; set; }
        [DataMember]
        public string Recipient { get; set; }
        [DataMember]
        public int SubscriptionLimit { get; set; }
        /// <summary>
        /// The expiry date is a preformatted string, so whatever format the sender chose reaches
        /// the template unchanged.
        /// </summary>
        [DataMember]
        public string SubscriptionExpiryDate { get; set; }
        [DataMember]
        public int ServiceType { get; set; }
        [DataMember]
        public string ImagesUrl { get; set; }
    }
}
