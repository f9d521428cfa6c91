/*
 * Groups the daily digests of one customer's tenants under the customer id, with a separate NoData
 * flag.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Mpm.Compliance;

namespace WelleRix.Contracts.Dto.Mpm.DailySummaryReportDigest
{
    [DataContract]
    [System.Serializable]
    public class CustomerDailyDigest
    {
        /// <summary>
        /// Stores the caller's list itself rather than a copy, so later changes to that list show
        /// up here. NoData stays false until set.
        /// </summary>
        public CustomerDailyDigest(string customerId, List<TenantDailyDigest> tenantsDailyDigest)
        {
            CustomerId = customerId;
            TenantsDailyDigest = tenantsDailyDigest;
        }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public bool NoData { get; set; }

        [DataMember]
        public List<TenantDailyDigest> TenantsDailyDigest { get; set; }
    }
}
