/*
 * Supplies a trial-expired email template with account, email, user and entity names, the images
 * URL, language id and service type, plus two customer-management flags.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Notifications.EmailTemplatePayloads
{
    [Serializable]
    [DataContract]
    public class TrialExpiredPayload
    {
        [DataMember]
        public string AccountName { get; set; }
        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string EntityName { get; set; }
        [DataMember]
        public string ImagesUrl { get; set; }
        /// <summary>
        /// TrialExpiredOn is a preformatted string, like the expiry date in
        /// SubscriptionRenewedPayload, so no date parsing happens here.
        /// </summary>
        [DataMember]
        public string TrialExpiredOn { get; set; }
        [DataMember]
        public string LanguageId { get; set; }
        /// <summary>
        /// ServiceType is a raw int whose values are not defined here.
        /// </summary>
        [DataMember]
        public int ServiceType { get; set; }
        /// <summary>
        /// Both IsUnmanagedCustomer and IsManagedByVellaRel are carried independently; nothing here
        /// stops both being true.
        /// </summary>
        [DataMember]
        public bool IsUnmanagedCustomer { get; set; }
        [DataMember]
        public bool IsManagedByVellaRel { get; set; }
    }
}
