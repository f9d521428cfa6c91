/*
 * Describes one subscription service's trial and activation windows, status, limits and label.
 * SubscriptionServiceDetailsBrief extends it with a subscription tier.
 */
using System;
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class SubscriptionServiceBrief : BaseBrief
    {
        [DataMember]
        public SubscriptionService Type { get; set; }
        [DataMember]
        public string SubscriptionId { get; set; }
        /// <summary>
        /// The trial, activation and on-hold dates are all nullable, so any period not yet started
        /// or not in use can be absent.
        /// </summary>
        [DataMember]
        public DateTime? TrialStartDate { get; set; }
        [DataMember]
        public DateTime? TrialEndDate { get; set; }
        /// <summary>
        /// A plain int alongside the nullable trial dates, so it reads 0 whenever it is not set,
        /// even with no trial.
        /// </summary>
        [DataMember]
        public int TrialDaysLeft { get; set; }
        [DataMember]
        public DateTime? ActivationStartDate { get; set; }
        [DataMember]
        public DateTime? ActivationEndDate { get; set; }
        [DataMember]
        public DateTime? OnHoldGracePeriodExpiryDate { get; set; }
        [DataMember]
        public SubscriptionStatus Status { get; set; }
        [DataMember]
        public int Limit { get; set; }
        [DataMember]
        public int SharePointLimit { get; set; }
        [DataMember]
        public int EndpointLimit { get; set; }
        [DataMember]
        public string StatusLabel { get; set; }
    }

    /// <summary>
    /// Used by SubscriptionBrief for its service list, so each of those entries also carries a
    /// tier.
    /// </summary>
    [DataContract]
    public class SubscriptionServiceDetailsBrief : SubscriptionServiceBrief
    {
        [DataMember]
        public SubscriptionTier SubscriptionTier { get; set; }
    }
}
