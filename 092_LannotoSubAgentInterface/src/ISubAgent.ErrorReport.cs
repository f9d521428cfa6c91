/*
 * Defines WCF calls to start an error report from ReportSettings, poll its ReportDetails, fetch it
 * as SegmentTransport pieces, or abort it. No call takes a report id, so the session token alone
 * selects the report.
 */
using System.ServiceModel;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.SubAgent.Interface.Data;

namespace Lannoto.SubAgent.Interface {
    [ServiceContract]
    public interface ISubAgentErrorReport {
        [OperationContract]
        SubAgentServiceReturn GenerateErrorReport(string sessionToken, ReportSettings reportSettings);
        
        [OperationContract]
        SubAgentServiceReturn GetErrorReportStatus(string sessionToken, out ReportDetails reportDetails);
      
        [OperationContract]
        SubAgentServiceReturn GetNextErrorReportBytes(string sessionToken, out SegmentTransport bytes);
       
        [OperationContract]
        SubAgentServiceReturn AbortErrorReport(string sessionToken);
    }
}
