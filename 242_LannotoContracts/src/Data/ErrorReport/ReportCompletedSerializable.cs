/*
 * Carries the same ReportDetails payload as ReportCompletedEventArgs in a plain data contract that
 * does not derive from EventArgs.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ErrorReport
{
    [DataContract]
    public class ReportCompletedSerializable
    {
        [DataMember]
        public ReportDetails ReportDetails { get; set; }

        public ReportCompletedSerializable(ReportDetails reportDetails)
        {
            ReportDetails = reportDetails;
        }
    }
}
