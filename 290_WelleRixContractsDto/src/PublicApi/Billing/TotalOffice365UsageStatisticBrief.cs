/*
 * Records one customer's billable Office 365 user count for a month and year, with tier, billing
 * status and bill run.
 */
using System;
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class TotalOffice365UsageStatisticBrief : BaseBrief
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
        [DataMember]
        public SubscriptionTier SubscriptionTier { get; set; }
        /// <summary>
        /// Counts users for the Month and Year on this record, one record per customer and period
        /// within a DistributorId and MspId scope.
        /// </summary>
        [DataMember]
        public int BillableUserCount { get; set; }
        [DataMember]
        public BillingStatus BillingStatus { get; set; }
        [DataMember]
        public string BillRunId { get; set; }
    }
}
