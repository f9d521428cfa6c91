/*
 * Builds an error report for a list of hosts and hands it back in segments. GenerateErrorReport
 * starts it, each GetNextErrorReportBytes call returns one SegmentTransport, and AbortErrorReport
 * stops it, all keyed by session token.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.Interface
{
    [ServiceContract]
    public interface IAgentErrorReport
    {
        [OperationContract]
        ServiceReturn GenerateErrorReport(string sessionToken, List<string> hostIds, ReportSettings reportSettings, ReportUserDetails reportUserDetails);

        [OperationContract]
        ServiceReturn GetNextErrorReportBytes(string sessionToken, out SegmentTransport bytes);

        [OperationContract]
        ServiceReturn AbortErrorReport(string sessionToken);
    }
}
