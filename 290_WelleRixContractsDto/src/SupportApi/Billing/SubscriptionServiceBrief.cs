/*
 * Data contract for one service under a subscription, giving its type and status, its trial and
 * activation windows, and a primary and a secondary license key, each with its own expiry and
 * refresh dates.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.SupportApi.Billing
{
    [DataContract]
    public class SubscriptionServiceBrief
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public SubscriptionService Type { get; set; }
        [DataMember]
        public string SubscriptionId { get; set; }
        /// <summary>
        /// The trial, activation and key dates are nullable, so any of them can be absent, unlike
        /// the two record timestamps at the end.
        /// </summary>
        [DataMember]
        public DateTime? TrialStartDate { get; set; }
        [DataMember]
        public DateTime? TrialEndDate { get; set; }
        [DataMember]
        public DateTime? ActivationStartDate { get; set; }
        [DataMember]
        public DateTime? ActivationEndDate { get; set; }
        [DataMember]
        public string PrimaryLicenseKey { get; set; }
        [DataMember]
        public DateTime? PrimaryLicenseKeyExpiresOn { get; set; }
        [DataMember]
        public DateTime? PrimaryLicenseKeyRefreshedOn { get; set; }
        [DataMember]
        public string SecondaryLicenseKey { get; set; }
        [DataMember]
        public DateTime? SecondaryLicenseKeyExpiresOn { get; set; }
        [DataMember]
        public DateTime? SecondaryLicenseKeyRefreshedOn { get; set; }
        [DataMember]
        public SubscriptionStatus Status { get; set; }
        /// <summary>
        /// Plain int, so an unset limit serializes as zero.
        /// </summary>
        [DataMember]
        public int Limit { get; set; }

        [DataMember]
        public DateTime CreateTimestamp { get; set; }

        [DataMember]
        public DateTime UpdateTimestamp { get; set; }
    }
}
