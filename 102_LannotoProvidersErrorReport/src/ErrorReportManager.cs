/*
 * Builds one combined error report from the local agent and from remote hosts, then serves the
 * merged package in chunks. GenerateErrorReport starts GenerateErrorReportAsync on a thread-pool
 * thread. That method asks each remote host, or a registered interceptor, for a segment, builds
 * the local segment, polls every 15 seconds until none is in progress, downloads and checksums
 * each remote segment, and merges them all. GenerateReportCallback then raises
 * ReportCompletedHandler with the stored details. GetNextErrorReportBytes streams the merged
 * package afterwards, and AbortErrorReport sets a shared flag that the background work checks
 * between stages. The host list, completed details, chunk transfer and abort flag are static, so
 * every instance works on one shared job.
 */
#region using

using Lannoto.Base.IO;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.ErrorReport.FileTransfer;
using Lannoto.Providers.ErrorReport.Helpers;
using Lannoto.Providers.ErrorReport.HostHandling;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using HostBase = Lannoto.Vmb.SharedContracts.Data.Config.HostBase;
using System.Reflection;

#endregion using

namespace Lannoto.Providers.ErrorReport
{
    public class ErrorReportManager : IErrorReportManager
    {

        #region fields

        /// <summary>
        /// Only the proxy helper and connection manager are null-checked in the constructor, but
        /// the methods dereference this and the next two providers directly, so callers must supply
        /// all three as well.
        /// </summary>
        private readonly ILogProvider logProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IErrorReportProvider errorReportProvider;
        private readonly IConnectionManager connectionManager;

        /// <summary>
        /// Consulted first for every remote host; a host it claims is never asked to build a
        /// segment and is dropped from polling and download.
        /// </summary>
        private IHostErrorReportInterceptorManager hostInterceptorManager;

        /// <summary>
        /// These fields are static, so every instance shares one job state; the abort flag and the
        /// completed details are cleared when a report starts.
        /// </summary>
        private static volatile List<HostBase> _hosts;
        /// <summary>
        /// Holds the outcome of the last job. It is set by a successful merge, by the failure path,
        /// or by AbortErrorReport. The completion callback reads it, and its Directory is the file
        /// GetNextErrorReportBytes streams.
        /// </summary>
        private static volatile IReportDetails reportCompletedDetails;
        /// <summary>
        /// Created lazily by the first GetNextErrorReportBytes call, then disposed and set to null
        /// when the bytes run out or on abort, so the next transfer starts from a fresh reader.
        /// </summary>
        private static volatile IChunkTransfer chunkTransfer;
        /// <summary>
        /// Written by AbortErrorReport on the caller's thread and read by the background thread
        /// between stages; volatile makes that write visible without a lock.
        /// </summary>
        private static volatile bool aborted;

        #endregion fields

        #region properties

        /// <summary>
        /// Each use opens a connection from the given details and runs the lambda against the
        /// service proxy; the lambda's results are captured in locals of the calling method.
        /// </summary>
        public IProxyHelper<IBackupAgentService> BackupAgentProxyHelper { get; set; }

        #endregion properties

        #region events

        /// <summary>
        /// Raised from GenerateReportCallback, which runs on the thread that finished the
        /// background work, not on the thread that called GenerateErrorReport.
        /// </summary>
        public event EventHandler<ReportCompletedEventArgs> ReportCompletedHandler;

        #endregion events

        #region Constructor

