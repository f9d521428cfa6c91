/*
 * Records one usage entry for a customer, month and year by agent type, with billing status, bill
 * run, tier and an Office object id.
 */
using System;
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class UsageStatisticBrief : BaseBrief
    {
        [DataMember]
        public string DistributorId { get; set; }
        [DataMember]
        public string MspId { get; set; }
        [DataMember]
        public string CustomerId { get; set; }
        [DataMember]
        public string CustomerName { get; set; }
        [DataMember]
        public int Month { get; set; }
        [DataMember]
        public int Year { get; set; }
        /// <summary>
        /// Uses the AgentType enum, while UsageDetailsBreakdownVm and the ByAgentType maps carry
        /// agent type as a plain int.
        /// </summary>
        [DataMember]
        public AgentType AgentType { get; set; }
        [DataMember]
        public BillingStatus BillingStatus { get; set; }
        [DataMember]
        public string BillRunId { get; set; }
        [DataMember]
        public SubscriptionTier SubscriptionTier { get; set; }
        /// <summary>
        /// A plain string with no Required attribute, so it may be null on entries that have no
        /// Office object.
        /// </summary>
        [DataMember]
        public string OfficeObjectId { get; set; }
    }
}
