/*
 * Declares the WCF contract for building an error report for a set of hosts and pulling it in
 * segments. GenerateErrorReport starts it, GetNextErrorReportBytes fetches a segment, and
 * AbortErrorReport cancels it. The later calls carry only the session token, so that token alone
 * ties them together.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.Interface
{
    [ServiceContract]
    public interface IAgentErrorReport
    {
        [OperationContract]
        AgentServiceReturn GenerateErrorReport(string sessionToken, List<string> hostIds, ReportSettings reportSettings, ReportUserDetails reportUserDetails);

        [OperationContract]
        AgentServiceReturn GetNextErrorReportBytes(string sessionToken, out SegmentTransport bytes);

        [OperationContract]
        AgentServiceReturn AbortErrorReport(string sessionToken);
    }
}