        /// <summary>
        /// The other three dependencies are not checked here; see the note on the fields.
        /// </summary>
        public ErrorReportManager(
            ILogProvider logProvider,
            IProfileFolderProvider profileFolderProvider,
            IErrorReportProvider errorReportProvider,
            IProxyHelper<IBackupAgentService> backupAgentProxyHelper,
            IConnectionManager connectionManager)
        {
            if (backupAgentProxyHelper == null)
            {
                throw new ArgumentNullException("backupAgentProxyHelper");
            }

            if (connectionManager == null)
            {
                throw new ArgumentNullException("connectionManager");
            }

            this.BackupAgentProxyHelper = backupAgentProxyHelper;
            this.logProvider = logProvider;
            this.profileFolderProvider = profileFolderProvider;
            this.errorReportProvider = errorReportProvider;
            this.connectionManager = connectionManager;

            // Constructing a manager keeps the shared job state; a previous abort is cleared when
            // the next report starts.
            _hosts = _hosts ?? new List<HostBase>();

            // Each instance gets its own interceptor manager, although the job state it works on
            // is static.
            InitialiseInterceptorManager();
        }

        #endregion Constructor

        #region private methods

        private void InitialiseInterceptorManager()
        {
            // One interceptor is registered; TryHandleHost offers each remote host to it before
            // any sub-agent call is made.
            this.hostInterceptorManager = new HostErrorReportInterceptorManager();
            this.hostInterceptorManager.Register(new ProxmoxErrorReportInterceptor(this.profileFolderProvider, CancellationToken.None, null));
        }


        #region IErrorReportManager Members

        #region GenerateErrorReport

        /// <summary>
        /// Generates an error report.
        /// </summary>
        public void GenerateErrorReport(
            string sessionToken,
            List<HostBase> hosts,
            IReportSettings reportSettings,
            IReportUserDetails reportUserDetails)
        {
            try
            {
                // Both are reset before the work starts, so a previous abort does not stop this
                // run and the callback cannot report the previous run's details.
                aborted = false;
                reportCompletedDetails = null;
                // Created on the caller's thread and handed to the background method along with
                // the other arguments.
                AsyncOperation async = AsyncOperationManager.CreateOperation(null);
                GenerateReportDelegate del = GenerateErrorReportAsync;
                // BeginInvoke returns at once. The delegate itself is the async state, so
                // GenerateReportCallback can call EndInvoke on it. Later failures are caught
                // inside GenerateErrorReportAsync and never reach this catch.
                del.BeginInvoke(sessionToken, hosts, reportSettings, reportUserDetails, async, GenerateReportCallback, del);
            }
            catch (Exception throwEx)
            {
                // Only failures while starting the background call land here; they are logged and
                // rethrown to the caller.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, throwEx);
                throw;
            }
        }



