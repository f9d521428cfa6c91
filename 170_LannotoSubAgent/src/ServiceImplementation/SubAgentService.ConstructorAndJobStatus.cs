/*
 * Starts up the sub-agent service and answers its job-group status and restore-listing calls. The
 * constructor wires in the providers, starts two 2-second timers, loads or creates a host id in
 * the registry, sets up the authentication token and initialises VDDK with a dated log file.
 * Failures during startup are logged instead of rethrown. Each public method checks the session
 * token first, then looks up the group's controller in the shared `controllers` list under a lock,
 * and for status queries falls back to `jobGroupsRemoteQueue`. Outcomes and caught exceptions
 * become `SubAgentServiceReturn` codes through `Response.Map`.
 */
#region Using Directives

using System.Collections.Generic;
using System.ServiceModel;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Timers;
using System;


// Lannoto Contracts
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.ControllerSetup.ProxyMachine;
using Lannoto.Contracts.Data.ControllerSetup.BackupServer;
using Lannoto.Contracts.Data.ControllerSetup.SubAgent;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.FileLevel;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.History.Enum;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Results;
using Lannoto.Contracts.Data.Vss;
using Lannoto.Contracts.Data.Managers;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Interfaces.AgentSecurity;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.Interfaces.Vss;
using Lannoto.Contracts.Interfaces.BackupServer.ServiceReferences;
using Lannoto.Contracts.Interfaces.BackupServer.ServiceContracts;

// Lannoto SubAgentService
using Lannoto.SubAgent.Interface.Data;
using Lannoto.SubAgent.Interface;
using Lannoto.SubAgent.Mappers;
using Lannoto.Resources.Strings;
using Lannoto.Providers.Exchange;
using Lannoto.Providers.Controllers.GroupControllers;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.Registry;

#endregion

