/*
 * Keeps the backup agent's maintenance mode as one in-memory state object, saves it as JSON in the
 * profile's maintenance cache folder whenever its status is raised, and reloads it on
 * construction. PrepareForMaintenanceMode arms maintenance. Callers then feed active and pending
 * job lists to SetMaintenanceStatusByJobList, which moves the status forward as jobs of the
 * maintenance type start and drain. IsOperationAllowed and IsSubOperationAllowed decide which jobs
 * may run at each stage. Status changes can also be pushed to the remote agent, and reset or
 * cancel discard both the state and its file. syncRoot guards the state and syncIoRoot guards the
 * file.
 */
using Lannoto.Base.IO;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Maintenance;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.Maintenance
{
    public class BackupAgentMaintenanceProvider : IBackupAgentMaintenanceProvider
    {
        private readonly ILogProvider logProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper;
        private readonly IConnectionManager connectionManager;
        /// <summary>
        /// Current maintenance state. Reset, cancel and reload replace it with a whole new object
        /// rather than clearing it field by field.
        /// </summary>
        private BackupAgentMaintenanceState backupAgentMaintenanceState;
        /// <summary>
        /// Guards reads and changes of the state. C# lock is re-entrant, so
        /// SetMaintenanceStatusByJobList can call SetMaintenanceStatus, IsOperationAllowed and
        /// ResetMaintenanceMode-style paths that take it again on the same thread.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Guards the state file. It is only acquired while syncRoot is already held or from the
        /// constructor, so the two locks are always taken in the same order.
        /// </summary>
        private readonly object syncIoRoot = new object();

        public BackupAgentMaintenanceProvider(ILogProvider logProvider, IProfileFolderProvider profileFolderProvider, IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper, IConnectionManager connectionManager)
        {
            if (logProvider == null)
                throw new ArgumentNullException("logProvider");
            if (profileFolderProvider == null)
                throw new ArgumentNullException("profileFolderProvider");
            if (agentCustomAuthProxyHelper == null)
                throw new ArgumentNullException("agentCustomAuthProxyHelper");
            if (connectionManager == null)
                throw new ArgumentNullException("connectionManager");
            this.logProvider = logProvider;
            this.profileFolderProvider = profileFolderProvider;
            this.agentCustomAuthProxyHelper = agentCustomAuthProxyHelper;
            this.connectionManager = connectionManager;
            // A default state is set first, so a missing or unreadable file still leaves a usable
            // object; LoadSerializedState only replaces it after a successful parse.
            backupAgentMaintenanceState = new BackupAgentMaintenanceState();
            /*
            *   Load the serialized version of the backup agent maintenance mode
            */
            this.LoadSerializedState();
        }

#region private
        /// <summary>
        /// Writes the current state as JSON to MaintenanceStatePath, replacing the previous file.
        /// Failures are logged and swallowed, so the in-memory state can be ahead of the file
        /// without the caller knowing.
        /// </summary>
        private void SerializeState()
        {
            lock (syncIoRoot)
            {
                try
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Attempting to Serialize State");
                    // Ensure directory Exists
                    if (!FolderOp.Exists(profileFolderProvider.MaintenanceCachePath))
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Maintenance Cache folder Not Found - Creating");
                        // The folder is created before the null check, so it exists even when
                        // nothing gets written.
                        FolderOp.Create(profileFolderProvider.MaintenanceCachePath);
                    }
                    if (backupAgentMaintenanceState == null)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "backupAgentMaintenanceState - IS NULL Ignoring");
                        return; // No point in serialising something that doesn't exist
                    }

                    /*
                    *   Serialize the new version of backupAgentMaintenanceState
                    */
                    string serialized = JsonConvert.SerializeObject(backupAgentMaintenanceState);
                    File.WriteAllText(profileFolderProvider.MaintenanceStatePath, serialized);
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), String.Format("Serialized State Saved with Job type : {0} and Maintenance Status : {1}", backupAgentMaintenanceState.MaintenanceJobType, backupAgentMaintenanceState.MaintenanceStatus));

                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Serialize State", ex);
                }
            }
        }

        /// <summary>
        /// Restores the state written by SerializeState. A missing folder or file leaves the
        /// constructor's default state. A file that deserializes to null, such as the text null or
        /// an empty file, is treated as unusable: a fresh state is used and the file removed. A
        /// read or parse exception also deletes the file and leaves the previous state in place,
        /// because the assignment never ran.
        /// </summary>
        private void LoadSerializedState()
        {
            lock (syncIoRoot)
            {
                try
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Attempting to Load Serialized State");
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

                    string readText = File.ReadAllText(profileFolderProvider.MaintenanceStatePath);
                    backupAgentMaintenanceState = JsonConvert.DeserializeObject<BackupAgentMaintenanceState>(readText);
                    if (backupAgentMaintenanceState == null)
                    {
                        backupAgentMaintenanceState = new BackupAgentMaintenanceState();
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "BackupAgentMaintenanceState was null");
                        // Deleting the useless file stops the next load from hitting it again;
                        // DeleteSerializedState takes syncIoRoot again, which the re-entrant lock
                        // allows.
                        DeleteSerializedState();
                    }
                    else
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Serialized State Loaded");
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), String.Format("Serialized State Loaded with Job Type: {0}", backupAgentMaintenanceState?.MaintenanceJobType));
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed To Load Serialized State", ex);
                    // Removing a corrupt file here means the next start begins from the default
                    // state instead of failing the same way.
                    DeleteSerializedState();
                }
            }
        }

        /// <summary>
        /// Removes the state file when both the folder and the file exist. Absence is not an error,
        /// and failures are only logged.
        /// </summary>
        private void DeleteSerializedState()
        {
            lock (syncIoRoot)
            {
                try
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Attempting to Delete Serialized State");
                    if (!FolderOp.Exists((profileFolderProvider.MaintenanceCachePath)))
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
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Delete Serialized State", ex);
                }
            }
        }
