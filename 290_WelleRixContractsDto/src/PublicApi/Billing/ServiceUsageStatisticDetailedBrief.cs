/*
 * Groups a list of per-service usage statistics with a separate list of Office 365 usage totals,
 * both on top of BaseBrief.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class ServiceUsageStatisticDetailedBrief : BaseBrief
    {
        [DataMember]
        public List<ServiceUsageStatisticBrief> ServiceUsageStatistics { get; set; }
        [DataMember]
        public List<TotalOffice365UsageStatisticBrief> TotalOffice365UsageStatistics { get; set; }
    }
}
