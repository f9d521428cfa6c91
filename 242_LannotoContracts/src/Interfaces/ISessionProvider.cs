/*
 * Declares session token handling together with many read-write state properties. Tokens go in as
 * ServiceSessionData and are verified, fetched or removed by their JSON web token string, and
 * ClearSessions drops them all. The properties hold several groups of state: archived jobs and
 * errors with their query tokens, discovery and install flags keyed by string, file-level and
 * Exchange restore progress, license and host data, and error report progress.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.ProfileMigration;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Interfaces
{
    /// <summary>
    /// ManagementConsole is the first member, so it has the value 0 and is the default of an
    /// uninitialized ServiceSessionType.
    /// </summary>
    public enum ServiceSessionType { ManagementConsole, ErrorReporter, RestService }

    // ReSharper disable once InconsistentNaming
    public interface ISessionProvider
    {
        List<ConflictedVirtualMachine> V8ConfiguredVirtualMachines { get; set; }
        void AddSessionToken(ServiceSessionData session);
        /// <summary>
        /// Checks a token together with the caller's IP and a renew flag, returning a bool; tokens
        /// enter through AddSessionToken as ServiceSessionData.
        /// </summary>
        bool VerifySessionToken(string jsonWebToken, string ip, bool renew);
        ServiceSessionData GetSessionToken(string jsonWebToken);
        void RemoveSessionToken(string jsonWebToken);
        List<string> ClearSessions();

        List<ArchivedJob> ArchiveList { get; set; }
        Dictionary<string, bool> DiscoveryList { get; set; }
        string ArchivedJobsQueryToken { get; set; }
        string ErrorsQueryToken { get; set; }
        List<ErrorMessage> ErrorList { get; set; }
        LanguageBrief Language { get; set; }
        Dictionary<string, bool> InstallingList { get; set; }
        string FlrConnectedToHostId { get; set; }
        BackupLocation FlrBackupLocation { get; set; }
        string LockedVirtualDiskId { get; set; }
        /// <summary>
        /// The extraction flag and the success and failure counters for file-level restore are
        /// separate properties, so each is set on its own.
        /// </summary>
        bool FileLevelRestoreExtracting { get; set; }
        int FileLevelRestoreSuccessfulFiles { get; set; }
        int FileLevelRestoreFailedFiles { get; set; }
        ExtractRulesetBrief FileLevelRestoreExtractRulesetBrief { get; set; }
        FileLevelRestorePager FileLevelRestorePager { get; set; }
        bool ExchangeInitialized { get; set; }
        bool ExchangeDisposing { get; set; }
        bool ExchangeLevelRestoreExtracting { get; set; }
        Dictionary<string, ExchangeTreeNode> ExchangeSubNodes { get; set; }
        System.Guid ExchangeSessionToken { get; set; }
        string ProductVersion { get; }
        bool UpdateNotificationSeen { get; set; }
        Dictionary<string, HostIssuePair> HostDiscrepancies { get; set; }

        HostBrief UnconfiguredHost { get; set; }

        LicenseOverviewBrief LicenseOverview { get; set; }

        #region ErrorReportDisplay state

        bool LocalErrorReportReady { get; set; }

        bool LocalErrorReportResult { get; set; }

        string LocalErrorReportPath { get; set; }

        bool AutomaticallySubmitErrorReport { get; set; }
        ReportDetails AgentErrorReportDetails { get; set; }
        ReportUserDetails ErrorReportUserDetails { get; set; }

        bool ErrorReportGenerationInProgress { get; set; }

        bool ErrorReportUploadInProgress { get; set; }

        /// <summary>
        /// The progress pairs an int with a string in one KeyValuePair, so assigning it replaces
        /// both parts together.
        /// </summary>
        KeyValuePair<int, string> ErrorReportUploadProgress { get; set; }

        bool ErrorReportUploadReady { get; set; }

        bool ErrorReportUploadSuccess { get; set; }
        #endregion

        bool DataCorruptionDetected { get; set; }

        /// <summary>
        /// Callback arguments for instant boot readiness, keyed by string.
        /// </summary>
        Dictionary<string, CallbackArgument> InstantBootReadyCallbacks { get; set; }

        bool ExchangeNotifyRefsFileSystem { get; set; }
    }
}
