/*
 * Data contract implementing IReportDetails that holds a report's status, a checksum string and a
 * directory path, all serialized.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Interfaces.ErrorReport;

namespace Lannoto.Contracts.Data.ErrorReport
{
    [DataContract]
    public class ReportDetails : IReportDetails
    {
        [DataMember]
        public ReportStatus Status { get; set; }

        [DataMember]
        public string Checksum { get; set; }

        [DataMember]
        public string Directory { get; set; }
    }
}
