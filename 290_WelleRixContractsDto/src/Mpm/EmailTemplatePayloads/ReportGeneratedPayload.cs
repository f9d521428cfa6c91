    /*
     * Email template data for a generated report. It holds a CSV link, the recipient name, the
     * report kind as an int, flags for no data and for daily summary or operational history
     * reports, subsite details, a site name and an operation-history date range.
     */
    using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.EmailTemplatePayloads
{
    [DataContract]
    [System.Serializable]
    public class ReportGeneratedPayload
    {
        [DataMember]
        public string CsvLink { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public int MpmReportType { get; set; }

        [DataMember]
        public bool NoData { get; set; }

        [DataMember]
        public List<string> SitesWithSubsites { get; set; }

        [DataMember]
        public string SubsitesLink { get; set; }

        [DataMember]
        public bool IsDailySummaryReport { get; set; }

        [DataMember]
        public bool IsOperationalHistoryReport { get; set; }

        [DataMember]
        public string SiteName { get; set; }

        /// <summary>
        /// These are non-nullable, so when unset they hold default(DateTimeOffset) rather than
        /// null. Nothing checks that the end date follows the start date.
        /// </summary>
        [DataMember]
        public DateTimeOffset OperationHistoryStartDate { get; set; }

        [DataMember]
        public DateTimeOffset OperationHistoryEndDate { get; set; }
    }
}
