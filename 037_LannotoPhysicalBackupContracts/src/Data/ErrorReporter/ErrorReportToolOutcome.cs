/*
 * Outcomes of the error report tool, implicitly numbered; Unknown is zero and FailedToRun is six.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.ErrorReporter
{
    public enum ErrorReportToolOutcome
    {
        Unknown = 0,
        FailedToCreateReporterFolders,
        Successful,
        Incomplete,
        Failed,
        Aborted,
        FailedToRun
    }
}