        /// <summary>
        /// Generates an error report.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="hosts"></param>
        /// <param name="reportSettings"></param>
        /// <param name="reportUserDetails"></param>
        /// <param name="asyncOperation"></param>
        internal void GenerateErrorReportAsync(
            string sessionToken,
            List<HostBase> hosts,
            IReportSettings reportSettings,
            IReportUserDetails reportUserDetails,
            AsyncOperation asyncOperation)
        {
            try
            {
                // From here the caller's list becomes the shared _hosts, so the Remove calls below
                // and in AllReportsCompleted change that same list object.
                lock (_hosts)
                {
                    _hosts = hosts;
                }

                // Collects hosts that were handled by the interceptor or whose request failed.
                // They are removed from _hosts only after the local segment is started, so polling
                // and download skip them.
                List<HostBase> hostsToExclude = new List<HostBase>();
                List<string> hostSupportFilesPath = new List<string>();

                // The merged package is later named from PackageFileName, so when it is not set it
                // falls back to the user's email.
                if (String.IsNullOrEmpty(reportSettings.PackageFileName))
                {
                    reportSettings.PackageFileName = String.IsNullOrEmpty(reportUserDetails.Email)? "" : reportUserDetails.Email;
                }

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Initiating Sequential Async Report Segment Generation.");

                // Remote hosts are asked one at a time, and the abort flag is checked before each
                // request.
                foreach (HostBase host in _hosts)
                {
                    if (aborted)
                    {
                        break;
                    }

                    // Local-address hosts are skipped in this loop because the local segment is
                    // built once, after the loop.
                    if (!NetworkingUtilities.IsLocalIpAddress(host.HostAddress))
                    {
                        string[] configfiles;
                        // If the interceptor handles the host, any files it returns go straight
                        // into the merge list, and the host is excluded so it is never polled or
                        // downloaded.
                        if (this.hostInterceptorManager.TryHandleHost(host,
                                                                        reportSettings,
                                                                        this.profileFolderProvider,
                                                                        this.logProvider,
                                                                        CancellationToken.None,
                                                                        out configfiles))
                        {
                            if (configfiles != null && configfiles.Any())
                            {
                                hostSupportFilesPath.AddRange(configfiles);
                            }

                            hostsToExclude.Add(host);
                        }
                        else
                        {
                            // Copies the caller's include flags but names the package after the
                            // host, so each remote segment gets its own name.
                            ReportSettings targetSubAgentReportSettings =
                                  new ReportSettings
                                  {
                                      Excludes = reportSettings.Excludes,
                                      IncludeSystemInfo = reportSettings.IncludeSystemInfo,
                                      IncludeTempAbs = reportSettings.IncludeTempAbs,
                                      IncludeTempFlr = reportSettings.IncludeTempFlr,
                                      IncludeTransferTemp = reportSettings.IncludeTransferTemp,
                                      IncludeTroubleshooterScripts = reportSettings.IncludeTroubleshooterScripts,
                                      IncludeTemp = reportSettings.IncludeTemp,
                                      PackageFileName = host.HostName
                                  };

                            try
                            {
                                // The connection is looked up by the host's
                                // ManagedByBackupAgentId, not by its address.
                                IServiceConnectionDetails connection =
                                    this.connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
                                Contracts.Data.Services.ServiceReturn subAgentServiceReturn = null;
                                this.BackupAgentProxyHelper.OpenConnection(connection,
                                    (serviceProxy) =>
                                    {

                                        subAgentServiceReturn = serviceProxy.GenerateErrorReport(sessionToken, targetSubAgentReportSettings);
                                    });
                                // If the proxy lambda never ran, subAgentServiceReturn is still
                                // null here; the resulting exception is caught below and the host
                                // is excluded, the same as an unsuccessful return.
                                if (subAgentServiceReturn.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success)
                                {
                                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "The SubAgent GenerateErrorReport call failed for Host: " + host.HostName + " (" + host.HostAddress + ") - Excluding");
                                    hostsToExclude.Add(host);
                                }
                            }
                            catch (Exception e)
                            {
                                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                                hostsToExclude.Add(host);
                            }
                        }
                    }
                }

                // Returning here skips the local segment and the merge. The callback still fires
                // and reports Aborted details.
                if (aborted)
                {
                    return;
                }

                // The local segment is named "AGENT"; AllReportsCompleted uses the same word as
                // its dictionary key for the local report when no listed host is local.
                ReportSettings localSettings =
                    new ReportSettings
                    {
                        Excludes = reportSettings.Excludes,
                        IncludeSystemInfo = reportSettings.IncludeSystemInfo,
                        IncludeTempAbs = reportSettings.IncludeTempAbs,
                        IncludeTempFlr = reportSettings.IncludeTempFlr,
                        IncludeTransferTemp = reportSettings.IncludeTransferTemp,
                        IncludeTroubleshooterScripts = reportSettings.IncludeTroubleshooterScripts,
                        IncludeTemp = reportSettings.IncludeTemp,
                        PackageFileName = "AGENT"
                    };

                // Started only after every remote request has been sent; its progress is then read
                // through errorReportProvider.ReportDetails.
                errorReportProvider.BuildReportSegment(localSettings, false);

                if (hostsToExclude.Count > 0)
                {
                    this.logProvider.Trace(
                        MethodBase.GetCurrentMethod().Name,
                            "One or more Host Report Segments have been Excluded.");
                }

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Sequential Async Report Segment Generation Complete.");

                // Pruning is done under the list's lock, after the loop, so the foreach above is
                // never invalidated.
                lock (_hosts)
                {
                    foreach (HostBase hostToExclude in hostsToExclude)
                    {
                        _hosts.Remove(hostToExclude);
                    }
                }

                if (aborted)
                {
                    return;
                }

                // Waits 15 seconds before the first poll and another 15 after each unfinished
                // poll. Example: three unfinished polls followed by a finished one add up to 60
                // seconds of sleep. An abort is noticed only after the current sleep ends.
                Thread.Sleep(15000);
                Dictionary<string, IReportDetails> reportDetails;
                // Each poll can also remove hosts from _hosts. reportDetails keeps the result of
                // the last poll, and the download loop below uses it.
                while (!this.AllReportsCompleted(sessionToken, out reportDetails))
                {
                    this.logProvider.Trace(
                        MethodBase.GetCurrentMethod().Name,
                            "One or more Report Segments are Unfinished - Waiting 15 Seconds.");
                    if (!aborted)
                    {
                        Thread.Sleep(15000);
                    }
                    else
                    {
                        return;
                    }
                }

                if (aborted)
                {
                    return;
                }

                // Merge order is interceptor files first, then the user details, then each
                // verified remote zip, then the local segment directory.
                List<string> segmentsForMerging = new List<string>();
                if (hostSupportFilesPath.Count > 0)
                {
                    segmentsForMerging.AddRange(hostSupportFilesPath);
                }


                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Saving User Details to Disk.");
                // Writes UserDetails.json into the segment folder; a null result means it failed,
                // and the merge simply goes ahead without it.
                string pathToReportUserDetails =
                    SerializeUserDetails(reportUserDetails, this.profileFolderProvider.ErrorReportFolderSegment);
                if (!string.IsNullOrEmpty(pathToReportUserDetails))
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Saved User Details Successfully.");
                    segmentsForMerging.Add(pathToReportUserDetails);
                }
                else
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Could not Save User Details.");
                }


                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Initiating Sequential Report Segment File Transfer.");

