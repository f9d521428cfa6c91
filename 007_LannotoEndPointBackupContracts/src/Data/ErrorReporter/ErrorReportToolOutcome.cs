/*
 * Error report tool outcomes; ten distinct values from Unknown at zero to AnotherInstanceRunning
 * at nine, and every later name is an alias.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.ErrorReporter
{
    public enum ErrorReportToolOutcome
    {
        Unknown = 0,
        FailedToCreateReporterFolders,
        Successful,
        Incomplete,
        Failed,
        Aborted,
        ZippingFailed,
        CouldNotGatherInformation,
        CouldNotUploadReport,
        AnotherInstanceRunning,
        /// <summary>
        /// Success and GeneratedSuccessfully both equal Successful, value two, so a comparison
        /// against any of the three names matches.
        /// </summary>
        Success = Successful,
        GeneratedSuccessfully = Successful,
        FailedToCreateFolders = FailedToCreateReporterFolders,
        DirectoryCreationFailed = FailedToCreateReporterFolders,
        Failure = Failed,
        Faulted = Failed,
        GeneralError = Failed,
        ReportGenerationAlreadyInProgress = AnotherInstanceRunning
    }
}
