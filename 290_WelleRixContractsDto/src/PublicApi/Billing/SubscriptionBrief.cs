/*
 * Describes an entity's subscription: next bill date, monthly billing day, active flag and the
 * per-service details with tiers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class SubscriptionBrief : BaseBrief
    {
        [DataMember]
        public string EntityId { get; set; }
        /// <summary>
        /// Nullable, so a subscription can have no next bill date; MonthlyBillingDay is a plain int
        /// whose default is 0.
        /// </summary>
        [DataMember]
        public DateTime? NextBillDate { get; set; }
        [DataMember]
        public int MonthlyBillingDay { get; set; }
        [DataMember]
        public List<SubscriptionServiceDetailsBrief> SubscriptionServices { get; set; }
        [DataMember]
        public bool Active { get; set; }
    }
}
