/*
 * Coordinates maintenance mode across a set of backup agents for one maintenance routine, keeping
 * an AgentMaintenanceState that maps each backup agent id to its status, timestamps and
 * job-completion flags. PrepareForMaintenanceMode asks each agent to prepare and records it, after
 * which a recurring heartbeat polls every recorded agent for its status while callers report
 * finished jobs, push status updates, and query the lowest status or staleness.
 * AbortMaintenanceMode and CancelMaintenanceMode end the cycle. Each change is written as JSON to
 * the profile's maintenance state file, and the constructor reloads that file and resumes the
 * heartbeat, so state outlives a process restart.
 */
using Lannoto.Base.IO;
using Lannoto.Constants.Maintenance;
using Lannoto.Contracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Maintenance;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.Maintenance.Helpers;
using Lannoto.Services.BackupAgent.Interface;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Reactive.Linq;
using System.Reflection;

namespace Lannoto.Providers.Maintenance
{
    /// <summary>
    /// The state-changing public methods and the heartbeat tick all run under syncRoot, so a tick
    /// never sees a half-applied change. RetrieveMaintenanceRoutine, AnyBackupAgentStale,
    /// AllBackupAgentStaleWaiting, IsCurrentMaintenanceJobOperationType, AddAbortCallback and
    /// TriggerType read or change fields without taking it.
    /// </summary>
    public class AgentMaintenanceProvider : IAgentMaintenanceProvider
    {
        #region Private Fields

        /// <summary>
        /// Guards agentMaintenanceState and the heartbeat subscription. Monitor locks are reentrant
        /// on the same thread, so a method holding it can call another that takes it again, as
        /// CancelMaintenanceMode(string) does with RetrieveLowestMaintenanceStatus and the private
        /// CancelMaintenanceMode.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Serializes every read, write and delete of the state file, separately from syncRoot, so
        /// that the file helpers can also be called when syncRoot is not held, as in the
        /// constructor.
        /// </summary>
        private readonly object syncIoRoot = new object();
        /// <summary>
        /// True only while AbortMaintenanceMode is running; its finally block clears it again.
        /// </summary>
        private volatile bool abortInProgress = false;
        private readonly ILogProvider logProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IProxyHelper<IBackupAgentService> backupAgentProxyHelper;
        /// <summary>
        /// Resolves a backup agent id to connection details; a null result or an exception from it
        /// is treated everywhere as the agent no longer being present.
        /// </summary>
        private readonly IConnectionManager connectionManager;

        #endregion Private Fields

        /// <summary>
        /// Holds the Rx subscription that drives ProcessMaintenanceHeartbeat; null means no
        /// heartbeat is running, and StartHeartbeat relies on that to avoid starting a second one.
        /// </summary>
        private IDisposable maintenanceHeartbeatTimer = null;
        /// <summary>
        /// The single in-memory record of the current maintenance cycle, persisted as JSON at
        /// MaintenanceStatePath and replaced by a fresh empty instance when a cancel completes for
        /// every agent.
        /// </summary>
        private AgentMaintenanceState agentMaintenanceState = null;
        /// <summary>
        /// Multicast delegate built up by AddAbortCallback and invoked only by a manual
        /// AbortMaintenanceMode.
        /// </summary>
        private Action onAbort;

        #region Public Constructor

        /// <summary>
        /// Provides the Management, Execute and State of Agent Maintenance Mode
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if logProvider is Null</exception>
        /// <exception cref="ArgumentNullException">Thrown if profileFolderProvider is Null</exception>
        /// <exception cref="ArgumentNullException">Thrown if backupAgentProxyHelper is Null</exception>
        /// <exception cref="ArgumentNullException">Thrown if connectionManager is Null</exception>
        public AgentMaintenanceProvider(ILogProvider logProvider,
                                        IProfileFolderProvider profileFolderProvider,
                                        IProxyHelper<IBackupAgentService> backupAgentProxyHelper,
                                        IConnectionManager connectionManager)
        {
            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            if (profileFolderProvider == null)
            {
                throw new ArgumentNullException("profileFolderProvider");
            }

            if (backupAgentProxyHelper == null)
            {
                throw new ArgumentNullException("backupAgentProxyHelper");
            }

            if (connectionManager == null)
            {
                throw new ArgumentNullException("connectionManager");
            }

            this.logProvider = logProvider;
            this.profileFolderProvider = profileFolderProvider;
            this.backupAgentProxyHelper = backupAgentProxyHelper;
            this.connectionManager = connectionManager;
            // Starts from an empty state so the provider has a non-null state even when no state
            // file exists or it cannot be read.
            this.agentMaintenanceState = new AgentMaintenanceState();

            // Restores any state saved before a restart and, if that state lists backup agents,
            // restarts the heartbeat before the constructor returns.
            LoadSerializedState();
        }

        #endregion Public Constructor

        /// <summary>
        /// Reflects whatever trigger type was last stored by PrepareForMaintenanceMode or restored
        /// from the state file; a fresh state reports its default value.
        /// </summary>
        public TriggerType TriggerType => this.agentMaintenanceState.TriggerType;

        #region Serialize and Deserialize

        /// <summary>
        /// Serializes and writes the AgentMaintenanceState to disc
        /// </summary>
        private void SerializeState()
        {
            // Holding syncIoRoot keeps a write from interleaving with a load or delete of the same
            // file.
            lock (this.syncIoRoot)
            {
                try
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Attempting to Serialize State");

                    // The folder is created first so File.WriteAllText does not fail because the
                    // directory is missing.
                    if (!FolderOp.Exists(profileFolderProvider.MaintenanceCachePath))
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Maintenance Cache folder Not Found - Creating");

                        FolderOp.Create(profileFolderProvider.MaintenanceCachePath);
                    }

                    // With no state nothing is written and any existing file stays on disk
                    // unchanged.
                    if (this.agentMaintenanceState == null)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "agentMaintenanceState is null; Returning");

                        return;
                    }

                    // The whole state, including every agent's settings, is serialized on each
                    // call; there is no partial or incremental update.
                    string serializeObject = JsonConvert.SerializeObject(this.agentMaintenanceState);

