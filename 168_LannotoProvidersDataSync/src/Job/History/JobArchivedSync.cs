/*
 * Sends job-history data (latest archived job lookups, error messages, completed jobs and failed
 * jobs) to a remote agent service and keeps the local job cache, error repository and
 * configuration database in step with the result. Each operation gets the default Windows
 * connection details from the connection manager, opens a proxy through the custom-auth proxy
 * helper and makes one service call inside its callback, capturing the result in a local variable.
 * A successful call removes the sent items from the local caches and, for the job calls, upserts
 * any reset flags returned by the service. A failed call can put items back into those caches,
 * depending on a flag the caller passes. The three write operations run on Task.Factory.StartNew
 * and log most exceptions rather than raising them, while GetLastSuccessfulBackup runs
 * synchronously and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.DataSync.History;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.HistoryCache;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Mappers.Job;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Services.Agent.CustomAuth.Proxy;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using ResetFlag = Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag;

namespace Lannoto.Providers.Data.Sync.Job.History
{
    public class JobArchivedSync : IJobArchivedSync
    {
        private readonly IConnectionManager connectionManager;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Local job cache: failed syncs write jobs back here with Update, and successful syncs
        /// remove them by job ID.
        /// </summary>
        private readonly IJobCache archivedJobProvider;
        /// <summary>
        /// Local store of error messages, inserted one at a time and deleted in bulk by Guid.
        /// </summary>
        private readonly IErrorRepositoryProvider errorRepositoryProvider;
        /// <summary>
        /// OpenConnection takes connection details and a callback that receives the service proxy;
        /// every remote call in this class is made inside such a callback.
        /// </summary>
        private readonly IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper;
        /// <summary>
        /// Configuration database, used only to upsert the reset flags that the job sync calls
        /// return.
        /// </summary>
        private readonly IDatabaseProvider<IConfigurationUow> configProvider;

        /// <summary>
        /// Each dependency is checked before any is stored, so the first null argument found throws
        /// ArgumentNullException naming that parameter.
        /// </summary>
        public JobArchivedSync(
            ILogProvider logProvider,
            IJobCache archivedJobProvider,
            IErrorRepositoryProvider errorRepositoryProvider,
            IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper,
            IConnectionManager connectionManager,
            IDatabaseProvider<IConfigurationUow> configProvider)
        {
            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            if (archivedJobProvider == null)
            {
                throw new ArgumentNullException("archivedJobProvider");
            }

            if (errorRepositoryProvider == null)
            {
                throw new ArgumentNullException("errorRepositoryProvider");
            }

            if (agentCustomAuthProxyHelper == null)
            {
                throw new ArgumentNullException("agentCustomAuthProxyHelper");
            }

            if (connectionManager == null)
            {
                throw new ArgumentNullException(nameof(connectionManager));
            }

            if (configProvider == null)
            {
                throw new ArgumentNullException(nameof(configProvider));
            }

            this.logProvider = logProvider;
            this.archivedJobProvider = archivedJobProvider;
            this.errorRepositoryProvider = errorRepositoryProvider;
            this.agentCustomAuthProxyHelper = agentCustomAuthProxyHelper;
            this.connectionManager = connectionManager;
            this.configProvider = configProvider;
        }

        /// <summary>
        /// Asks the service for the latest archived job of one VM by sending a one-item identifier
        /// list. Returns null when no connection details are available, and otherwise the single
        /// returned entry, or null if the returned list is empty.
        /// </summary>
        public ArchivedJob GetLastSuccessfulBackup(ClusterVmIdentifier clusterVmIdentifier)
        {
            try
            {
                ServiceReturn<List<ArchivedJob>> syncResult = null;

                var connectionDetails = connectionManager.GetDefaultConnectionDetails(HostOperatingSystemType.Windows);
                if (connectionDetails == null)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name), "Connection Details is null");
                    return null;
                }

                // syncResult is captured by the callback and set inside it; if the callback does
                // not run, it stays null and the check below treats that as a failure.
                agentCustomAuthProxyHelper.OpenConnection(connectionDetails, proxy =>
                {
                    syncResult = proxy.GetLatestArchivedJobs(new List<ClusterVmIdentifier> { clusterVmIdentifier });
                });

                // A null result makes both ?. comparisons true and throws. A
                // MigratingHistoryToCentral result is let through and reads ReturnData like a
                // success.
                if (syncResult?.ReturnResult != ServiceReturnResult.Success)
                {
                    if (syncResult?.ReturnResult != ServiceReturnResult.MigratingHistoryToCentral)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Failed to Get latest successful backup");
                        // The exception text is a code followed by the cluster ID and VM system
                        // ID, each separated by "|^|".
                        throw new Exception("ALTERR_JOBARCHIVEDSYNC_001|^|" + clusterVmIdentifier.ClusterId + "|^|" + clusterVmIdentifier.VirtualMachineSystemId);
                    }
                }

                // SingleOrDefault returns null for an empty list and throws if the service returns
                // more than one job.
                return syncResult.ReturnData.SingleOrDefault();
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown with throw, which keeps the original stack
                // trace for the caller.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), ex);
                throw;
            }
        }

        /// <summary>
        /// Sends error messages to the service on a background task. A null or empty list returns
        /// at once with no call and no cache change.
        /// </summary>
        public Task AddJobErrors(List<ErrorMessage> errorMessages, bool updateCacheIfFailed)
        {
            return Task.Factory.StartNew(() =>
            {
                if (errorMessages == null || errorMessages.Count == 0)
                {
                    return;
                }

                // Set to true only for a result that is neither Success nor
                // MigratingHistoryToCentral (a null result included) or for an exception; a
                // migrating result counts as success here.
                var saveCache = false;

                try
                {
                    ServiceReturn<List<string>> syncResult = null;

                    var connectionDetails = connectionManager.GetDefaultConnectionDetails(HostOperatingSystemType.Windows);
                    // Without connection details the task ends here, before saveCache is read, so
                    // the messages are neither inserted nor deleted.
                    if (connectionDetails == null)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name), "Connection Details is null");
                        return;
                    }

                    agentCustomAuthProxyHelper.OpenConnection(connectionDetails, proxy =>
                    {
                        syncResult = proxy.SyncErrorHistory(errorMessages);
                    });

                    if (syncResult?.ReturnResult != ServiceReturnResult.Success)
                    {
                        if (syncResult?.ReturnResult != ServiceReturnResult.MigratingHistoryToCentral)
                        {
                            saveCache = true;
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Failed to Send Archived Sync.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    saveCache = true;
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), ex);
                }

                // When the send failed but updateCacheIfFailed is false, neither branch runs and
                // the repository is left unchanged.
                if (saveCache && updateCacheIfFailed)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Saving Error Messages to Database cache");
                    foreach (var errorMessage in errorMessages)
                    {
                        // Each insert has its own try, so one message that cannot be saved is
                        // logged and the remaining messages are still inserted.
                        try
                        {
                            errorRepositoryProvider.Insert(errorMessage);
                        }
                        catch (Exception ex)
                        {
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Error Message could not be saved", ex);
                        }
                    }
                }
                else if (!saveCache)
                {
                    // Runs only when the send succeeded. The messages are removed from the cache by
                    // Guid, so they are not sent again.
                    errorRepositoryProvider.Delete(errorMessages.Select(s => s.Guid).ToList());
                }
            });
        }

        /// <summary>
        /// Reports completed jobs to the service with the agent's backup ID, then deletes the job
        /// IDs the service returns from the local cache and stores its reset flags. On failure the
        /// jobs are written back to the cache only when updateCacheIfFailed is true.
        /// </summary>
        public Task MarkJobsAsCompleted(List<Lannoto.Vmb.SharedContracts.Data.Jobs.Job> jobs, bool updateCacheIfFailed)
        {
            return Task.Factory.StartNew(() =>
            {
                var connectionDetails = connectionManager.GetDefaultConnectionDetails(HostOperatingSystemType.Windows);
                if (connectionDetails == null)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name), "Connection Details is null");
                    return;
                }

                ServiceReturn<JobSyncResult> syncResult = null;
                try
                {
                    var nonInterimJobs = new List<Lannoto.Vmb.SharedContracts.Data.Jobs.Job>();
                    var interimJobValues = new List<InterimJobValues>();

                    foreach (var job in jobs)
                    {
                        // A job is sent in reduced form only when it is an Interim backup whose
                        // result is neither Success nor Running. For example, an Interim backup
                        // that succeeded goes whole into nonInterimJobs, and so does every
                        // non-backup job.
                        if (job.OperationResult is BackupOperationResult operationResult &&
                            operationResult.BackupType == Lannoto.Store.Contracts.CdpBackupType.Interim &&
                            job.OperationResult.JobResult != Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Success &&
                            job.OperationResult.JobResult != Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Running)
                        {
                            interimJobValues.Add(job.ToInterimJobValues(operationResult));
                        }
                        else
                        {
                            nonInterimJobs.Add(job);
                        }
                    }

                    agentCustomAuthProxyHelper.OpenConnection(connectionDetails, proxy =>
                    {
                        // The cast requires the default connection details to be
                        // AgentCustomAuthConnectionDetails, since BackupAgentId is read from that
                        // type.
                        var details = (AgentCustomAuthConnectionDetails)connectionDetails;

                        syncResult = proxy.SyncJobHouseKeepingCompleted(details.BackupAgentId, nonInterimJobs, interimJobValues);
                    });
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name), "Error Syncing Jobs Completed", ex);
                }

                // Failure means no result, a result that is neither Success nor
                // MigratingHistoryToCentral, or a result with no reset flags. A migrating result
                // that carries reset flags takes the success path.
                if (syncResult == null || ((syncResult.ReturnResult != ServiceReturnResult.Success && syncResult.ReturnResult != ServiceReturnResult.MigratingHistoryToCentral) || syncResult.ReturnData.ResetFlags == null))
                {
                    if (updateCacheIfFailed)
                    {
                        foreach (var job in jobs)
                        {
                            // Each job sent is stored again in the local cache, whichever group it
                            // was sent in.
                            archivedJobProvider.Update(job);
                        }
                    }
                    else
                    {
                        // With updateCacheIfFailed false a failed sync changes nothing locally.
                        return;
                    }
                }
                else
                {
                    // Only the job IDs named by the service are deleted, not every job that was
                    // sent.
                    if (syncResult.ReturnData.JobIds.Count > 0)
                    {
                        // One try wraps the whole loop, so the first failed delete stops the rest;
                        // it is logged and the reset flags below are still stored.
                        try
                        {
                            foreach (var jobId in syncResult.ReturnData.JobIds)
                            {
                                archivedJobProvider.DeleteByJobId(jobId);
                            }
                        }
                        catch (Exception ex)
                        {
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Delete By Job Failed", ex);
                        }
                    }

                    try
                    {
                        if (syncResult.ReturnData.ResetFlags != null)
                        {
                            // The context and unit of work are disposed in reverse order when the
                            // block ends.
                            using (var context = configProvider.DbContext)
                            using (var unitOfWork = context.Object.CreateUnitOfWork(false))
                            {
                                // The upserted record holds only the reset flags; every other
                                // section is null.
                                var database = GetForResetFlags(syncResult.ReturnData.ResetFlags);
                                unitOfWork.Loader.Upsert(database);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), ex);
                    }
                }
            });
        }

        /// <summary>
        /// Builds a configuration record whose only filled section is the given reset flags, with
        /// SyncVersionGuid set to Guid.Empty.
        /// </summary>
        private ConfigCacheDatabase GetForResetFlags(List<ResetFlag> resetFlag)
        {
            return new ConfigCacheDatabase
            {
                Globals = null,
                BackupLocationPool = null,
                BackupSchedule = null,
                Cluster = null,
                Host = null,
                License = null,
                MasterEncryptionKey = null,
                ResetFlag = resetFlag,
                SyncVersionGuid = Guid.Empty,
                VirtualMachine = null
            };
        }

        /// <summary>
        /// Sends failed jobs and error messages together in one JobErrorSync request. jobs must not
        /// be null, since its Count is read before any check; errorMessages may be null.
        /// </summary>
        public Task JobFailed(List<Lannoto.Vmb.SharedContracts.Data.Jobs.Job> jobs, List<ErrorMessage> errorMessages, bool saveErrorMessageIfFailed)
        {
            return Task.Factory.StartNew(() =>
            {
                // Returns without any call only when there are no jobs and no messages; either one
                // alone is enough to send.
                if (jobs.Count == 0 && (errorMessages == null || errorMessages.Count == 0))
                {
                    return;
                }

                var connectionDetails = connectionManager.GetDefaultConnectionDetails(HostOperatingSystemType.Windows);
                if (connectionDetails == null)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name), "Connection Details is null");
                    return;
                }

                ServiceReturn<List<ResetFlag>> syncResult = null;

                var nonInterimJobs = new List<Lannoto.Vmb.SharedContracts.Data.Jobs.Job>();
                var interimJobValues = new List<InterimJobValues>();

                foreach (var job in jobs)
                {
                    // Same split as in MarkJobsAsCompleted: Interim backups that are neither
                    // Running nor Success become InterimJobValues, and all other jobs are sent
                    // whole.
                    if (job.OperationResult is BackupOperationResult operationResult &&
                        operationResult.BackupType == Lannoto.Store.Contracts.CdpBackupType.Interim &&
                        job.OperationResult.JobResult != Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Running &&
                        job.OperationResult.JobResult != Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Success)
                    {
                        interimJobValues.Add(job.ToInterimJobValues(operationResult));
                    }
                    else
                    {
                        nonInterimJobs.Add(job);
                    }
                }

                var interimJobFilteredValues = new List<InterimJobValues>();
                var virtualMachinesUsed = new List<string>();

                // Keeps the newest interim entry per VM: entries without TimeStarted are dropped,
                // the rest are ordered newest first, and the first one seen for each
                // VirtualMachineDbId wins. For example, VM a started at times 5 and 7 and VM b at
                // time 3 leaves a at 7 and b at 3.
                foreach (var values in interimJobValues.Where(w => w.TimeStarted.HasValue).OrderByDescending(o => o.TimeStarted.Value).ThenBy(o => o.VirtualMachineDbId))
                {
                    if (!virtualMachinesUsed.Contains(values.VirtualMachineDbId))
                    {
                        virtualMachinesUsed.Add(values.VirtualMachineDbId);
                        interimJobFilteredValues.Add(values);
                    }
                }

                try
                {
                    agentCustomAuthProxyHelper.OpenConnection(connectionDetails, proxy =>
                    {
                        var details = (AgentCustomAuthConnectionDetails)connectionDetails;

                        syncResult = proxy.SyncJobsAfterFailedRequest(details.BackupAgentId, new JobErrorSync
                        {
                            Job = nonInterimJobs,
                            InterimJobs = interimJobFilteredValues,
                            ErrorMessages = errorMessages
                        });
                    });
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().Name, System.Reflection.MethodBase.GetCurrentMethod().Name), "SyncJobsAfterFailedRequest Failed", ex);
                }

                // This check is stricter than in MarkJobsAsCompleted: MigratingHistoryToCentral or
                // missing ReturnData also count as failure. On this path jobs are not written back
                // to the job cache; only messages are reinserted, and only when
                // saveErrorMessageIfFailed is true.
                if (syncResult == null || syncResult.ReturnResult != ServiceReturnResult.Success || syncResult.ReturnData == null)
                {
                    if (errorMessages != null)
                    {
                        if (saveErrorMessageIfFailed)
                        {
                            foreach (var message in errorMessages)
                            {
                                // These inserts have no per-message try, so an exception here ends
                                // the task with the remaining messages unsaved.
                                errorRepositoryProvider.Insert(message);
                            }
                        }
                    }
                    return;
                }

                try
                {
                    if (jobs.Count > 0)
                    {
                        // Every job sent is removed by ID in one call, interim jobs included, even
                        // though only filtered interim values were sent.
                        archivedJobProvider.DeleteByJobId(jobs.Select(s => s.ID).ToList());
                    }

                    if (errorMessages != null && errorMessages.Count > 0)
                    {
                        // The sent messages are removed by Guid so they are not sent again.
                        errorRepositoryProvider.Delete(errorMessages.Select(s => s.Guid).ToList());
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Failed to Clear history cache", ex);

                    // If clearing fails the messages are inserted again when
                    // saveErrorMessageIfFailed is true, even though the service call succeeded.
                    if (errorMessages != null)
                    {
                        if (saveErrorMessageIfFailed)
                        {
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Saving Error Message to Database cache");

                            foreach (var errorMessage in errorMessages)
                            {
                                errorRepositoryProvider.Insert(errorMessage);
                            }
                        }
                    }
                }

                try
                {
                    if (syncResult.ReturnData != null)
                    {
                        // The returned reset flags are upserted as in MarkJobsAsCompleted; a
                        // failure here is only logged.
                        using (var context = configProvider.DbContext)
                        using (var unitOfWork = context.Object.CreateUnitOfWork(false))
                        {
                            var database = GetForResetFlags(syncResult.ReturnData);
                            unitOfWork.Loader.Upsert(database);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), ex);
                }
            });
        }
    }
}