namespace Lannoto.SubAgent.ServiceImplementation
{
    public partial class SubAgentService : ISubAgentService, ISubAgentConnectionManagement, ISubAgentControllerOperations,
        ISubAgentSnapshotOperations, ISubAgentHostEnvironmentOperations, ISubAgentRestoreOperations, ISubAgentItemLevelRestore, ISubAgentExchangeItemLevelRestore, 
        ISubAgentMaintenance, ISubAgentErrorReport
    {
        #region Properties and Private Variables
        #region Implementation fields - DO NOT MOVE THEM
        //Do not delete, move, comment, change the value or datatype of protocolVersion. Required to implement multi-version support in the future.
        private string protocolVersion = "";

        /// <summary>
        /// Maps a string key to a VssGroupController; readonly fixes the dictionary reference for
        /// the life of the instance, but entries can still be added or removed.
        /// </summary>
        private readonly Dictionary<string, VssGroupController> vssGroupOperationControllers = new Dictionary<string, VssGroupController>();
        #endregion
        #endregion

        #region Constructor
        /// <summary>
        /// Builds the service; every failure inside the outer try is caught and logged, so the
        /// constructor itself does not throw and may leave later fields such as hardwareId or the
        /// providers unset when an earlier step fails.
        /// </summary>
        public SubAgentService(IProviderFactory providerFactory, ILogProvider logProvider)
        {
            // A null log provider is replaced with BlankLogProvider, so the rest of the
            // constructor can call logProvider without null checks.
            if (logProvider == null)
                logProvider = new BlankLogProvider();

            this.logProvider = logProvider;
            // Set before the try block so this timestamp holds a value even if the rest of startup
            // fails.
            lastPollingTimerElapsedSignalTime = DateTime.Now;

            try
            {
                // Thrown inside the try, so a null factory ends up in the outer catch and is
                // logged as a failed start rather than surfacing to the caller.
                if (providerFactory == null)
                    throw new ArgumentNullException("providerFactory");

                this.providerFactory = providerFactory;
                // The shared collections are created before the timers start, so they already
                // exist when the first Elapsed event fires.
                controllers = new SortedList<string, IGroupOperationController>();
                lastPollTimestamps = new SortedList<string, DateTime?>();
                jobGroupsRemoteQueue = new List<JobGroupRemote>();
                cachedToken = string.Empty;

                // System.Timers.Timer(2000) fires every 2000 ms; AutoReset defaults to true, so
                // once Start runs, the handler repeats on a thread-pool thread and can overlap
                // with service calls.
                var pollingTimer = new Timer(2000) { Enabled = false };
                pollingTimer.Elapsed += PollingTimerElapsedEvent;
                pollingTimer.Start();

                // A second independent 2-second timer drives QueueTimerElapsedEvent on the same
                // kind of schedule.
                var queueTimer = new Timer(2000) { Enabled = false };
                queueTimer.Elapsed += QueueTimerElapsedEvent;
                queueTimer.Start();

                string productVersion = providerFactory.ProductVersion;
                // Replaces the empty initial value of protocolVersion with the factory's product
                // version.
                protocolVersion = productVersion;

                logProvider.Trace("STARTUP: ", "***********************************************");
                logProvider.Trace("STARTUP: ", "");
                logProvider.Trace("STARTUP: ", "");
                logProvider.Trace("BUILD VERSION: ", productVersion);
                logProvider.Trace("STARTUP: ", "");
                logProvider.Trace("STARTUP: ", "");
                logProvider.Trace("STARTUP: ", "***********************************************");

                // The Hyper-V and VMware providers are fetched once here and kept in fields for
                // the life of the service.
                hypervHostEnvironmentProvider = providerFactory.GetHyperVLocalHostEnvironmentProvider();
                vmwareHostEnvironmentProvider = providerFactory.GetVmwareHostEnvironmentProvider(logProvider);
                vmwareBackupConfiguration = providerFactory.GetVmwareConfigurationProvider();

                // Host-id failures have their own catch, so a registry error is logged and startup
                // continues to token setup with hardwareId possibly unset.
                try
                {
                    // Reads the "hostId" value from HKLM; when it already holds a value, the same
                    // id is reused across restarts.
                    hardwareId = RegistryUtilities.GetHklmRegistryKey("SOFTWARE\\Lannoto\\LannotoBackup\\AgentDetails", "hostId", logProvider);
                    // Null or empty means no id has been stored yet, so a new GUID is generated
                    // and written back, and the next start reads that GUID.
                    if (string.IsNullOrEmpty(hardwareId))
                    {
                        hardwareId = Guid.NewGuid().ToString();
                        RegistryUtilities.SetHklmRegistryKey("SOFTWARE\\Lannoto\\LannotoBackup\\AgentDetails", "hostId", hardwareId, logProvider);
                    }
                }
                catch (Exception ex)
                {
                    this.Log(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name, null),
                        string.Format("Error while initialising HostID"), ex);
                }

                // When SetupAuthenticationToken returns false, the throw jumps to the outer catch,
                // so the VDDK step below is skipped and only the startup failure is logged.
                bool tokenSetUp = SetupAuthenticationToken();
                if (!tokenSetUp)
                    throw new Exception("ALTERR_SUBAGENTSERVICE_190");

                // VDDK failures are caught locally, so they are logged without marking the whole
                // service start as failed.
                try
                {
                    string vddkErrorCode;
                    // Substring(1) drops the first character of the timestamp extension before
                    // ".log" is appended; an extension shorter than one character would throw and
                    // be caught below.
                    string vddkLogPath = providerFactory.PathTimestampProvider.GetDateTimeExtension(DateTime.Now).Substring(1) + ".log";
                    // The final path has the form <LogFolderParent>\VddkLog\Vddk-<timestamp>.log.
                    vddkLogPath = Paths.Combine(Path.Combine(providerFactory.ProfileFolderProvider.LogFolderParent, "VddkLog"), "Vddk-" + vddkLogPath);

                    // The VddkLog folder is created on first use so that Initialise has a
                    // directory to write the log into.
                    if (!FolderOp.Exists(Paths.GetDirectoryName(vddkLogPath)))
                        FolderOp.Create(Paths.GetDirectoryName(vddkLogPath));

                    bool vddkInitialised = vmwareBackupConfiguration.Initialise(vddkLogPath, out vddkErrorCode);
                    // A false result from Initialise is only logged with its error code; the
                    // service keeps running without treating it as an exception.
                    if (!vddkInitialised)
                    {
                        this.Log(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name, null),
                            string.Format("Could not initialise VDDK. Error Code: {0}", vddkErrorCode), null);
                    }
                }
                catch (Exception ex)
                {
                    this.Log(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name, null),
                        string.Format("Error while initialising VDDK"), ex);
                }
            }
            catch (Exception ex)
            {
                this.Log(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name, null),
                    string.Format("Failed to start SubAgentService"), ex);
            }
        }
        #endregion

        #region Public Methods
        #region Jobs and Job Groups
        /// <summary>
        /// Reports per-job status and progress for a job group: from its active controller when
        /// there is one, otherwise from the remote queue for groups still waiting to run.
        /// </summary>
        public SubAgentServiceReturn GetGroupOperationStatus(
            string sessionToken,
            string jobGroupId,
            out SortedList<string, OperationControllerStatus> jobstatus,
            out SortedList<string, BaseProgressObject> progress,
            out OperationControllerStatus status)
        {
            // Outputs start as empty lists and NotStarted, so callers receive these values on a
            // token failure or an error return.
            jobstatus = new SortedList<string, OperationControllerStatus>();
            status = OperationControllerStatus.NotStarted;
            progress = new SortedList<string, BaseProgressObject>();

            try
            {
                // An invalid token returns TokenNotValidFuzz before any shared state is read.
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(SubAgentServiceReturnResult.TokenNotValidFuzz,
                        new Exception("ALTERR_SUBAGENT_INVALIDSESSIONTOKEN_001"));
                }

                IGroupOperationController controller;
                // The lock covers only the lookup; the controller is queried after the lock is
                // released.
                lock (controllers)
                {
                    // A linear scan for an exact key match; FirstOrDefault yields null when no
                    // controller is registered under jobGroupId.
                    controller = controllers.Where(pair => pair.Key.Equals(jobGroupId))
                        .Select(pair => pair.Value)
                        .FirstOrDefault();
                }

                if (controller == null)
                {
                    // We could not find the Job Group as active which means it is waiting to be scheduled. This could happen in the case
                    // of Parallel execution. We will see if there is a queue of groups for Agent. If so, we will return that status
                    // If not, we cannot find the job group status since the Job Group Update means that the job should have been processed by
                    // the proxy already.
                    var foundInQueue = false;
                    // Locks are taken in the order queue, then the group's JobList, matching
                    // GetGroupOperationJobDetails.
                    lock (jobGroupsRemoteQueue)
                    {
                        foreach (var queuedJobGroupRemote in jobGroupsRemoteQueue)
                        {
                            if (queuedJobGroupRemote.JobGroup.ID.Equals(jobGroupId))
                            {
                                lock (queuedJobGroupRemote.JobGroup.JobList)
                                {
                                    foreach (Job job in queuedJobGroupRemote.JobGroup.JobList)
                                    {
                                        // Queued jobs have no controller progress yet, so each
                                        // gets a placeholder with sub-operation code
                                        // "QUEUEDSUBAGENT". A job ID that appears twice makes
                                        // SortedList.Add throw, which ends in the InternalError
                                        // path.
                                        progress.Add(job.ID,
                                            new BaseProgressObject()
                                            {
                                                CurrentOperationCode = "",
                                                CurrentSubOperationCode = "QUEUEDSUBAGENT"
                                            });
                                        jobstatus.Add(job.ID, OperationControllerStatus.NotStarted);
                                    }
                                }
                                foundInQueue = true;
                                status = OperationControllerStatus.NotStarted;
                                // Only the first queued entry with this group ID is reported.
                                break;
                            }
                        }
                    }

                    if (!foundInQueue)
                    {
                        if (logProvider != null)
                            logProvider.Trace("GetGroupOperationStatus",
                                "We cannot find Job Group as active or as queued - therefore it must have been processed already. Job Group ID: " +
                                jobGroupId);
                        // Caught by the catch below, so the caller receives InternalError with
                        // code _001 wrapping this _002 exception rather than an unhandled fault.
                        throw new Exception("ALTERR_SUBAGENT_CONTROLLER_OPERATIONS_002");
                    }
                }
                else
                {
                    // Progress and status are re-keyed from Job objects to their ID strings;
                    // duplicate IDs would throw in Add and return InternalError.
                    foreach (var kvp in controller.GetProgress())
                        progress.Add(kvp.Key.ID, kvp.Value);

                    foreach (var kvp in controller.GetJobListWithStatus())
                        jobstatus.Add(kvp.Key.ID, kvp.Value);

                    status = controller.GetOperationStatus();

                    // Any status other than InProgress (finished, failed or not started) records
                    // the time of this poll; the indexer adds the key if missing or overwrites it.
                    if (status != OperationControllerStatus.InProgress)
                    {
                        lock (lastPollTimestamps)
                        {
                            lastPollTimestamps[jobGroupId] = DateTime.Now;
                        }
                    }
                }

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                if (logProvider != null)
                    logProvider.Trace("GetGroupOperationStatus",
                        "An error occurred while attempting to get Job Group Status. Job Group ID: " + jobGroupId,
                        ex);

                return Response.Map(SubAgentServiceReturnResult.InternalError,
                    new Exception("ALTERR_SUBAGENT_CONTROLLER_OPERATIONS_001", ex));
            }
        }

        /// <summary>
        /// Returns one job's current object, status and error list from the group's active
        /// controller.
        /// </summary>
        public SubAgentServiceReturn GetGroupOperationJobDetails(string sessionToken, string jobGroupId, string jobId,
            out Job updatedJob, out OperationControllerStatus jobStatus, out List<ErrorMessage> errorMessages)
        {
            // Defaults mean a caller that gets Success with updatedJob still null learned nothing
            // beyond NotStarted.
            jobStatus = OperationControllerStatus.NotStarted;
            updatedJob = null;
            errorMessages = new List<ErrorMessage>();

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(SubAgentServiceReturnResult.TokenNotValidFuzz,
                        new Exception("ALTERR_SUBAGENT_INVALIDSESSIONTOKEN_001"));
                }

                IGroupOperationController controller;
                lock (controllers)
                {
                    controller = controllers.Where(pair => pair.Key.Equals(jobGroupId))
                        .Select(pair => pair.Value)
                        .FirstOrDefault();
                }
                // With no active controller the queue is scanned, but jobStatus is set to the
                // NotStarted it already holds, so this branch returns Success with NotStarted, a
                // null job and no errors whether or not the job is queued.
                if (controller == null)
                {
                    // We could not find the Job Group as active which means it is waiting to be scheduled. This could happen in the case
                    // of Parallel execution. We will see if there is a queue of groups for Agent. If so, we will return that status
                    // If not, we cannot find the job group status since the Job Group Update means that the job should have been processed by
                    // the proxy already.
                    lock (jobGroupsRemoteQueue)
                    {
                        foreach (var queuedJobGroupRemote in jobGroupsRemoteQueue)
                        {
                            if (queuedJobGroupRemote.JobGroup.ID.Equals(jobGroupId))
                            {
                                lock (queuedJobGroupRemote.JobGroup.JobList)
                                {
                                    foreach (Job job in queuedJobGroupRemote.JobGroup.JobList)
                                    {
                                        if (job.ID.Equals(jobId))
                                        {
                                            jobStatus = OperationControllerStatus.NotStarted;
                                            // This break leaves only the JobList loop; the outer
                                            // loop keeps scanning the rest of the queue.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    return Response.Map(SubAgentServiceReturnResult.Success);
                }

                // Takes the first entry whose job ID matches; if none matches, updatedJob stays
                // null and jobStatus stays NotStarted.
                foreach (var kvp in controller.GetJobListWithStatus())
                    if (kvp.Key.ID.Equals(jobId))
                    {
                        updatedJob = kvp.Key;
                        jobStatus = kvp.Value;
                        break;
                    }

                // Errors are looked up separately; a job with no entry keeps the empty list
                // created at the start.
                foreach (var kvp in controller.GetErrors())
                    if (kvp.Key.ID.Equals(jobId))
                    {
                        // The controller's list object is handed out as it is, without building a
                        // new list here.
                        errorMessages = kvp.Value;
                        break;
                    }

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "An exception has occured while processing the Sub Agent call", ex);

                // Exceptions are logged under the method name and returned as InternalError with
                // code _003.
                return Response.Map(SubAgentServiceReturnResult.InternalError,
                    new Exception("ALTERR_SUBAGENT_CONTROLLER_OPERATIONS_003", ex));
            }
        }


        /// <summary>
        /// Collects per-job results for an active group; unlike the status calls, there is no queue
        /// fallback here.
        /// </summary>
        public SubAgentServiceReturn GetGroupOperationResults(string sessionToken, string jobGroupId,
            out SortedList<string, BaseOperationResult> result)
        {
            result = new SortedList<string, BaseOperationResult>();

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(SubAgentServiceReturnResult.TokenNotValidFuzz,
                        new Exception("ALTERR_SUBAGENTSERVICE_094"));
                }

                IGroupOperationController controller;
                lock (controllers)
                {
                    controller = controllers.Where(pair => pair.Key.Equals(jobGroupId))
                        .Select(pair => pair.Value)
                        .FirstOrDefault();
                }
                // A group that is only queued or already removed has no controller, so this
                // returns InternalError (_179) rather than an empty success.
                if (controller == null)
                    return Response.Map(SubAgentServiceReturnResult.InternalError,
                        new Exception("ALTERR_SUBAGENTSERVICE_179"));

                // Results are keyed by job ID; a repeated ID makes Add throw and the call returns
                // InternalError _011.
                foreach (var kvp in controller.GetResults())
                    result.Add(kvp.Key.ID, kvp.Value);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "An exception has occured while processing the Sub Agent call", ex);

                return Response.Map(SubAgentServiceReturnResult.InternalError,
                    new Exception("ALTERR_SUBAGENTSERVICE_011", ex));
            }
        }

        /// <summary>
        /// Collects per-job error lists for an active group with the same lookup rules as
        /// GetGroupOperationResults.
        /// </summary>
        public SubAgentServiceReturn GetGroupOperationErrors(string sessionToken, string jobGroupId,
            out SortedList<string, List<ErrorMessage>> errors)
        {
            {
                errors = new SortedList<string, List<ErrorMessage>>();

                try
                {
                    if (!VerifySessionToken(sessionToken))
                    {
                        return Response.Map(SubAgentServiceReturnResult.TokenNotValidFuzz,
                            new Exception("ALTERR_SUBAGENTSERVICE_095"));
                    }

                    IGroupOperationController controller;
                    lock (controllers)
                    {
                        controller = controllers.Where(pair => pair.Key.Equals(jobGroupId))
                            .Select(pair => pair.Value)
                            .FirstOrDefault();
                    }
                    // A missing controller yields InternalError _180, with errors left as an empty
                    // list.
                    if (controller == null)
                        return Response.Map(SubAgentServiceReturnResult.InternalError,
                            new Exception("ALTERR_SUBAGENTSERVICE_180"));

                    // Each job's error list is copied under its ID string; duplicate IDs throw and
                    // lead to _012.
                    foreach (var kvp in controller.GetErrors())
                        errors.Add(kvp.Key.ID, kvp.Value);

                    return Response.Map(SubAgentServiceReturnResult.Success);
                }
                catch (Exception ex)
                {
                    this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                        "An exception has occured while processing the Sub Agent call", ex);


                    return Response.Map(SubAgentServiceReturnResult.InternalError,
                        new Exception("ALTERR_SUBAGENTSERVICE_012", ex));
                }
            }
        }
        #endregion

        #region Restore
        /// <summary>
        ///     Gets all the VMs specified on the remote machine that is available for restoring
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="backupLocation"></param>
        /// <param name="isPrimary"></param>
        /// <param name="configuredHostVms">The set of Vms that are configured in the backup configuration</param>
        /// <param name="configuredVmsToInclude"></param>
        /// <param name="vmRestoreDetails"></param>
        public SubAgentServiceReturn GetSpecificVirtualMachinesAvailableForRestore(string sessionToken,
            BackupLocation backupLocation, bool isPrimary,
            Dictionary<Host, VirtualMachine> configuredHostVms,
            List<ClusterVmIdentifier> configuredVmsToInclude, out List<VirtualMachineRestoreDetails> vmRestoreDetails)
        {
            // Starts as an empty list, so a token failure or an exception from the locator leaves
            // callers with an empty result instead of null.
            vmRestoreDetails = new List<VirtualMachineRestoreDetails>();

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(SubAgentServiceReturnResult.TokenNotValidFuzz,
                        new Exception("ALTERR_SUBAGENTSERVICE_163"));
                }

                // Passes the call to the factory's RestoreableBackupDataLocator along with the
                // service's log provider; this method only adds the token check and error mapping.
                vmRestoreDetails = providerFactory.RestoreableBackupDataLocator
                    .GetSpecificLocalVirtualMachinesAvailableForRestore(
                        backupLocation, isPrimary,
                        configuredHostVms, configuredVmsToInclude,
                        logProvider);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.InternalError,
                    new Exception("ALTERR_SUBAGENTSERVICE_080", ex));
            }
        }

        /// <summary>
        /// Gets all the VMs available for restoring on this host 
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="backupLocation"></param>
        /// <param name="isPrimary"></param>
        /// <param name="isConfigured"></param>
        /// <param name="vmRestoreDetails"></param>
        public SubAgentServiceReturn GetAllVirtualMachinesAvailableForRestore(string sessionToken,
            BackupLocation backupLocation, bool isPrimary, bool isConfigured,
            out List<VirtualMachineRestoreDetails> vmRestoreDetails)
        {
            // Starts as an empty list, so callers get an empty result on token failure or on an
            // exception.
            vmRestoreDetails = new List<VirtualMachineRestoreDetails>();

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(SubAgentServiceReturnResult.TokenNotValidFuzz,
                        new Exception("ALTERR_SUBAGENTSERVICE_164"));
                }

                // Passes the call to the locator with isConfigured instead of explicit VM lists;
                // any exception it throws becomes InternalError _081.
                vmRestoreDetails = providerFactory.RestoreableBackupDataLocator
                    .GetAllLocalVirtualMachinesAvailableForRestore(
                        backupLocation, isPrimary, isConfigured,
                        logProvider);

                return Response.Map(SubAgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.InternalError,
                    new Exception("ALTERR_SUBAGENTSERVICE_081", ex));
            }
        }
        #endregion
        #endregion
    }
}