                    // Overwrites any previous file, so the file always holds the latest full
                    // snapshot.
                    File.WriteAllText(profileFolderProvider.MaintenanceStatePath, serializeObject);

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Serialized State Saved");

                    if (this.agentMaintenanceState?.MaintenanceRoutine != null)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Agent Maintenance State Operation Type {this.agentMaintenanceState.MaintenanceRoutine.JobOperationType}" + $" , Maint routine Id: {this.agentMaintenanceState.MaintenanceRoutine.Id}");
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged and never reach the caller, so the in-memory state
                    // stays authoritative even when the file could not be written.
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Serialize State", ex);
                }
            }
        }

        /// <summary>
        /// Deserializes a AgentMaintenanceState from disc
        /// </summary>
        private void LoadSerializedState()
        {
            lock (this.syncIoRoot)
            {
                try
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Attempting to Load Serialized State");

                    // A missing folder or file means no earlier cycle was saved, and the empty
                    // state set by the constructor is kept.
                    if (!FolderOp.Exists(profileFolderProvider.MaintenanceCachePath))
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Maintenance Cache folder Not Found");
                        return;
                    }

                    if (!FileOp.Exists(profileFolderProvider.MaintenanceStatePath))
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Maintenance State file Not Found");
                        return;
                    }

                    string loadedObject = File.ReadAllText(profileFolderProvider.MaintenanceStatePath);

                    // Replaces the empty state from the constructor with the saved one.
                    this.agentMaintenanceState = JsonConvert.DeserializeObject<AgentMaintenanceState>(loadedObject);

                    // A null result is treated as no saved state: an empty state is used and the
                    // file is removed so it is not read again.
                    if (this.agentMaintenanceState == null)
                    {
                        this.agentMaintenanceState = new AgentMaintenanceState();
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Agent Maintenance State is null");
                        DeleteSerializedState();
                        return;
                    }

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Serialized State Loaded");

                    if (this.agentMaintenanceState?.MaintenanceRoutine != null)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Job Operation Type: {this.agentMaintenanceState.MaintenanceRoutine.JobOperationType} ," + $" Maintenance routine Id: {this.agentMaintenanceState.MaintenanceRoutine.Id}");
                    }

                    // Resumes polling only when the saved cycle still has agents; StartHeartbeat
                    // fires its first tick at once.
                    if (this.agentMaintenanceState.BackupAgentMaintenanceSetting.Any())
                    {
                        StartHeartbeat();
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed To Load Serialized State", ex);

                    // If reading or parsing throws, the assignment above never happens and the
                    // constructor's empty state remains; deleting the file stops the next start
                    // from failing the same way.
                    DeleteSerializedState();
                }
            }
        }

        /// <summary>
        /// Deletes the AgentMaintenanceState From Disc
        /// </summary>
        private void DeleteSerializedState()
        {
            // Deleting under syncIoRoot keeps it from racing a concurrent SerializeState that
            // would recreate the file.
            lock (this.syncIoRoot)
            {
                try
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Attempting to Delete Serialized State");

                    // A missing folder or file means there is nothing to remove, which counts as
                    // success.
                    if (!FolderOp.Exists(profileFolderProvider.MaintenanceCachePath))
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Maintenance Cache folder Not Found");
                        return;
                    }

                    if (!FileOp.Exists(profileFolderProvider.MaintenanceStatePath))
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Maintenance State file Not Found");
                        return;
                    }

                    FileOp.SafeDelete(profileFolderProvider.MaintenanceStatePath);

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Serialized State Deleted");
                }
                catch (Exception ex)
                {
                    // As with saving, delete failures are only logged and never thrown.
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Delete Serialized State", ex);
                }
            }
        }

        #endregion Serialize and Deserialize

        #region MMode Start and Stop

        /// <summary>
        /// Starts the Maintenance Mode Heartbeat to Check BA's for Maintenance Job Completion
        /// </summary>
        private void StartHeartbeat()
        {
            // Taking syncRoot makes the null check and the assignment of the subscription one
            // step, so two callers cannot both start a timer.
            lock (this.syncRoot)
            {
                try
                {
                    // Repeat calls are harmless: PrepareForMaintenanceMode calls this after every
                    // prepare, and the existing subscription is kept.
                    if (this.maintenanceHeartbeatTimer != null)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Maintenance Heartbeat Already Running");

                        return;
                    }

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Starting Maintenance Heartbeat");

                    // A due time of zero makes the first tick run immediately on a scheduler
                    // thread, followed by one every AgentMaintenance.HeartbeatIntervalMs; each
                    // tick then waits for syncRoot.
                    this.maintenanceHeartbeatTimer = Observable.Timer(TimeSpan.FromSeconds(0), TimeSpan.FromMilliseconds(AgentMaintenance.HeartbeatIntervalMs)).Subscribe(this.ProcessMaintenanceHeartbeat);

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Maintenance Heartbeat Started");
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Start Maintenance Heartbeat", ex);
                    // Unlike the file helpers, a start failure is rethrown so the caller learns
                    // that no polling is happening.
                    throw;
                }
            }
        }

        /// <summary>
        /// Stops the Maintenance Mode Heartbeat
        /// </summary>
        private void StopHeartbeat()
        {
            lock (syncRoot)
            {
                try
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Stopping Maintenance Heartbeat");

                    // Disposing the subscription ends further ticks; the null-conditional makes
                    // stopping a heartbeat that was never started a no-op.
                    maintenanceHeartbeatTimer?.Dispose();

                    // Clearing the field lets a later StartHeartbeat create a new subscription
                    // instead of returning early.
                    maintenanceHeartbeatTimer = null;

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Maintenance Heartbeat Stopped");
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Stop Maintenance Heartbeat", ex);

                    throw;
                }
            }
        }

        /// <summary>
        /// Called by the Heartbeat Timer and Checks for All Backup Agent in Maintenance Mode
        /// </summary>
        /// <param name="count"></param>
        private void ProcessMaintenanceHeartbeat(long count)
        {
            // Holding syncRoot for the whole tick means a slow agent call delays every locked
            // public method until the tick finishes.
            lock (syncRoot)
            {
                MethodBase currentMethod = MethodBase.GetCurrentMethod();

                try
                {
                    // With no agents recorded there is nothing to poll, and the finally block also
                    // skips saving.
                    if (agentMaintenanceState == null || agentMaintenanceState.BackupAgentMaintenanceSetting.Count <= 0)
                    {
                        return;
                    }

                    logProvider.Trace(this, currentMethod, $"Attempting to Process Maintenance Heartbeat");

                    foreach (var maintenanceSetting in agentMaintenanceState.BackupAgentMaintenanceSetting)
                    {
                        IServiceConnectionDetails connection;

                        try
                        {
                            // Only the status object of each entry is changed during the loop; the
                            // dictionary itself is never added to or removed from here, so
                            // enumeration stays valid.
                            connection = connectionManager.GetConnectionByManagedByBackupAgentId(maintenanceSetting.Key);

                            // An agent the connection manager no longer knows is marked Completed
                            // but left in the dictionary; only a cancel removes entries.
                            if (connection == null)
                            {
                                maintenanceSetting.Value.LastStatusChange = DateTime.UtcNow;
                                maintenanceSetting.Value.MaintenanceStatus = MaintenanceStatus.Completed;
                                logProvider.Trace(this, currentMethod, $"BackupAgentId: {maintenanceSetting.Key} no longer in connection manager. Marking as Completed.");
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                            maintenanceSetting.Value.LastStatusChange = DateTime.UtcNow;
                            maintenanceSetting.Value.MaintenanceStatus = MaintenanceStatus.Completed;
                            logProvider.Trace(this, currentMethod, $"BackupAgentId: {maintenanceSetting.Key} no longer in connection manager. Marking as Completed.");
                            continue;
                        }

                        try
                        {
                            ServiceReturn<MaintenanceStatus> retrieveStatusResult = null;

                            // OpenConnection runs the lambda against the proxy, and the lambda
                            // stores the agent's reply in the local; if the lambda never runs, the
                            // local stays null.
                            backupAgentProxyHelper.OpenConnection(
                                connection,
                                proxy => retrieveStatusResult = proxy.RetrieveMaintenanceStatus());

                            // A failed or missing reply leaves the agent's status and
                            // LastSuccessfulStatusCheck untouched, so repeated failures leave that
                            // timestamp at the last good check.
                            if (retrieveStatusResult == null || retrieveStatusResult.ReturnResult != ServiceReturnResult.Succeeded)
                            {
                                logProvider.Trace(this, currentMethod, $"Could not retrieve maintenance status for BackupAgentId: {maintenanceSetting.Key}");
                                continue;
                            }

                            // Recorded only after a successful reply, as the time of the last
                            // check that actually reached the agent.
                            maintenanceSetting.Value.LastSuccessfulStatusCheck = DateTime.UtcNow;

                            MaintenanceStatus newBackupAgentMaintenanceStatus = retrieveStatusResult.ReturnData;

                            // An unchanged status keeps LastStatusChange where it was, so the
                            // block and unblock TTL checks keep counting from the original change.
                            if (maintenanceSetting.Value.MaintenanceStatus == newBackupAgentMaintenanceStatus)
                            {
                                continue;
                            }

                            logProvider.Trace(this, currentMethod, $"BA {maintenanceSetting.Key} status changing from {maintenanceSetting.Value.MaintenanceStatus} to {newBackupAgentMaintenanceStatus}");

                            maintenanceSetting.Value.LastStatusChange = DateTime.UtcNow;
                            maintenanceSetting.Value.MaintenanceStatus = newBackupAgentMaintenanceStatus;
                        }
                        catch (EndpointNotFoundException)
                        {
                            // An unreachable endpoint is taken as finished when the agent has no
                            // jobs, all its jobs are flagged done, or its IsStale check passes;
                            // otherwise its status is left as it was for the next tick.
                            logProvider.Trace(this, currentMethod, $"Failed to Process Backup Agent {maintenanceSetting.Key} Heartbeat. End Point not found");

                            //check if BA that cannot be reached is done. if so mark as done.
                            if (!maintenanceSetting.Value.JobCompletionPairs.Any()
                                || (maintenanceSetting.Value.JobCompletionPairs.All(x => x.Value)
                                || maintenanceSetting.Value.IsStale()))
                            {
                                // Guarding on the current status keeps LastStatusChange from being
                                // reset on every tick once the agent is already Completed.
                                if (maintenanceSetting.Value.MaintenanceStatus != MaintenanceStatus.Completed)
                                {
                                    maintenanceSetting.Value.LastStatusChange = DateTime.UtcNow;
                                    maintenanceSetting.Value.MaintenanceStatus = MaintenanceStatus.Completed;
                                }
                            }
                        }

                        catch (Exception ex)
                        {
                            // Any other failure for one agent is logged and the loop moves on, so
                            // a single bad agent does not stop the rest from being polled.
                            logProvider.Trace(this, currentMethod, $"Failed to Process Backup Agent Heartbeat Id {maintenanceSetting.Key}", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, currentMethod, $"Failed to Process Maintenance Heartbeat", ex);
                }
                finally
                {
                    // Saves after every tick that had agents, including ticks that changed nothing
                    // or failed part way.
                    if (agentMaintenanceState != null && agentMaintenanceState.BackupAgentMaintenanceSetting.Count > 0)
                    {
                        SerializeState();
                    }
                }
            }
        }

        #endregion MMode Start and Stop

        #region Prepare, Abort and Cancel

        /// <summary>
        /// Initiates Maintenance Mode on Backup Agent's
        /// </summary>
        /// <param name="maintenanceRoutine">Maintenance Routine that Triggered Maintenance Mode to Start</param>
        /// <param name="backupAgentJobIds">Dictionary of BackupAgentId and Associated Job Ids</param>
        /// <returns>Returns True on Success, False on Failure</returns>
        public bool PrepareForMaintenanceMode(MaintenanceRoutine maintenanceRoutine, Dictionary<string, List<string>> backupAgentJobIds, TriggerType triggerType)
        {
            // Returns false after a failure and after cancelling the agents recorded so far;
            // returns true once every new agent has been sent its prepare request.
            lock (this.syncRoot)
            {
                try
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Preparing for Maintenance Mode: {maintenanceRoutine.Id} , Job Operation Type: {maintenanceRoutine.JobOperationType}");

                    if (this.agentMaintenanceState == null)
                    {
                        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "agentMaintenanceState is null initialising");

                        this.agentMaintenanceState = new AgentMaintenanceState();
                    }

                    // The routine and trigger type are overwritten on every call, even when all
                    // the given agents are already recorded.
                    this.agentMaintenanceState.MaintenanceRoutine = maintenanceRoutine;
                    this.agentMaintenanceState.TriggerType = triggerType;

                    foreach (KeyValuePair<string, List<string>> maintenance in backupAgentJobIds)
                    {
                        // An agent already in the dictionary is skipped completely: it gets no new
                        // prepare request and its job list is not merged with the new ids.
                        if (!this.agentMaintenanceState.BackupAgentMaintenanceSetting.ContainsKey(maintenance.Key))
                        {
                            // All three timestamps start at the same moment, so MaxDuration and
                            // the TTLs are measured from the time the agent was prepared.
                            BackupAgentMaintenanceSetting backupAgentMaintenanceSetting = new BackupAgentMaintenanceSetting
                            {
                                StartTime = DateTime.UtcNow,
                                LastStatusChange = DateTime.UtcNow,
                                LastSuccessfulStatusCheck = DateTime.UtcNow
                            };

                            //add jobIds to BackupMaintenanceSetting
                            foreach (string jobId in maintenance.Value)
                            {
                                // Duplicate job ids in the incoming list are added once, each
                                // starting as not completed.
                                if (!backupAgentMaintenanceSetting.JobCompletionPairs.ContainsKey(jobId))
                                {
                                    backupAgentMaintenanceSetting.JobCompletionPairs.Add(jobId, false);
                                }
                            }

                            // The connection lookup sits outside the retry block, so a lookup
                            // failure goes straight to the outer catch and cancels the cycle
                            // without a second attempt.
                            IServiceConnectionDetails connection = this.connectionManager.GetConnectionByManagedByBackupAgentId(maintenance.Key);

                            try
                            {
                                ServiceReturn<MaintenanceStatus> prepareForMaintenanceMode = null;
                                // First attempt; any exception here, including one raised while
                                // reading the reply, leads to exactly one retry.
                                this.backupAgentProxyHelper.OpenConnection(connection, proxy => prepareForMaintenanceMode = proxy.PrepareForMaintenanceMode(maintenanceRoutine.JobOperationType, maintenanceRoutine.AllowedOperations, maintenanceRoutine.AllowedSubOperations));

                                // A reply that is not Succeeded leaves the status at whatever a
                                // new BackupAgentMaintenanceSetting starts with, and the agent is
                                // still recorded below.
                                if (prepareForMaintenanceMode.ReturnResult == ServiceReturnResult.Succeeded)
                                {
                                    backupAgentMaintenanceSetting.MaintenanceStatus = prepareForMaintenanceMode.ReturnData;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Send Command fails, trying again
                                // If it fails again throw error and abort
                                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"First try to Send PreapreForMaintenanceMode for Backup Agent {maintenance.Key} failed. Trying again", ex);
                                try
                                {
                                    ServiceReturn<MaintenanceStatus> prepareForMaintenanceMode = null;
                                    this.backupAgentProxyHelper.OpenConnection(connection, proxy => prepareForMaintenanceMode = proxy.PrepareForMaintenanceMode(maintenanceRoutine.JobOperationType, maintenanceRoutine.AllowedOperations, maintenanceRoutine.AllowedSubOperations));

                                    if (prepareForMaintenanceMode.ReturnResult == ServiceReturnResult.Succeeded)
                                    {
                                        backupAgentMaintenanceSetting.MaintenanceStatus = prepareForMaintenanceMode.ReturnData;
                                    }
                                }
                                catch (Exception exx)
                                {
                                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Second try failed to Send PreapreForMaintenanceMode for Backup Agent {maintenance.Key}. Aborting all", exx);
                                    // Rethrowing after the second failure skips the Add below, so
                                    // this agent is never recorded, while agents recorded earlier
                                    // in the loop stay and are handled by the cancel in the outer
                                    // catch.
                                    throw;
                                }
                            }

                            // The agent is recorded only after its prepare request, so the stored
                            // status is the agent's reply rather than a guess.
                            this.agentMaintenanceState.BackupAgentMaintenanceSetting.Add(maintenance.Key, backupAgentMaintenanceSetting);
                        }
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Failed to Prepare for Maintenance Mode. Calling Abort Maintenance.", ex);
                    // Cancel Maintenance Mode if BA Failed
                    this.CancelMaintenanceMode();
                    return false;
                }
                finally
                {
                    // Runs on both success and failure: polling starts if any agent remains, and
                    // the state is saved; after a cancel that finished every agent this writes the
                    // fresh empty state.
                    if (agentMaintenanceState.BackupAgentMaintenanceSetting.Any())
                    {
                        StartHeartbeat();
                    }

                    SerializeState();
                }
            }
        }

        /// <summary>
        /// Retrieves the Current Maintenance Routine
        /// </summary>
        /// <returns>Maintenance Routine on Success, Null on Failure</returns>
        public MaintenanceRoutine RetrieveMaintenanceRoutine()
        {
            // Reads without syncRoot, so it may observe a routine being replaced by a concurrent
            // prepare.
            try
            {
                if (this.agentMaintenanceState?.MaintenanceRoutine == null)
                {
                    return null;
                }

                // Returns a new MaintenanceRoutine with each listed property set from the stored
                // one, so reassigning a property on the result does not change the stored routine.
                return new MaintenanceRoutine
                {
                    Active = this.agentMaintenanceState.MaintenanceRoutine.Active,
                    BlockCommandTtl = this.agentMaintenanceState.MaintenanceRoutine.BlockCommandTtl,
                    AllowedOperations = this.agentMaintenanceState.MaintenanceRoutine.AllowedOperations,
                    AllowedSubOperations = this.agentMaintenanceState.MaintenanceRoutine.AllowedSubOperations,
                    Exclusive = this.agentMaintenanceState.MaintenanceRoutine.Exclusive,
                    Id = this.agentMaintenanceState.MaintenanceRoutine.Id,
                    JobOperationType = this.agentMaintenanceState.MaintenanceRoutine.JobOperationType,
                    MaxDuration = this.agentMaintenanceState.MaintenanceRoutine.MaxDuration,
                    ScheduleDays = this.agentMaintenanceState.MaintenanceRoutine.ScheduleDays,
                    ScheduleType = this.agentMaintenanceState.MaintenanceRoutine.ScheduleType,
                    Start = this.agentMaintenanceState.MaintenanceRoutine.Start,
                    UnblockCommandTtl = this.agentMaintenanceState.MaintenanceRoutine.UnblockCommandTtl
                };
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Retrieve Maintenance Routine", ex);
                throw;
            }
        }

        /// <summary>
        /// Checks if a BackupAgentMaintenanceSetting is Still Working but has Failed the Timeout Checks
        /// </summary>
        /// <param name="backupAgentSetting"></param>
        /// <returns>Returns True if is Stale, False if Not Stale</returns>
        private bool IsBackupAgentStale(BackupAgentMaintenanceSetting backupAgentSetting)
        {
            // Stale means the agent is still in a working status but has passed the time allowed
            // for it; Idle and Completed are never stale.
            switch (backupAgentSetting.MaintenanceStatus)
            {
                case MaintenanceStatus.Idle:
                case MaintenanceStatus.Completed:
                    return false;
                case MaintenanceStatus.Starting:
                case MaintenanceStatus.Waiting:
                case MaintenanceStatus.Running:
                    {
                        // Without a MaxDuration a working agent has no time limit and is never
                        // stale.
                        if (agentMaintenanceState.MaintenanceRoutine.MaxDuration == null)
                        {
                            return false;
                        }

                        // A working agent with no recorded start time cannot be timed and is
                        // treated as stale at once.
                        if (backupAgentSetting.StartTime == null)
                        {
                            return true;
                        }

                        // MaxDuration is read as milliseconds: for example a value of 7200000
                        // makes an agent that started at 10:00 UTC stale from just after 12:00
                        // UTC.
                        int maxDurationMs = Convert.ToInt32(agentMaintenanceState.MaintenanceRoutine.MaxDuration);
                        return DateTime.UtcNow > backupAgentSetting.StartTime.Value.AddMilliseconds(maxDurationMs);
                    }
                // Unblocking is timed from the last status change rather than the start: an
                // UnblockCommandTtl of 60000 with the change at 10:00:00 gives stale after
                // 10:01:00.
                case MaintenanceStatus.Unblocking:
                    {
                        if (agentMaintenanceState.MaintenanceRoutine.UnblockCommandTtl == null)
                        {
                            return false;
                        }

                        int unblockTtlMs = Convert.ToInt32(agentMaintenanceState.MaintenanceRoutine.UnblockCommandTtl);
                        return DateTime.UtcNow > backupAgentSetting.LastStatusChange.AddMilliseconds(unblockTtlMs);
                    }
                // Statuses not listed above are never considered stale.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks if one or more BackupAgentMaintenanceSetting is Stale
        /// </summary>
        /// <param name="maintenanceRoutineId">MaintenanceRoutineId that was Passed to a Backup Agent</param>
        /// <returns>Returns True if one or more Stale, False if none are Stale</returns>
        public bool AnyBackupAgentStale(string maintenanceRoutineId)
        {
            try
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Attempting to Check for Stale Backup Agents");

                // A null dictionary means no agents are tracked, so nothing can be stale.
                if (this.agentMaintenanceState.BackupAgentMaintenanceSetting == null)
                {
                    return false;
                }

                // The routine id must match the stored one, compared case-insensitively; a
                // mismatch or missing routine reports not stale rather than throwing.
                if (string.IsNullOrWhiteSpace(maintenanceRoutineId) || this.agentMaintenanceState.MaintenanceRoutine == null || !this.agentMaintenanceState.MaintenanceRoutine.Id.Equals(maintenanceRoutineId, StringComparison.OrdinalIgnoreCase))
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "One or more Parameters are Invalid");
                    return false;
                }

                // Any stops at the first stale agent, so later agents are not evaluated once one
                // is found.
                if (this.agentMaintenanceState.BackupAgentMaintenanceSetting.Any(x => this.IsBackupAgentStale(x.Value)))
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "One or More Backup Agents are Stale");
                    return true;
                }

                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "No Backup Agents are Stale");
                return false;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Check for Stale Backup Agents", ex);
                throw;
            }
        }

        /// <summary>
        /// Checks if a BackupAgentMaintenanceSetting is Still Working but has Failed the Timeout Checks
        /// </summary>
        /// <param name="backupAgentSetting"></param>
        /// <returns>Returns True if is Stale, False if Not Stale</returns>
        private bool IsBackupAgentWaitingStale(BackupAgentMaintenanceSetting backupAgentSetting)
        {
            // Only a Waiting agent can be stale here; with a BlockCommandTtl of 30000 and
            // LastStatusChange at 10:00:00, it becomes stale after 10:00:30.
            if (backupAgentSetting.MaintenanceStatus == MaintenanceStatus.Waiting)
            {
                if (agentMaintenanceState.MaintenanceRoutine.BlockCommandTtl == null)
                {
                    return false;
                }

                int blockTtlMs = Convert.ToInt32(agentMaintenanceState.MaintenanceRoutine.BlockCommandTtl);
                return DateTime.UtcNow > backupAgentSetting.LastStatusChange.AddMilliseconds(blockTtlMs);
            }

            return false;
        }

        /// <summary>
        /// Checks if all BackupAgentMaintenanceSetting is Stale Waiting
        /// </summary>
        /// <returns>Returns True if All Stale Waiting, False if Active </returns>
        public bool AllBackupAgentStaleWaiting()
        {
            // Returns false when no dictionary exists.
            if (agentMaintenanceState.BackupAgentMaintenanceSetting == null)
            {
                return false;
            }

            // Agents with no jobs are left out of the check; if none have jobs, All over the empty
            // sequence is true, so the method reports true even though no agent is waiting.
            if (agentMaintenanceState.BackupAgentMaintenanceSetting.Where(w => w.Value.JobCompletionPairs.Count > 0).All(x => IsBackupAgentWaitingStale(x.Value)))
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "All Backup Agents are Stale waiting for job");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the Lowest Maintenance Status from the List of BackupAgentMaintenanceSettings
        /// </summary>
        /// <param name="maintenanceRoutineId">The MaintenanceRoutineId to Retrieve MaintenanceState From</param>
        /// <returns>Returns the Lowest Maintenance Status</returns>
        public MaintenanceStatus RetrieveLowestMaintenanceStatus(string maintenanceRoutineId)
        {
            // Taking syncRoot keeps the heartbeat from changing statuses while they are compared,
            // and this method itself can promote agents to Completed.
            lock (syncRoot)
            {
            try
            {
                // Completed is the starting point when agents exist, so any lower status lowers
                // the result; with no agents the result is Idle.
                MaintenanceStatus maintenanceStatus = agentMaintenanceState.BackupAgentMaintenanceSetting.Any() ? MaintenanceStatus.Completed : MaintenanceStatus.Idle;
                bool hasSeenRunning = false;

                foreach (var keyValuePair in agentMaintenanceState.BackupAgentMaintenanceSetting)
                {
                    var backupAgentMaintenanceSetting = keyValuePair.Value;

                    if (backupAgentMaintenanceSetting.MaintenanceStatus == MaintenanceStatus.Running)
                    {
                        hasSeenRunning = true;
                    }

                    // A Waiting agent with no jobs to wait for is promoted to Completed in the
                    // stored state before the comparison; that change is saved by the next
                    // SerializeState.
                    if (backupAgentMaintenanceSetting.MaintenanceStatus == MaintenanceStatus.Waiting)
                    {
                        if (backupAgentMaintenanceSetting.JobCompletionPairs == null || backupAgentMaintenanceSetting.JobCompletionPairs.Count == 0)
                        {
                            backupAgentMaintenanceSetting.MaintenanceStatus = MaintenanceStatus.Completed;
                        }
                    }

                    // Statuses are compared by their underlying enum values, so lowest means the
                    // smallest numeric value among all agents.
                    if (Convert.ToInt32(maintenanceStatus) > Convert.ToInt32(backupAgentMaintenanceSetting.MaintenanceStatus))
                    {
                        maintenanceStatus = backupAgentMaintenanceSetting.MaintenanceStatus;
                    }
                }

                // When the minimum is Waiting or any status ordered below it and at least one
                // agent reported Running, Running is returned instead, so a cycle with some agents
                // working is reported as running.
                if (maintenanceStatus <= MaintenanceStatus.Waiting && hasSeenRunning)
                {
                    maintenanceStatus = MaintenanceStatus.Running;
                }

                // The detailed log line needs the stored routine; if that line throws, a shorter
                // message is logged so logging never changes the result.
                try
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Lowest Maintenance Status Retrieved: {maintenanceStatus} for Job {this.agentMaintenanceState.MaintenanceRoutine.JobOperationType}");
                }
                catch
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Lowest Maintenance Status Retrieved: {maintenanceStatus}");
                }

                return maintenanceStatus;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Retrieve the Lowest Maintenance Status", ex);
                throw;
            }
            }
        }

        /// <summary>
        /// Marks One or More JobIds From One BackupAgent As Completed
        /// </summary>
        /// <param name="backupAgentId"></param>
        /// <param name="jobIds"></param>
        public void MaintenanceJobCompleted(string backupAgentId, List<string> jobIds)
        {
            // Marks job ids under syncRoot so the heartbeat does not save a half-updated set of
            // flags.
            lock (syncRoot)
            {
                try
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Attempting to Mark Maintenance Jobs as Completed");

                    // Calls with no agent id or no job ids change nothing, but the finally block
                    // still saves.
                    if (string.IsNullOrWhiteSpace(backupAgentId) || jobIds == null || !jobIds.Any())
                    {
                        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "One or more Parameters are Invalid");
                        return;
                    }

                    // Ids for an agent that is not recorded are ignored, for example after a
                    // cancel already removed it.
                    if (!agentMaintenanceState.BackupAgentMaintenanceSetting.ContainsKey(backupAgentId))
                    {
                        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Could not find Maintenance Setting for BackupAgentId: " + backupAgentId);
                        return;
                    }

                    BackupAgentMaintenanceSetting backupAgentMaintenanceSetting = agentMaintenanceState.BackupAgentMaintenanceSetting[backupAgentId];

                    foreach (var jobId in jobIds)
                    {
                        // Unknown job ids are skipped one by one, and the remaining known ids in
                        // the same call are still marked.
                        if (!backupAgentMaintenanceSetting.JobCompletionPairs.ContainsKey(jobId))
                        {
                            this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Could not find Maintenance JobId: " + jobId + " for BackupAgentId: " + backupAgentId);
                            continue;
                        }

                        backupAgentMaintenanceSetting.JobCompletionPairs[jobId] = true;
                    }

                    // Once every job flag is true the agent becomes Completed; LastStatusChange is
                    // not updated here, so the timed checks keep the earlier timestamp.
                    if (backupAgentMaintenanceSetting.JobCompletionPairs.All(a => a.Value))
                    {
                        backupAgentMaintenanceSetting.MaintenanceStatus = MaintenanceStatus.Completed;

                        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "All Maintenance Jobs have been marked as Completed for BackupAgentId: " + backupAgentId);
                    }
                    else
                    {
                        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"{jobIds.Count} Maintenance Jobs have been marked as Completed for BackupAgentId: {backupAgentId}");
                    }
                }
                catch (Exception ex)
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Mark one or more Maintenance Jobs as Completed", ex);
                    throw;
                }
                finally
                {
                    // Saves on every path, including the early returns and when the update throws.
                    SerializeState();
                }
            }
        }

        /// <summary>
        /// Aborts the Agent in Maintenance Mode and all Backup Agents Currently in Maintenance Mode
        /// </summary>
        /// <param name="maintenanceRoutineId">The Maintenance Routine that initiated Maintenance Mode</param>
        /// <returns>Returns True on Success, False on Failure</returns>
        public bool AbortMaintenanceMode(string maintenanceRoutineId, bool manual = false)
        {
            // The lock makes concurrent aborts run one after another.
            lock (syncRoot)
            {
                // A reentrant call on the same thread, for example from an onAbort callback,
                // passes the lock and returns true straight away instead of aborting twice.
                if (abortInProgress)
                {
                    return true;
                }

                try
                {
                    abortInProgress = true;

                    // Callbacks run before the routine id is checked, so a manual abort notifies
                    // listeners even when it then returns false; they run while syncRoot is held.
                    if (manual)
                    {
                        onAbort?.Invoke();
                    }

                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Attempting to Abort Maintenance Mode");

                    // An id that does not match the stored routine ends the call with false, but
                    // the finally block still clears the flag and saves.
                    if (this.agentMaintenanceState == null || maintenanceRoutineId != this.agentMaintenanceState.MaintenanceRoutine.Id)
                    {
                        return false;
                    }

                    bool abortSucceeded = true;

                    foreach (var backupAgentPair in agentMaintenanceState.BackupAgentMaintenanceSetting)
                    {
                        IServiceConnectionDetails connection;

                        try
                        {
                            connection = connectionManager.GetConnectionByManagedByBackupAgentId(backupAgentPair.Key);

                            // An agent the connection manager no longer knows is marked Completed
                            // and does not count as a failed abort.
                            if (connection == null)
                            {
                                logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"BackupAgentId: {backupAgentPair.Key} no longer in connection manager. marks as done.");
                                backupAgentPair.Value.MaintenanceStatus = MaintenanceStatus.Completed;
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                            logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"BackupAgentId: {backupAgentPair.Key} no longer in connection manager. marks as done.");
                            backupAgentPair.Value.MaintenanceStatus = MaintenanceStatus.Completed;
                            continue;
                        }


                        try
                        {
                            this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Calling abort to BackupAgentId: {backupAgentPair.Key}");

                            ServiceReturn<MaintenanceStatus> abortMaintenanceResult = null;
                            // Each agent is sent the routine's job operation type and every job id
                            // recorded for it, done or not.
                            this.backupAgentProxyHelper.OpenConnection(connection, proxy => abortMaintenanceResult = proxy.AbortMaintenanceMode(this.agentMaintenanceState.MaintenanceRoutine.JobOperationType, backupAgentPair.Value.JobCompletionPairs.Select(s => s.Key).ToList()));

                            // A missing or failed reply makes the overall result false but does
                            // not stop the loop from trying the remaining agents.
                            if (abortMaintenanceResult == null || abortMaintenanceResult.ReturnResult != ServiceReturnResult.Succeeded)
                            {
                                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Could not abort Maintenance Mode for BackupAgentId: {backupAgentPair.Key}");
                                abortSucceeded = false;
                            }

                            // The status only ever moves to a higher enum value here, so an abort
                            // reply never lowers an agent that is already further along.
                            if (abortMaintenanceResult != null && backupAgentPair.Value.MaintenanceStatus < abortMaintenanceResult.ReturnData)
                            {
                                backupAgentPair.Value.MaintenanceStatus = abortMaintenanceResult.ReturnData;
                            }
                        }
                        catch (EndpointNotFoundException)
                        {
                            this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Failed to Send Abort to  BA {backupAgentPair.Key} Heartbeat. End Point not found");

                            //check if BA that cannot be reached is done. if so mark as done.
                            if (!backupAgentPair.Value.JobCompletionPairs.Any() || (backupAgentPair.Value.JobCompletionPairs.All(x => x.Value) || backupAgentPair.Value.IsStale()))
                            {
                                if (backupAgentPair.Value.MaintenanceStatus != MaintenanceStatus.Completed)
                                {
                                    backupAgentPair.Value.LastStatusChange = DateTime.UtcNow;
                                    backupAgentPair.Value.MaintenanceStatus = MaintenanceStatus.Completed;
                                }
                            }
                            else
                            {
                                // An unreachable agent that still has unfinished jobs counts as a
                                // failed abort.
                                abortSucceeded = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any other error for one agent marks the abort as failed and
                            // continues with the next agent.
                            abortSucceeded = false;

                            this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Abort for Maintenance Mode", ex);
                        }
                    }

                    return abortSucceeded;
                }
                catch (Exception ex)
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Abort for Maintenance Mode", ex);

                    return false;
                }
                finally
                {
                    // Clearing the flag in finally lets the next abort run even after an
                    // exception; the state is saved whatever the outcome.
                    abortInProgress = false;
                    SerializeState();
                }
            }
        }

        /// <summary>
        /// Cancels Maintenance mode on BA's
        /// </summary>
        /// <param name="maintenanceRoutineId"></param>
        /// <returns></returns>
        public bool CancelMaintenanceMode(string maintenanceRoutineId)
        {
            // Ends the cycle only when the agents report being finished; otherwise nothing is sent
            // to them.
            lock (syncRoot)
            {
                try
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Attempting to Cancel Maintenance Mode");

                    // RetrieveLowestMaintenanceStatus may first promote jobless Waiting agents to
                    // Completed, which can be what lets the cancel go ahead.
                    if (RetrieveLowestMaintenanceStatus(maintenanceRoutineId) != MaintenanceStatus.Completed)
                    {
                        return false;
                    }

                    return CancelMaintenanceMode();
                }
                catch (Exception ex)
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Prepare for Maintenance Mode", ex);

                    return false;
                }
            }
        }

        /// <summary>
        /// Cancels Maintenance mode on BA's
        /// </summary>
        private bool CancelMaintenanceMode()
        {
            // Sends cancel to every recorded agent without checking their status first, then
            // either resets the whole cycle or keeps only the agents that could not be cancelled.
            lock (syncRoot)
            {
                try
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Skipped Check to Cancel Maintenance Mode");

                    // Finished agent ids are gathered here and removed only after the loop,
                    // because removing entries from the dictionary while it is being enumerated
                    // would throw.
                    var doneBackupAgents = new List<string>();

                    if (this.agentMaintenanceState?.MaintenanceRoutine != null)
                    {
                        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Agent Maintenance State Job Operation Type: {this.agentMaintenanceState.MaintenanceRoutine.JobOperationType}");
                    }

                    foreach (var keyValuePair in agentMaintenanceState.BackupAgentMaintenanceSetting)
                    {
                        IServiceConnectionDetails connection;

                        try
                        {
                            connection = connectionManager.GetConnectionByManagedByBackupAgentId(keyValuePair.Key);

                            // An agent the connection manager no longer knows counts as done,
                            // since there is nothing left to cancel on it.
                            if (connection == null)
                            {
                                logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"BackupAgentId: {keyValuePair.Key} no longer in connection manager. marks as done.");
                                doneBackupAgents.Add(keyValuePair.Key);
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                            logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"BackupAgentId: {keyValuePair.Key} no longer in connection manager. marks as done.");
                            doneBackupAgents.Add(keyValuePair.Key);
                            continue;
                        }


                        try
                        {
                            ServiceReturn cancelMaintenanceResult = null;
                            // The cancel request carries only the routine's job operation type.
                            this.backupAgentProxyHelper.OpenConnection(connection, proxy => cancelMaintenanceResult = proxy.CancelMaintenenceMode(this.agentMaintenanceState.MaintenanceRoutine.JobOperationType));

                            // A missing or failed reply leaves the agent recorded so a later
                            // cancel can try it again.
                            if (cancelMaintenanceResult == null || cancelMaintenanceResult.ReturnResult != ServiceReturnResult.Succeeded)
                            {
                                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Could not Cancel Maintenance Mode for BackupAgentId: {keyValuePair.Key}");
                                continue;
                            }

                            doneBackupAgents.Add(keyValuePair.Key);
                        }
                        catch (EndpointNotFoundException)
                        {
                            // An unreachable agent counts as done only when its IsStale check
                            // passes; otherwise it stays recorded.
                            if (keyValuePair.Value.IsStale())
                            {
                                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Target Backup Agent [{keyValuePair.Key}] is down. Mark as done Ignoring ");
                                doneBackupAgents.Add(keyValuePair.Key);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Prepare for Maintenance Mode", ex);
                        }
                    }

                    // Comparing counts works because each agent is added to the done list at most
                    // once; an empty dictionary gives 0 equals 0 and is treated as all done.
                    bool allDone = doneBackupAgents.Count() == agentMaintenanceState.BackupAgentMaintenanceSetting.Count;

                    if (allDone)
                    {
                        // Full reset: polling stops, the file is deleted and a fresh empty state
                        // replaces the old one, so the next prepare starts a new cycle.
                        StopHeartbeat();
                        DeleteSerializedState();
                        agentMaintenanceState = new AgentMaintenanceState();
                        logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Maintenance Mode Finished");
                    }
                    else
                    {
                        // Partial result: done agents are dropped so later heartbeats and cancels
                        // deal only with the remaining ones, and the heartbeat keeps running.
                        foreach (var backupAgentId in doneBackupAgents)
                        {
                            if (agentMaintenanceState.BackupAgentMaintenanceSetting.ContainsKey(backupAgentId))
                            {
                                agentMaintenanceState.BackupAgentMaintenanceSetting.Remove(backupAgentId);
                            }
                        }

                        //Serialize after removing done backup agents
                        logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Maintenance Mode Could not be Cancelled");
                        // Saves the reduced agent set so a restart does not bring back agents that
                        // were already cancelled.
                        SerializeState();
                    }

                    return allDone;
                }
                catch (Exception ex)
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Prepare for Maintenance Mode", ex);

                    return false;
                }
            }
        }

        /// <summary>
        /// Updates the Maintenance Status for a Backup Agent
        /// </summary>
        /// <param name="backupAgentId">The ID of the Backup Agent to Update</param>
        /// <param name="maintenanceStatus">The New Status of the Backup Agent</param>
        public void UpdateBackupAgentMaintenanceStatus(string backupAgentId, MaintenanceStatus maintenanceStatus)
        {
            lock (syncRoot)
            {
                try
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Attempting to Update Backup Agent {backupAgentId} Maintenance Status to {maintenanceStatus}");

                    if (this.agentMaintenanceState?.MaintenanceRoutine != null)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Job Operation Type is {agentMaintenanceState.MaintenanceRoutine.JobOperationType}");
                    }

                    // A blank id changes nothing, but the finally block still saves.
                    if (string.IsNullOrWhiteSpace(backupAgentId))
                    {
                        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "One or more Parameters are Invalid");
                        return;
                    }

                    // Updates for agents that are not recorded are ignored rather than creating a
                    // new entry.
                    if (!agentMaintenanceState.BackupAgentMaintenanceSetting.ContainsKey(backupAgentId))
                    {
                        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Could not find Maintenance Setting for BackupAgentId: " + backupAgentId);
                        return;
                    }

                    // LastStatusChange is updated only on a real change, so the TTL checks count
                    // from the time the agent entered its current status.
                    if (agentMaintenanceState.BackupAgentMaintenanceSetting[backupAgentId].MaintenanceStatus != maintenanceStatus)
                    {
                        agentMaintenanceState.BackupAgentMaintenanceSetting[backupAgentId].LastStatusChange = DateTime.UtcNow;
                    }

                    // Applied even when equal to the current status, which has no effect beyond
                    // the timestamp rule above.
                    agentMaintenanceState.BackupAgentMaintenanceSetting[backupAgentId].MaintenanceStatus = maintenanceStatus;

                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Updated MaintenanceStatus for BackupAgentId: " + backupAgentId);
                }
                catch (Exception ex)
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Update MaintenanceStatus for Backup Agent", ex);
                    throw;
                }
                finally
                {
                    // Saves on every path, including the early returns and when the update throws.
                    SerializeState();
                }
            }
        }

        #endregion Prepare, Abort and Cancel

        #region Public Methods

        /// <summary>
        /// Returns false when no routine is stored, so callers can use it as the check that
        /// maintenance for a given operation type is in progress.
        /// </summary>
        public bool IsCurrentMaintenanceJobOperationType(JobOperationType jobOperationType)
        {
            return this.agentMaintenanceState.MaintenanceRoutine != null &&
                this.agentMaintenanceState.MaintenanceRoutine.JobOperationType == jobOperationType;
        }

        /// <summary>
        /// Callbacks add to the multicast delegate, so registering the same one twice makes it run
        /// twice on a manual abort; there is no way to remove one here.
        /// </summary>
        public void AddAbortCallback(Action abortCallback)
        {
            this.onAbort += abortCallback;
        }

        #endregion
    }
}