                // Walks the host list after both pruning passes, so only hosts whose status call
                // succeeded in the last poll remain.
                foreach (HostBase host in _hosts)
                {
                    if (aborted)
                    {
                        break;
                    }

                    if (!NetworkingUtilities.IsLocalIpAddress(host.HostAddress))
                    {
                        // Each host still in _hosts was added to the dictionary by the final poll
                        // under its address, so a match is expected. Duplicate addresses would
                        // already have failed on Dictionary.Add.
                        KeyValuePair<string, IReportDetails> reportDetail =
                            reportDetails.SingleOrDefault(x => x.Key.Equals(host.HostAddress));

                        // The segment folder is created before the first partial file is opened in
                        // it.
                        if (!FolderOp.Exists(this.profileFolderProvider.ErrorReportFolderSegment))
                        {
                            FolderOp.Create(this.profileFolderProvider.ErrorReportFolderSegment);
                        }

                        // Failed and aborted remote segments are skipped without opening a
                        // connection for them.
                        if (reportDetail.Value.Status == ReportStatus.Failed)
                        {
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                "SubAgent Error Report Failed to Generate - Host:" + host.HostName + " (" +
                                host.HostAddress + ") - Skipping File Transfer.");
                            continue;
                        }

                        if (reportDetail.Value.Status == ReportStatus.Aborted)
                        {
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                "SubAgent Error Report Aborted - Host:" + host.HostName + " (" + host.HostAddress +
                                ") - Skipping File Transfer.");
                            continue;
                        }

