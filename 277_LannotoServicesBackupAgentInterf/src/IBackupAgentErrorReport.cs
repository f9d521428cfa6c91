/*
 * WCF contract for building an error report on the agent and pulling it back: generation starts
 * from ReportSettings, progress is read as ReportDetails, bytes return one SegmentTransport per
 * call, and the report can be aborted.
 */
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.Services;
using System.ServiceModel;

namespace Lannoto.Services.BackupAgent.Interface
{
    [ServiceContract]
    public interface IBackupAgentErrorReport
    {
        [OperationContract]
        ServiceReturn GenerateErrorReport(string sessionToken, ReportSettings reportSettings);

        [OperationContract]
        ServiceReturn GetErrorReportStatus(string sessionToken, out ReportDetails reportDetails);

        [OperationContract]
        ServiceReturn GetNextErrorReportBytes(string sessionToken, out SegmentTransport segmentTransport);

        [OperationContract]
        ServiceReturn AbortErrorReport(string sessionToken);

    }
}
