/*
 * Summarises usage as int totals for this month, last month and the last twelve months.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class UsageStatisticsSummary
    {
        [DataMember]
        public int ThisMonthTotal { get; set; }
        [DataMember]
        public int LastMonthTotal { get; set; }
        [DataMember]
        public int LastTwelveMonthsTotal { get; set; }
    }
}