                        // Both names come from the base name of the remote Directory; for example,
                        // ".../host1.zip" gives host1.partial and host1.zip. Bytes go to the
                        // .partial file, which is renamed only after the transfer finishes.
                        string pathToTransient = Paths.Combine(this.profileFolderProvider.ErrorReportFolderSegment, Path.GetFileNameWithoutExtension(reportDetail.Value.Directory) + ".partial");
                        string pathToPersistent = Paths.Combine(this.profileFolderProvider.ErrorReportFolderSegment, Path.GetFileNameWithoutExtension(reportDetail.Value.Directory) + ".zip");
                        SegmentTransport segmentTransport = null;
                        bool errorOccured = false;
                        try
                        {
                            // FileMode.Append creates the file, or appends to an existing one of
                            // the same name.
                            using (
                                FileStream fs = new FileStream(
                                    pathToTransient,
                                    FileMode.Append))
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Downloading Report Segment for Host: " + host.HostName + " (" + host.HostAddress + ")");
                                Contracts.Data.Services.ServiceReturn backAgentServiceReturn = null;
                                IServiceConnectionDetails connection = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
                                // The first chunk is fetched before the loop; each later call
                                // returns the following chunk.
                                BackupAgentProxyHelper.OpenConnection(connection,
                                    (serviceProxy) =>
                                    {
                                        // Each call hands back the agent's next chunk; the agent
                                        // keeps its own read position between calls.
                                        backAgentServiceReturn =
                                        serviceProxy.GetNextErrorReportBytes(
                                            sessionToken,
                                            out segmentTransport);
                                    });

                                // Keeps writing while the call succeeds and the status is
                                // InProgress. Any other status, an unsuccessful return, or a null
                                // transport ends the loop.
                                while (segmentTransport != null && backAgentServiceReturn.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success && segmentTransport.Status == ReportStatus.InProgress)
                                {
                                    fs.Write(
                                            segmentTransport.Bytes,
                                                0,
                                                    segmentTransport.Bytes.Length);

                                    BackupAgentProxyHelper.OpenConnection(connection,
                                    (serviceProxy) =>
                                    {
                                        backAgentServiceReturn = serviceProxy.GetNextErrorReportBytes(
                                            sessionToken,
                                            out segmentTransport);
                                    });
                                }
                            }
                        }
                        catch (Exception)
                        {
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Download Error.");
                            errorOccured = true;
                        }

                        // A null transport, an exception or a final status other than Succeeded
                        // means the data is incomplete, so the partial file is deleted and this
                        // host is skipped.
                        if (segmentTransport == null || errorOccured || (segmentTransport != null && segmentTransport.Status != ReportStatus.Succeeded))
                        {
                            if (FileOp.Exists(pathToTransient))
                            {
                                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleting Partial Report.");
                                FileOp.SafeDelete(pathToTransient);
                                continue;
                            }
                        }

                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Download Complete.");

                        // The file is renamed first and then checksummed. A mismatch leaves the
                        // .zip out of the merge list, and the folder is removed later by
                        // DeleteAgentSegmentFolder.
                        if (segmentTransport != null)
                        {
                            FileOp.SafeMove(pathToTransient, pathToPersistent, false);
                            if (FileHelper.GenerateChecksum(pathToPersistent) == reportDetail.Value.Checksum)
                            {
                                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Report Segment Checksum Verification Successful.");
                                segmentsForMerging.Add(pathToPersistent);
                            }
                            else
                            {
                                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Report Segment Checksum Verification Failed.");
                            }
                        }
                    }
                }

                // The local segment is merged only if it succeeded; its Directory is the path
                // passed to the merge.
                if (errorReportProvider.ReportDetails.Status == ReportStatus.Succeeded) // i.e. segment generation succeeded
                {
                    segmentsForMerging.Add(errorReportProvider.ReportDetails.Directory);
                }

                if (!aborted)
                {
                    // The merged package is named from PackageFileName, and its details become
                    // what the callback reports and what GetNextErrorReportBytes streams.
                    reportCompletedDetails = errorReportProvider.MergeReportSegments(reportSettings.PackageFileName, segmentsForMerging);
                    FileHelper.GrantFullControl(reportCompletedDetails.Directory, this.logProvider);
                }

                // mergeComplete is true, so the segment folder, with its downloads and user
                // details, is deleted whether or not the merge ran.
                DeleteAgentSegmentFolder(true, false);
            }
            catch (Exception throwEx)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, throwEx);
                // Any unhandled failure is reported as Failed through the callback, and the error
                // flag forces the segment folder to be deleted.
                ReportDetails reportDetails = new ReportDetails();
                reportDetails.Status = ReportStatus.Failed;
                reportCompletedDetails = reportDetails;

                DeleteAgentSegmentFolder(false, true);
            }
        }

        #endregion GenerateErrorReport

        /// <summary>
        /// The cast requires the concrete ReportUserDetails type. Any other implementation throws,
        /// which is logged, and null is returned.
        /// </summary>
        private string SerializeUserDetails(IReportUserDetails reportUserDetails, string directory)
        {
            try
            {
                ReportUserDetails userDetails = (ReportUserDetails) reportUserDetails;
                string pathToSave = Paths.Combine(directory, "UserDetails.json");

                var serializer = new JsonSerializer();
                serializer.SerializeToDisk(userDetails, pathToSave);

                return pathToSave;
            }
            catch (Exception throwEx)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, throwEx);
                return null;
            }
        }


        /// <summary>
        /// Checks the status of all reports.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="reportDetails"></param>
        /// <returns></returns>
        private bool AllReportsCompleted(string sessionToken, out Dictionary<string, IReportDetails> reportDetails)
        {
            // Builds an address-to-details map for every host and returns true only when none is
            // InProgress. Hosts whose status call fails are removed from _hosts after the loop. An
            // unsuccessful return still records the details it got; if those are null, reading
            // Status throws and the catch excludes the host.
            try
            {
                reportDetails = new Dictionary<string, IReportDetails>();
                bool allReportsComplete = true;
                bool localAgentIncluded = false;
                List<HostBase> hostsToExclude = new List<HostBase>();
                // Removal is deferred until after this loop so the enumeration of _hosts stays
                // valid.
                foreach (HostBase host in _hosts)
                {
                    if (NetworkingUtilities.IsLocalIpAddress(host.HostAddress))
                    {
                        // A listed local host uses the local provider's details under its own
                        // address, so the "AGENT" entry below is skipped.
                        localAgentIncluded = true;
                        IReportDetails reportDetail = errorReportProvider.ReportDetails;
                        reportDetails.Add(host.HostAddress, reportDetail);
                        if (reportDetail.Status == ReportStatus.InProgress)
                        {
                            allReportsComplete = false;
                        }
                    }
                    else
                    {
                        Contracts.Data.Services.ServiceReturn backupAgentServiceResult = null;
                        // The same ManagedByBackupAgentId lookup as in generation, so the poll
                        // goes to the agent that was asked to build the segment.
                        IServiceConnectionDetails connection = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
                        ReportDetails reportDetail = null;
                        try
                        {
                            this.BackupAgentProxyHelper.OpenConnection(connection,
                                (serviceProxy) =>
                                {
                                    backupAgentServiceResult = serviceProxy.GetErrorReportStatus(sessionToken,
                                        out reportDetail);
                                });
                            if (backupAgentServiceResult.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success)
                            {
                                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "The GetErrorReportStatus call failed for Host: " + host.HostLabel + " (" + host.HostAddress + ") - Excluding.");
                                hostsToExclude.Add(host);
                            }
                            reportDetails.Add(host.HostAddress, reportDetail);
                            if (reportDetail.Status == ReportStatus.InProgress)
                            {
                                allReportsComplete = false;
                            }
                        }
                        catch (Exception e)
                        {
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                            hostsToExclude.Add(host);
                        }
                    }
                }

                lock (_hosts)
                {
                    foreach (HostBase hostToExclude in hostsToExclude)
                    {
                        _hosts.Remove(hostToExclude);
                    }
                }

                // If no listed host is local, the local segment is still tracked, under the key
                // "AGENT", so the wait also covers it.
                if (!localAgentIncluded)
                {
                    reportDetails.Add("AGENT", errorReportProvider.ReportDetails);
                    if (errorReportProvider.ReportDetails.Status == ReportStatus.InProgress)
                    {
                        allReportsComplete = false;
                    }
                }

                // Example: one remote host Succeeded, another InProgress, and the local report
                // Succeeded gives false, so the caller sleeps another 15 seconds.
                return allReportsComplete;
            }
            catch (Exception throwEx)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, throwEx);
                // The exception is rethrown, so GenerateErrorReportAsync's outer catch marks the
                // whole report Failed.
                throw;
            }
        }


        #region File Transfer Methods

        /// <summary>
        /// Allows information to be downloaded from the Agent in a piece by piece manner.
        /// </summary>
        /// <returns></returns>
        public ISegmentTransport GetNextErrorReportBytes()
        {
            // Serves the merged package one chunk per call. It returns InProgress with bytes, then
            // one Succeeded with no bytes, which is the pattern the download loop above reads from
            // remote agents.
            var segmentTransport = new SegmentTransport();
            try
            {
                if (chunkTransfer == null)
                {
                    // Opened over the merged package on the first call. If no report has
                    // completed, reportCompletedDetails is null, the call throws, and the catch
                    // returns Failed.
                    chunkTransfer = new ChunkTransfer(reportCompletedDetails.Directory, 2097152);
                }

                // Checked after the transfer exists, so an abort between calls stops the stream
                // with Aborted status.
                if (aborted)
                {
                    segmentTransport.Status = ReportStatus.Aborted;
                    return segmentTransport;
                }

                // A null result means the file is exhausted.
                byte[] bytes = chunkTransfer.GetNextBytes();
                if (bytes != null)
                {
                    segmentTransport.Bytes = bytes;
                    segmentTransport.Status = ReportStatus.InProgress;
                    return segmentTransport;
                }

                // All bytes transferred
                if (chunkTransfer != null)
                {
                    // The reader is disposed and cleared so a later report starts its transfer
                    // from the beginning of its own file.
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                                      "File Transfer Complete - Disposing Chunk Transfer.");
                    chunkTransfer.Dispose();
                    chunkTransfer = null;
                }

                segmentTransport.Status = ReportStatus.Succeeded;
                // The merged folder is deleted after the last chunk, so a package can be streamed
                // only once.
                DeleteAgentMergedFolder(true, false);
                return segmentTransport;
            }
            catch (Exception throwEx)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, throwEx);
                // On failure the merged folder is removed too, and the caller receives Failed
                // status.
                segmentTransport.Status = ReportStatus.Failed;
                DeleteAgentMergedFolder(false, true);
                return segmentTransport;
            }
        }

        #endregion File Transfer Methods

        /// <summary>
        /// Sets the shared flag first, so the background work stops at its next check. It then
        /// disposes any transfer, aborts the local provider, and forwards the abort to each remote
        /// host. Per-host failures are only logged, and no exception escapes this method.
        /// </summary>
        public void AbortErrorReport(string sessionToken)
        {
            try
            {
                aborted = true;
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Initiating Sequential Abort.");

                if (chunkTransfer != null)
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Report Aborted - Disposing Chunk Transfer.");
                    chunkTransfer.Dispose();
                    chunkTransfer = null;
                }

                errorReportProvider.AbortErrorReport();

                // The pruning passes in the background work take the same lock, so they wait until
                // this loop has finished.
                lock (_hosts)
                {
                    foreach (HostBase host in _hosts)
                    {
                        if (!NetworkingUtilities.IsLocalIpAddress(host.HostAddress))
                        {
                            Contracts.Data.Services.ServiceReturn backupAgentServiceResult = null;
                            IServiceConnectionDetails connection = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
                            try
                            {
                                this.BackupAgentProxyHelper.OpenConnection(connection,
                                                serviceProxy =>
                                                {
                                                    backupAgentServiceResult = serviceProxy.AbortErrorReport(sessionToken);
                                                });
                                if (backupAgentServiceResult.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success)
                                {
                                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "The AbortErrorReport call failed for Host: " + host.HostLabel + " (" + host.HostAddress + ")");
                                }
                            }
                            catch (Exception e)
                            {
                                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                            }
                        }
                    }
                }
                // Stores Aborted details for the callback and for later readers of the shared
                // state.
                ReportDetails reportDetails = new ReportDetails();
                reportDetails.Status = ReportStatus.Aborted;
                reportCompletedDetails = reportDetails;

                // Both flags are false, but aborted is already true, so the segment folder is
                // deleted.
                DeleteAgentSegmentFolder(false, false);

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Sequential Abort Completed.");
            }
            catch (Exception throwEx)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, throwEx);
            }
        }

        #endregion IErrorReportManager Members


        #region Private

        /// <summary>
        /// Deletes the segment folder only when the job was aborted, the merge finished, or an
        /// error occurred. A missing folder or a failed delete leaves it in place, and the failure
        /// is only logged.
        /// </summary>
        private void DeleteAgentSegmentFolder(bool mergeComplete, bool errorOccured)
        {
            try
            {
                if (!aborted && !mergeComplete && !errorOccured)
                {
                    return;
                }

                if (!FolderOp.Exists(this.profileFolderProvider.ErrorReportFolderSegment))
                {
                    return;
                }

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleting Agent Segment Folder.");
                FolderOp.Delete(this.profileFolderProvider.ErrorReportFolderSegment, null);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
            }
        }


        /// <summary>
        /// Uses the same guard as DeleteAgentSegmentFolder, but for the merged-package folder that
        /// GetNextErrorReportBytes streams from.
        /// </summary>
        private void DeleteAgentMergedFolder(bool transferComplete, bool errorOccured)
        {
            try
            {
                if (!aborted && !transferComplete && !errorOccured)
                {
                    return;
                }

                if (!FolderOp.Exists(this.profileFolderProvider.ErrorReportFolderMerged))
                {
                    return;
                }

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleting Agent Merged Folder.");
                FolderOp.Delete(this.profileFolderProvider.ErrorReportFolderMerged, null);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
            }
        }

        #endregion Private

        /// <summary>
        /// Has the same signature as GenerateErrorReportAsync, so that method can run through this
        /// delegate's BeginInvoke and EndInvoke.
        /// </summary>
        private delegate void GenerateReportDelegate(
            string sessionToken,
            List<HostBase> hosts,
            IReportSettings reportSettings,
            IReportUserDetails reportUserDetails,
            AsyncOperation asyncOperation);

        /// <summary>
        /// Runs once the background method returns, by any path. EndInvoke completes the call;
        /// exceptions were already caught inside the method.
        /// </summary>
        private void GenerateReportCallback(IAsyncResult asyncResult)
        {
            GenerateReportDelegate del = (GenerateReportDelegate)asyncResult.AsyncState;
            del.EndInvoke(asyncResult);

            // The cast assumes the concrete ReportDetails type; if reportCompletedDetails was
            // never set, for example after an early return on abort with no abort details yet,
            // Aborted details are passed.
            ReportDetails completedDetails = (ReportDetails) reportCompletedDetails;
            if (completedDetails == null && aborted)
            {
                completedDetails = new ReportDetails();
                completedDetails.Status = ReportStatus.Aborted;
            }
            OnReportCompleted(new ReportCompletedEventArgs(completedDetails));
        }

        protected void OnReportCompleted(ReportCompletedEventArgs e)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot make it null.
            EventHandler<ReportCompletedEventArgs> handler = this.ReportCompletedHandler;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion private methods
    }
}
