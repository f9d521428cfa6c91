/*
 * Top-level daily summary that holds one digest per customer plus an IsMsp flag.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.DailySummaryReportDigest
{
    [DataContract]
    [System.Serializable]
    public class DailySummaryReportDigest
    {
        /// <summary>
        /// Starts with an empty list so callers can add customers right away. A serializer that
        /// skips constructors, as DataContractSerializer does, can still leave it null.
        /// </summary>
        public DailySummaryReportDigest()
        {
            CustomersDailyDigest = new List<CustomerDailyDigest>();
        }

        [DataMember]
        public List<CustomerDailyDigest> CustomersDailyDigest { get; set; }

        [DataMember]
        public bool IsMsp { get; set; }
    }
}
