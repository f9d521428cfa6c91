/*
 * Extends BaseBrief with a customer's subscription state: the owning entity id, an optional trial
 * window, a status, two limits and a notification flag.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    public class CustomerSubscriptionBrief : BaseBrief
    {
        [DataMember]
        public string EntityId { get; set; }

        /// <summary>
        /// Both trial dates are nullable, so either can be null when no date is recorded.
        /// </summary>
        [DataMember]
        public DateTime? TrialStartDate { get; set; }

        [DataMember]
        public DateTime? TrialEndDate { get; set; }

        /// <summary>
        /// Status is an enum and, unlike the trial dates, always carries a value.
        /// </summary>
        [DataMember]
        public CustomerSubscriptionStatus Status { get; set; }

        [DataMember]
        public int ServiceLimit { get; set; }

        [DataMember]
        public int PermissionManagerSiteLimit { get; set; }

        [DataMember]
        public bool VellaRelMpmNotified { get; set; }
    }
}
