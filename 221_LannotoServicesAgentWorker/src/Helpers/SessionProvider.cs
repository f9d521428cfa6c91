/*
 * Keeps the agent worker's in-memory state: login sessions keyed by token string, plus many
 * settable properties that hold data for archive, restore, Exchange, licensing and error report
 * features. Sessions are checked by token and caller IP, and expire after one hour without contact
 * unless marked persistent. Adding a session removes any session with the same type and username,
 * purges expired ones, then allows only one session per session type. Upload events from the error
 * report provider write progress and outcome into the error report properties, where other code
 * can poll them.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.ProfileMigration;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Authentication;

namespace Lannoto.Services.Agent.Worker.Helpers
{
    public class SessionProvider : ISessionProvider
    {
        private readonly IErrorReportProvider errorReportProvider;      

        /// <summary>
        /// Subscribes the two upload handlers, so every progress and completion event the provider
        /// raises writes into this object's error report properties; nothing here unsubscribes
        /// them.
        /// </summary>
        public SessionProvider(IErrorReportProvider errorReportProvider)
        {
            errorReportProvider.UploadProgressHandler += ErrorReportUploadProgressE;
            errorReportProvider.UploadCompletedHandler += ErrorReportUploadCompleted;
        }

        /// <summary>
        /// Copies the outcome and path of a finished local report into the LocalErrorReport
        /// properties, with Ready set first, and traces any exception instead of passing it on.
        /// </summary>
        internal void ErrorReportTransferCompleted(object sender, TransferCompletedEventArgs e)
        {
            try
            {
                LocalErrorReportReady = true;
                LocalErrorReportResult = e.Outcome;
                LocalErrorReportPath = e.Path;
            }
            catch (Exception ex)
            {
                Tracer.Info("Failed to transfer error report.", ex, this, nameof(ErrorReportTransferCompleted));
            }
        }

        private void ErrorReportUploadProgressE(object sender, UploadProgressEventArgs e)
        {
            try
            {
                // Builds display text from the resource format, with both byte counts made
                // readable and the percentage last, e.g. 512 KB of 1 MB at 50 percent.
                var progress = string.Format(
                    UiStrings.str_Error_Report_Upload_In_Progress,
                    Utilities.FormatBytesReadable(e.BytesUploaded),
                    Utilities.FormatBytesReadable(e.TotalBytes),
                    e.ProgressPercentage);

                ErrorReportUploadInProgress = true;
                // Key is the raw percentage and value is the formatted text, so a reader gets both
                // from one property.
                ErrorReportUploadProgress = new KeyValuePair<int, string>(e.ProgressPercentage, progress);
            }
            catch (Exception ex)
            {
                Tracer.Info("Failed to upload error report.", ex, this, nameof(ErrorReportUploadProgressE));
            }
        }

        private void ErrorReportUploadCompleted(object sender, UploadCompletedEventArgs e)
        {
            try
            {
                // Clears the in-progress flag and marks the upload ready; success only mirrors the
                // event's Outcome.
                ErrorReportUploadInProgress = false;
                ErrorReportUploadReady = true;
                ErrorReportUploadSuccess = e.Outcome;
            }
            catch (Exception ex)
            {
                Tracer.Info("Failed to upload error report.", ex, nameof(ErrorReportUploadCompleted));
            }
        }

        #region V8 Dependencies

        public string ProductVersion
        {
            get
            {
                // Reads the file version of the running assembly's file again on every get;
                // nothing is cached.
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
        }

        public List<ConflictedVirtualMachine> V8ConfiguredVirtualMachines { get; set; }

        #endregion

        #region SessionTokenMethods

        /// <summary>
        /// Maps token string to session data; a public field, so code outside this class can also
        /// change it.
        /// </summary>
        public Dictionary<string, ServiceSessionData> sessions = new Dictionary<string, ServiceSessionData>();

        /// <summary>
        /// Returns false for an unknown token, for an IP that differs under ordinal comparison, or
        /// for a non-persistent session idle over an hour, which is also removed. Example: last
        /// contact 10:00, checked at 11:01, so it is removed and false is returned. Only when renew
        /// is true does a passing check move LastContactTime to now, so checks with renew false
        /// never extend a session.
        /// </summary>
        public bool VerifySessionToken(string jsonWebToken, string ip, bool renew)
        {
            //check if token exists
            if (!sessions.ContainsKey(jsonWebToken))
            {
                Tracer.Info("The JWT for IP " + ip + " wasn't found", this);
                return false;
            }

            //check if ip matches what was originally saved
            if (!string.Equals(sessions[jsonWebToken].IpAddress, ip))
            {
                Tracer.Info("Verifying JWT for IP " + ip + " didn't match saved ip " + sessions[jsonWebToken].IpAddress, sessions[jsonWebToken], this);
                return false;
            }

            //check if last contact wasn't more than 1 hour ago
            if (!sessions[jsonWebToken].PersistentConnection && sessions[jsonWebToken].LastContactTime < DateTime.Now.AddHours(-1))
            {
                Tracer.Info("Verifying JWT for IP " + ip + " has expired", this);
                sessions.Remove(jsonWebToken);
                return false;
            }

            //update last contact with current time, only if renew parameter is true
            if (renew)
            {
                sessions[jsonWebToken].LastContactTime = DateTime.Now;
            }

            return true;
        }

        /// <summary>
        /// Plain lookup with null for an unknown token; unlike VerifySessionToken it neither checks
        /// expiry nor removes anything.
        /// </summary>
        public ServiceSessionData GetSessionToken(string jsonWebToken)
        {
            //check if token exists
            if (!sessions.ContainsKey(jsonWebToken)) return null;

            return sessions[jsonWebToken];
        }

        /// <summary>
        /// Order matters: the same-type, same-username session (username compared ignoring case) is
        /// replaced first, expired sessions are purged next, and only then is any remaining session
        /// of that type refused. Example: "Admin" holds a type-X session and "admin" logs in with
        /// type X, so the old one is replaced; "bob" logging in with type X while it is active gets
        /// AuthenticationException. A duplicate token key makes Dictionary.Add throw.
        /// </summary>
        public void AddSessionToken(ServiceSessionData session)
        {
            // If there's an existing session of the same type and username remove it to allow new session with that combination
            var existingSession = sessions.Values.FirstOrDefault(f => f.SessionType == session.SessionType && f.Username.Equals(session.Username, StringComparison.OrdinalIgnoreCase));
            if (existingSession != null)
            {
                sessions.Remove(existingSession.SessionToken);
            }

            //logout all timed out sessions
            foreach (ServiceSessionData item in (from w in sessions.Values where !w.PersistentConnection && w.LastContactTime < DateTime.Now.AddHours(-1) select w).ToList())
            {
                sessions.Remove(item.SessionToken);
            }
            if ((from c in sessions.Values where c.SessionType == session.SessionType select c).Any())
            {
                throw new AuthenticationException();
            }

            //add new session
            sessions.Add(session.SessionToken, session);
        }

        public void RemoveSessionToken(string jsonWebToken)
        {
            // Removing an unknown token does nothing and does not throw.
            sessions.Remove(jsonWebToken);
        }

        /// <summary>
        /// Snapshots the keys before clearing, so the caller gets every token that was just
        /// dropped.
        /// </summary>
        public List<string> ClearSessions()
        {
            var lst = sessions.Keys.ToList();
            sessions.Clear();
            return lst;
        }

        #endregion

        #region ArchiveJobs

        public List<ArchivedJob> ArchiveList { get; set; } = new List<ArchivedJob>();

        #endregion

        #region RemoteMachines
        
        public Dictionary<string, bool> DiscoveryList { get; set; } = new Dictionary<string, bool>();

        #endregion

        #region ArchiveJobsFilter

        public string ArchivedJobsQueryToken { get; set; }

        #endregion

        #region TroubleshootFilter

        public string ErrorsQueryToken { get; set; }

        #endregion


        #region Troubleshoot

        public List<ErrorMessage> ErrorList { get; set; } = new List<ErrorMessage>();

        #endregion

       

        #region FreshInstall

        public LanguageBrief Language { get; set; }


        #endregion
        #region MachineInstallProgress

        public Dictionary<string, bool> InstallingList { get; set; } = new Dictionary<string, bool>();

        #endregion

        #region FileLevelRestore

        public string FlrConnectedToHostId { get; set; }
        public BackupLocation FlrBackupLocation { get; set; }
        public string LockedVirtualDiskId { get; set; }
        /// <summary>
        /// Set while a file-level extraction runs; the counts and ruleset below belong to that
        /// extraction.
        /// </summary>
        public bool FileLevelRestoreExtracting { get; set; } = false;
        public int FileLevelRestoreSuccessfulFiles { get; set; }
        public int FileLevelRestoreFailedFiles { get; set; }
        public ExtractRulesetBrief FileLevelRestoreExtractRulesetBrief { get; set; }
        public FileLevelRestorePager FileLevelRestorePager { get; set; }
        #endregion
        #region Exchange
        public bool ExchangeInitialized { get; set; }
        public bool ExchangeDisposing { get; set; }
        public bool ExchangeLevelRestoreExtracting { get; set; } = false;
        public Dictionary<string, ExchangeTreeNode> ExchangeSubNodes { get; set; } = new Dictionary<string, ExchangeTreeNode>();
        public Guid ExchangeSessionToken { get; set; }

        #endregion

        #region Auto-configure

        public bool UpdateNotificationSeen { get; set; } = false;
        public Dictionary<string, HostIssuePair> HostDiscrepancies { get; set; } = new Dictionary<string, HostIssuePair>();

        public HostBrief UnconfiguredHost { get; set; }
        #endregion

        #region CMC
        public LicenseOverviewBrief LicenseOverview { get; set; }
        public List<CmcInstanceBrief> CmcInstances { get; set; }
        public List<ICmcInstance> PolledCmcInstances { get; set; }
        #endregion
        #region LocalErrorReport
        /// <summary>
        /// Local report state written by ErrorReportTransferCompleted; Ready tells whether Result
        /// and Path have been filled.
        /// </summary>
        public bool LocalErrorReportReady { get; set; } = false;
        public bool LocalErrorReportResult { get; set; } = false;
        public string LocalErrorReportPath { get; set; }
        public bool AutomaticallySubmitErrorReport { get; set; } = false;
        public ReportDetails AgentErrorReportDetails { get; set; }
        public ReportUserDetails ErrorReportUserDetails { get; set; }
        public bool ErrorReportGenerationInProgress { get; set; } = false;

        /// <summary>
        /// Upload state written by the provider event handlers above; ErrorReportUploadProgress
        /// holds the last percentage and text.
        /// </summary>
        public bool ErrorReportUploadInProgress { get; set; } = false;
        public KeyValuePair<int, string> ErrorReportUploadProgress { get; set; }
        public bool ErrorReportUploadReady { get; set; } = false;
        public bool ErrorReportUploadSuccess { get; set; } = false;

        #endregion

        #region DataIntegrityIssues

        public bool DataCorruptionDetected { get; set; }

        #endregion

        public Dictionary<string, CallbackArgument> InstantBootReadyCallbacks { get; set; } = new Dictionary<string, CallbackArgument>();

        public bool ExchangeNotifyRefsFileSystem { get; set; } = false;

    }
}