#endregion

        /// <summary>
        /// Arms maintenance for maintenanceJobType. If the status is anything but None, nothing
        /// changes and that status is returned, so the new allowed lists are ignored. Otherwise the
        /// status becomes MaintenancePending and, when currentJobList is given, is evaluated at
        /// once against it as the active jobs, with no pending list and no agent notification.
        /// Example: job type X, allowed [Y], current jobs [one Y job with sub-operation None] gives
        /// MaintenanceWaiting; a running X job keeps it MaintenancePending.
        /// </summary>
        public MaintenanceStatus PrepareForMaintenanceMode(JobOperationType maintenanceJobType, List<JobOperationType> allowedOperations, List<JobSubOperationType> allowedSubOperations, List<Job> currentJobList)
        {
            try
            {
                lock (syncRoot)
                {
                    if (backupAgentMaintenanceState == null)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "backupAgentMaintenanceState is null initialising");
                        backupAgentMaintenanceState = new BackupAgentMaintenanceState();
                    }

                    if (backupAgentMaintenanceState.MaintenanceStatus != MaintenanceStatus.None) return (backupAgentMaintenanceState.MaintenanceStatus);

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), String.Format("Prepare For Maintenance Mode for job type : {0}", maintenanceJobType));
                    this.backupAgentMaintenanceState.AllowedOperations = allowedOperations;
                    this.backupAgentMaintenanceState.AllowedSubOperations = allowedSubOperations;
                    this.backupAgentMaintenanceState.MaintenanceJobType = maintenanceJobType;
                    this.backupAgentMaintenanceState.MaintenanceStatus = MaintenanceStatus.MaintenancePending;
                    if (currentJobList != null)
                    {
                        SetMaintenanceStatusByJobList(currentJobList, null, false);
                    }
                    // Saves again because SetMaintenanceStatusByJobList saves only when it raises
                    // the status, so the Pending state with its allowed lists always reaches disk.
                    this.SerializeState();

                    return backupAgentMaintenanceState.MaintenanceStatus;
                }
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                // Logs and rethrows so the caller still sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Replaces the state with a freshly constructed one whatever its status, and deletes the
        /// file so a restart does not restore it.
        /// </summary>
        public void ResetMaintenanceMode()
        {
            try
            {
                lock (syncRoot)
                {
                    this.backupAgentMaintenanceState = new BackupAgentMaintenanceState();
                    this.DeleteSerializedState();
                }
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                throw;
            }
        }

        /// <summary>
        /// Clears maintenance only when maintenanceJobType matches the operation being maintained,
        /// so a cancel for another operation cannot end this one; a mismatch is logged and ignored.
        /// </summary>
        public void CancelMaintenanceMode(JobOperationType maintenanceJobType)
        {
            try
            {
                lock (syncRoot)
                {
                    if (maintenanceJobType != this.backupAgentMaintenanceState.MaintenanceJobType)
                    {
                        this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Cancel {0} didn't match the current job type {1} with status {2}", maintenanceJobType, this.backupAgentMaintenanceState.MaintenanceJobType, this.backupAgentMaintenanceState.MaintenanceStatus));
                        return;
                    }
                    this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("MaintenanceJobType matched {0} with status {1}", this.backupAgentMaintenanceState.MaintenanceJobType, this.backupAgentMaintenanceState.MaintenanceStatus));
                    this.backupAgentMaintenanceState = new BackupAgentMaintenanceState();
                    this.DeleteSerializedState();
                }
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                throw;
            }

        }

        /// <summary>
        /// Raises the status and saves it, optionally also telling the remote agent. The check
        /// compares enum integer values, so any value not greater than the current one is ignored
        /// entirely: nothing is saved and the agent is not told, even with updateAgent true.
        /// Requesting the current status again is therefore a no-op.
        /// </summary>
        public void SetMaintenanceStatus(MaintenanceStatus maintenanceStatus, bool updateAgent = false)
        {
            try
            {
                lock (syncRoot)
                {
                    if (Convert.ToInt32(backupAgentMaintenanceState.MaintenanceStatus) >= Convert.ToInt32(maintenanceStatus)) return;
                    backupAgentMaintenanceState.MaintenanceStatus = maintenanceStatus;
                    this.SerializeState();
                }

                // When called directly, the agent call runs after syncRoot is released. When
                // reached from SetMaintenanceStatusByJobList, it still runs under that method's
                // lock.
                if (updateAgent == false) return;
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Sending new Maintenance Status {maintenanceStatus} to Agent");
                if (backupAgentMaintenanceState != null) this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Backup agent maintenance state: {backupAgentMaintenanceState.MaintenanceJobType}");
                try
                {
                    var connectionDetails = connectionManager.GetDefaultConnectionDetails(Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.Windows);
                    // Agent failures are logged and swallowed below. The local status is already
                    // raised and saved, so local and remote can disagree until a later update.
                    this.agentCustomAuthProxyHelper.OpenConnection(connectionDetails, proxy => { proxy.UpdateBackupAgentMaintenanceStatus(connectionManager.GetBackupAgentId(), maintenanceStatus); }, timeoutType: ServiceTimeoutType.Extended);
                }
                catch (Exception ex)
                {
                    this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                }
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                throw;
            }

        }

        /// <summary>
        /// Reads without taking syncRoot, so a change in progress on another thread may or may not
        /// be seen.
        /// </summary>
        public MaintenanceStatus RetrieveMaintenanceStatus()
        {
            try
            {
                return this.backupAgentMaintenanceState.MaintenanceStatus;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                throw;
            }

        }

        /// <summary>
        /// Decides whether a job of this operation type may run. With status None everything runs.
        /// While pending, the maintenance operation itself is held back, and others run only if
        /// listed in AllowedOperations. From waiting onward, the maintenance operation runs and
        /// others still need listing. Example: maintenance X, allowed [Y]: Z is refused in every
        /// maintenance status, while X is refused only while pending. A status not in the switch is
        /// refused.
        /// </summary>
        public bool IsOperationAllowed(JobOperationType jobOperationType)
        {
            lock (syncRoot)
            {
                try
                {
                    switch (backupAgentMaintenanceState.MaintenanceStatus)
                    {
                        case MaintenanceStatus.None:
                            return true;

                        case MaintenanceStatus.MaintenancePending:
                            if (this.backupAgentMaintenanceState.MaintenanceJobType == jobOperationType) return false;
                            return backupAgentMaintenanceState.AllowedOperations.Count > 0 && backupAgentMaintenanceState.AllowedOperations.Contains(jobOperationType);
                        case MaintenanceStatus.MaintenanceWaiting:
                        case MaintenanceStatus.MaintenanceExecuting:
                            if (this.backupAgentMaintenanceState.MaintenanceJobType == jobOperationType) return true;
                            return backupAgentMaintenanceState.AllowedOperations.Count > 0 && backupAgentMaintenanceState.AllowedOperations.Contains(jobOperationType);
                        case MaintenanceStatus.MaintenanceCompleting:
                        case MaintenanceStatus.MaintenanceCompleted:
                            if (this.backupAgentMaintenanceState.MaintenanceJobType == jobOperationType) return true;
                            return backupAgentMaintenanceState.AllowedOperations.Count > 0 && backupAgentMaintenanceState.AllowedOperations.Contains(jobOperationType);

                    }
                    return false;
                }
                catch (Exception ex)
                {
                    this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Sub-operations are checked only against AllowedSubOperations, whatever the maintenance
        /// status or job type. JobSubOperationType.None always passes, so jobs without a
        /// sub-operation are judged on their operation alone.
        /// </summary>
        public bool IsSubOperationAllowed(JobSubOperationType jobSubOperationType)
        {
            lock (syncRoot)
            {
                try
                {
                    switch (backupAgentMaintenanceState.MaintenanceStatus)
                    {
                        case MaintenanceStatus.None:
                            return true;

                        case MaintenanceStatus.MaintenancePending:
                        case MaintenanceStatus.MaintenanceWaiting:
                        case MaintenanceStatus.MaintenanceExecuting:
                        case MaintenanceStatus.MaintenanceCompleting:
                        case MaintenanceStatus.MaintenanceCompleted:
                            return jobSubOperationType == JobSubOperationType.None || backupAgentMaintenanceState.AllowedSubOperations.Contains(jobSubOperationType);

                    }
                    return false;
                }
                catch (Exception ex)
                {
                    this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// A job runs only if both its operation and its sub-operation pass. Each check takes
        /// syncRoot separately, so the state could change between them.
        /// </summary>
        public bool IsOperationAllowed(JobType jobType)
        {
            return (IsOperationAllowed(jobType.OperationType) && IsSubOperationAllowed(jobType.SubOperationType));
        }

        public bool IsCurrentMaintenanceJobOperationType(JobOperationType jobOperationType)
        {
            return (this.backupAgentMaintenanceState.MaintenanceJobType == jobOperationType);
        }

        public JobOperationType GetCurrentMaintenanceJobOperationType()
        {
            return this.backupAgentMaintenanceState.MaintenanceJobType;
        }

        /// <summary>
        /// Advances the status from the job queues. Pending moves to Waiting once
        /// IsOperationAllowed refuses no active job, which means no job of the maintenance type and
        /// no unlisted operation; an empty active list qualifies at once. Waiting moves to
        /// Executing when any active or pending job has the maintenance type. Executing or
        /// Completing move to Completed once neither list has one. None and Completed are left
        /// alone. activeJobs must not be null, while a null pendingJobs means none pending.
        /// </summary>
        public void SetMaintenanceStatusByJobList(List<Job> activeJobs, List<Job> pendingJobs, bool updateAgent = false)
        {
            lock (syncRoot)
            {
                MaintenanceStatus status = RetrieveMaintenanceStatus();
                // The status is read once before the switch, so each call takes at most one step,
                // for example Pending to Waiting but not on to Executing.
                switch (status)
                {

                    case MaintenanceStatus.MaintenancePending:
                        {
                            // A null result from FirstOrDefault means no active job is refused;
                            // each IsOperationAllowed call re-enters syncRoot.
                            if (activeJobs.FirstOrDefault(job => IsOperationAllowed(job.JobType) == false) == null)
                            {
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Setting Backup Agent To Waiting. Number of Items in Queues {0}", activeJobs.Count));
                                this.SetMaintenanceStatus(MaintenanceStatus.MaintenanceWaiting, updateAgent: updateAgent);
                            }
                            break;
                        }
                    case MaintenanceStatus.MaintenanceWaiting:
                        {
                            // Example: Waiting with maintenance X, active [Y], pending [X] gives
                            // active false and pending true, so the status moves to Executing.
                            bool active = activeJobs.FirstOrDefault(job => IsCurrentMaintenanceJobOperationType(job.JobType.OperationType)) != null;
                            bool pending = pendingJobs != null && pendingJobs.FirstOrDefault(job => IsCurrentMaintenanceJobOperationType(job.JobType.OperationType)) != null;
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(), String.Format("BA Active: {0} & Pending {1}", active, pending));
                            if (active || pending)
                            {
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Setting BA From Waiting To Executing. Number of Items in Active Queues {0} & Pending {1}", activeJobs.Count, (pendingJobs == null ? "null" : pendingJobs.Count.ToString())));
                                this.SetMaintenanceStatus(MaintenanceStatus.MaintenanceExecuting, updateAgent: updateAgent);
                            }
                            break;
                        }
                    case MaintenanceStatus.MaintenanceExecuting:
                    case MaintenanceStatus.MaintenanceCompleting:
                        {
                            // Here the flags are inverted: true means no job of the maintenance
                            // type remains in that list, and a null pending list counts as empty.
                            bool active = activeJobs.FirstOrDefault(job => IsCurrentMaintenanceJobOperationType(job.JobType.OperationType)) == null;
                            bool pending = pendingJobs == null || pendingJobs.FirstOrDefault(job => IsCurrentMaintenanceJobOperationType(job.JobType.OperationType)) == null;
                            if (active && pending)
                            {
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Setting Backup Agent To Completed. Number of Items in Active Queues {0} & Pending {1}", activeJobs.Count, (pendingJobs == null ? 0 : pendingJobs?.Count)));
                                this.SetMaintenanceStatus(MaintenanceStatus.MaintenanceCompleted, updateAgent: updateAgent);
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Asks the remote agent when it can. A local status of None answers false without
        /// contacting the agent. Otherwise the agent's routine status is fetched: None there clears
        /// the local state and file and gives false, anything else gives true. A missing or
        /// unsuccessful reply falls back to the local status, and an exception gives true. syncRoot
        /// is held across the remote call, so other state operations wait for it.
        /// </summary>
        public bool IsAgentInMaintenanceMode()
        {
            lock (syncRoot)
            {
                try
                {
                    if(this.backupAgentMaintenanceState == null || this.backupAgentMaintenanceState.MaintenanceStatus == MaintenanceStatus.None)
                    {
                        return false;
                    }

                    var connectionDetails = connectionManager.GetDefaultConnectionDetails(Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.Windows);
                    // Without a default Windows connection the answer is false, even though local
                    // maintenance is set.
                    if (connectionDetails == null) return false;
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Checking if Agent is in Maintenance Mode {this.backupAgentMaintenanceState.MaintenanceStatus}");
                    ServiceReturn<MaintenanceStatus> maintenanceRoutineStatus = null;
                    this.agentCustomAuthProxyHelper.OpenConnection(connectionDetails, proxy =>
                    {
                        string backupAgentId = connectionManager.GetBackupAgentId();
                        maintenanceRoutineStatus = proxy.GetAgentMaintenanceRoutineStatus(backupAgentId);
                    }, timeoutType: ServiceTimeoutType.Extended);

                    if (maintenanceRoutineStatus?.ReturnResult == ServiceReturnResult.Success)
                    {
                        if (maintenanceRoutineStatus.ReturnData == MaintenanceStatus.None)
                        {
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Agent is no longer in Maintenance Mode clearing local");
                            // ResetMaintenanceMode re-enters syncRoot, which is allowed on the
                            // same thread.
                            this.ResetMaintenanceMode();
                            return false;
                        }
                        else
                        {
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Agent is still in Maintenance Mode: {maintenanceRoutineStatus.ReturnData}.");
                            return true;

                        }
                    }
                    else {
                        return (int)this.backupAgentMaintenanceState.MaintenanceStatus > (int)MaintenanceStatus.None;
                    }

                }
                catch (Exception ex)
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                }
            }
            // Reached only through the catch, since every path in the try returns: when the state
            // cannot be confirmed, the agent is treated as still in maintenance.
            return true;
        }
    }
}
