/*
 * Data contract for a stored report: its identifier, which report it is, its settings string, an
 * IP address whitelist, its creation time and its CSV report type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Reports
{
    [DataContract]
    public class SavedReportBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string ReportIdentifier { get; set; }

        [DataMember]
        public string Settings { get; set; }

        [DataMember]
        public List<string> WhiteListedIpAddresses { get; set; }

        [DataMember]
        public DateTime CreateTimestamp { get; set; }

        [DataMember]
        public CsvReportType ReportType { get; set; }
    }
}
