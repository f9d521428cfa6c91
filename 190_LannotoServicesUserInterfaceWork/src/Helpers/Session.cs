using System.Collections.Generic;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Interface.Dto;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;

namespace Lannoto.Services.UserInterface.Worker.Helpers
{
    /// <summary>
    /// The controller's one session: the console's connection to the engine (its details and
    /// session token), the settings 154 loads at start, and the state that the service's calls
    /// keep between one request and the next (queries, error reports, file- and item-level
    /// restores, central monitoring consoles). The service serves every console from one
    /// instance, so there is one session.
    /// </summary>
    public sealed class Session
    {
        private static Session instance = new Session();

        public static Session Instance => instance;

        // The console's connection settings and language, loaded by 154's InitSession.
        public ConnectionBrief Connection { get; set; }
        public LanguageBrief Language { get; set; }
        public string BrowserCulture { get; set; }

        // The engine connection (set by AttemptConnect) and the token of its session.
        public AgentConnectionDetails AgentServiceConnectionDetails { get; set; }
        public string SessionToken { get; set; }
        public string ProductVersion { get; set; }
        public bool IsRuntimeForFree { get; set; }
        public bool UpdateNotificationSeen { get; set; }
        public LicenseOverviewBrief LicenseOverview { get; set; }

        // Query tokens of the engine's paged queries.
        public string ErrorsQueryToken { get; set; }
        public string ArchivedJobsQueryToken { get; set; }
        public List<ArchivedJob> ArchiveList { get; set; } = new List<ArchivedJob>();
        public List<ErrorMessage> ErrorList { get; set; } = new List<ErrorMessage>();

        // Hosts: discoveries and installs in progress, and hosts whose details differ.
        public List<KeyValuePair<string, bool>> DiscoveryList { get; set; } = new List<KeyValuePair<string, bool>>();
        public Dictionary<string, bool> InstallingList { get; set; } = new Dictionary<string, bool>();
        public Dictionary<string, string> HostDiscrepancies { get; set; } = new Dictionary<string, string>();
        public HostBrief UnconfiguredHost { get; set; }

        // Jobs held back until the user answers their reset parameters.
        public Dictionary<string, Job> ResetParameterJobs { get; set; } = new Dictionary<string, Job>();
        public Dictionary<string, Job> ResetParameterRetryJobs { get; set; } = new Dictionary<string, Job>();
        public Dictionary<string, CallbackArgument> InstantBootReadyCallbacks { get; set; } = new Dictionary<string, CallbackArgument>();
        public bool DataCorruptionDetected { get; set; }

        // Central monitoring consoles.
        public List<CmcInstanceBrief> CmcInstances { get; set; } = new List<CmcInstanceBrief>();
        public List<ICmcInstance> PolledCmcInstances { get; set; } = new List<ICmcInstance>();

        // Error reports.
        public ReportDetails AgentErrorReportDetails { get; set; }
        public ReportUserDetails ErrorReportUserDetails { get; set; }
        public bool AutomaticallySubmitErrorReport { get; set; }
        public bool ErrorReportGenerationInProgress { get; set; }
        public bool LocalErrorReportReady { get; set; }
        public bool LocalErrorReportResult { get; set; }
        public string LocalErrorReportPath { get; set; }
        public bool ErrorReportUploadReady { get; set; }
        public bool ErrorReportUploadInProgress { get; set; }
        public bool ErrorReportUploadSuccess { get; set; }
        public KeyValuePair<int, string> ErrorReportUploadProgress { get; set; }

        // File-level restore.
        public Host FlrConnectedToHost { get; set; }
        public BackupLocation FlrBackupLocation { get; set; }
        public string OpenVirtualDisk { get; set; }
        public string LockedVirtualDiskId { get; set; }
        public FileLevelRestorePager FileLevelRestorePager { get; set; }
        public ExtractRulesetBrief FileLevelRestoreExtractRulesetBrief { get; set; }
        public bool FileLevelRestoreExtracting { get; set; }
        public int FileLevelRestoreSuccessfulFiles { get; set; }
        public int FileLevelRestoreFailedFiles { get; set; }

        // Exchange item-level restore.
        public string ExchangeSessionToken { get; set; }
        public bool ExchangeInitialized { get; set; }
        public bool ExchangeDisposing { get; set; }
        public bool ExchangeLevelRestoreExtracting { get; set; }
        public bool ExchangeNotifyRefsFileSystem { get; set; }
        public Dictionary<string, ExchangeTreeNode> ExchangeSubNodes { get; set; } = new Dictionary<string, ExchangeTreeNode>();

        /// <summary>
        /// Ends the session (log-out): the next call starts from a new, empty one that keeps only
        /// the console's language; the caller refills the connection from the stored settings.
        /// </summary>
        public void Destroy()
        {
            instance = new Session { Language = Language };
        }
    }
}
