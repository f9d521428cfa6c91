/*
 * Returns per-customer total backup usage as a list of CustomerTotalBackupUsage entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class ReportMonthlyTotalBackupUsageResponse
    {
        [DataMember]
        public List<CustomerTotalBackupUsage> Customers { get; set; }
    }
}
