/*
 * Describes a generated report for emailing: the link to its CSV, the tenant, customer and account
 * it belongs to, its report type and site name, and the operation-history window it covers.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Mpm
{
    [Serializable]
    [DataContract]
    public class ReportEmailResponse
    {
        [DataMember]
        public string CsvLink { get; set; }
        [DataMember]
        public string TenantId { get; set; }
        [DataMember]
        public string CustomerId { get; set; }
        [DataMember]
        public string AccountId { get; set; }
        /// <summary>
        /// NoData is a separate flag from CsvLink; nothing here clears the link when NoData is set.
        /// </summary>
        [DataMember]
        public bool NoData { get; set; }
        [DataMember]
        public MpmReportType MpmReportType { get; set; }
        [DataMember]
        public string SiteName { get; set; }
        /// <summary>
        /// DateTimeOffset keeps the offset with each bound; nothing here checks that the start
        /// precedes the end.
        /// </summary>
        [DataMember]
        public DateTimeOffset OperationHistoryStartDate { get; set; }
        [DataMember]
        public DateTimeOffset OperationHistoryEndDate { get; set; }
    }
}
