/*
 * Supplies an expiry notice template with the user, account, expiry date and email, all marked
 * Required, plus an optional images URL, a language id and a management flag.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Notifications.EmailTemplatePayloads
{
    [DataContract]
    public class SubscriptionExpiredNotificationPayload
    {
        [Required]
        [DataMember]
        public string Username { get; set; }
        [Required]
        [DataMember]
        public string AccountName { get; set; }
        /// <summary>
        /// ExpiryDate is a DateTime, unlike the DateTimeOffset bounds in ReportEmailResponse, so no
        /// offset travels with it.
        /// </summary>
        [Required]
        [DataMember]
        public DateTime ExpiryDate { get; set; }
        [Required]
        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public string ImagesUrl { get; set; }
        [DataMember]
        public string LanguageId { get; set; }
        [DataMember]
        public bool IsManagedByVellaRel { get; set; }
    }
}
