/*
 * Supplies an email template with account, user and entity type, trial and auto-renew flags,
 * subscription tier, and general and SharePoint service limits.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Notifications.EmailTemplatePayloads
{
    [Serializable]
    [DataContract]
    public class ToggleSplaPayload
    {
        [DataMember]
        public string AccountName { get; set; }
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string ImagesUrl { get; set; }
        [DataMember]
        public bool Trial { get; set; }
        /// <summary>
        /// ServiceType and SubscriptionTier are raw ints whose values are not defined here.
        /// </summary>
        [DataMember]
        public int ServiceType { get; set; }
        [DataMember]
        public string EntityTypeCode { get; set; }
        /// <summary>
        /// DisplayServiceLimitInfo and MspServiceLimitRemoved are independent flags; nothing here
        /// keeps ServiceLimit or SharePointServiceLimit consistent with them.
        /// </summary>
        [DataMember]
        public bool DisplayServiceLimitInfo { get; set; }
        [DataMember]
        public bool MspServiceLimitRemoved { get; set; }
        [DataMember]
        public int ServiceLimit { get; set; }
        [DataMember]
        public int SharePointServiceLimit { get; set; }
        [DataMember]
        public bool AutoRenew { get; set; }
        [DataMember]
        public int SubscriptionTier { get; set; }
        [DataMember]
        public bool IsManagedByVellaRel { get; set; }
    }
}
