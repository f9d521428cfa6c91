using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Notifications.EndpointDailySummaryReport
{
    /// <summary>
    /// One customer in the endpoint daily summary; counts are filled in by the producer and not
    /// checked against each other here.
    /// </summary>
    [Serializable]
    [DataContract]
    public class CustomerRow
    {
        [DataMember]
        public string EntityId { get; set; }

        /// <summary>
        /// Customer Entity's Display Name
        /// </summary>
        [DataMember]
        public string DisplayName { get; set; }

        /// <summary>
        /// Only Endpoints that have a successful backup have this status, so, if user backed up, but never approved, would be a score of M/N
        /// </summary>
        [DataMember]
        public int ApprovedEndpointsCount { get; set; }

        /// <summary>
        /// How many devices customer has backed up, regardless of approval status
        /// </summary>
        [DataMember]
        public int BackedUpEndpointsCount { get; set; }

        /// <summary>
        /// All endpoints of the customer, whether or not backed up; the other counts are meant to
        /// be read against this total.
        /// </summary>
        [DataMember]
        public int TotalEndpoints { get; set; }

        /// <summary>
        /// Endpoints that has a backup operation on latest report interval with either a Failure or a Warning.
        /// </summary>
        [DataMember]
        public int EndpointsWithIssuesCount { get; set; }

        /// <summary>
        /// Number of endpoints backed up, but not approved.
        /// </summary>
        [DataMember]
        public int UnapprovedEndpoints { get; set; }

        /// <summary>
        /// URL to EntityId's endpoint backups page
        /// </summary>
        [DataMember]
        public string DetailedReportLink { get; set; }
    }

    /// <summary>
    /// Endpoint daily summary body; start, end and timezone arrive as ready-made labels.
    /// </summary>
    [Serializable]
    [DataContract]
    public class Payload
    {
        [DataMember]
        public string ImagesUrl { get; set; }

        /// <summary>
        /// Report interval's Start time - used as a label
        /// </summary>
        [DataMember]
        public string ReportStartTimeLabel { get; set; }

        /// <summary>
        /// Report interval's End time - used as a label
        /// </summary>
        [DataMember]
        public string ReportEndTimeLabel { get; set; }

        /// <summary>
        /// Report Timezone - used as a label
        /// </summary>
        [DataMember]
        public string TimezoneLabel { get; set; }

        /// <summary>
        /// URL to endpoints report with handled start and end times
        /// </summary>
        [DataMember]
        public string DetailedReportLink { get; set; }

        /// <summary>
        /// User rows to be populated in the report
        /// </summary>
        [DataMember]
        public List<CustomerRow> CustomerRows { get; set; }
    }
}
