/*
 * Static helpers used around the life of a job: marking a finished job complete, recording a job
 * that failed before it ran, setting a virtual machine's state status, and asking a remote service
 * whether another host is already working on the same machine. MarkJobAsCompleted runs three steps
 * in order: it updates the scheduler's state for the job, queues a retry copy when the job was
 * postponed for a known reason, and marks the job completed through the archived-job sync. Each of
 * those steps traces and swallows its own exceptions, so a failure in one does not stop the next.
 * MarkJobAsFailedBeforeProcessingIt fills gaps in the caller's error messages from the job, then
 * either deletes the records of invalid CDP backups or stores the job as a skipped failure. No
 * state is held between calls; every service is passed in by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Scheduler;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataSync.History;
using Lannoto.Contracts.Interfaces.HistoryCache;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Base.Errors;
using Lannoto.Contracts.Data.Services;
using Lannoto.Store.Contracts;

namespace Lannoto.Management.Job.Handler
{
    /// <summary>
    /// Common housekeeping for completed job handlers
    /// </summary>
    public static class BackupAgentJobHouseKeeping
    {
        /// <summary>
        /// A job counts as a state job only when it has a cluster id or a virtual machine system id
        /// and was triggered by Mesh or a scheduled backup; SetJobStatus ignores all other jobs.
        /// </summary>
        private static bool IsStateJob(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            // Both ids must be blank to reject the job, so one id is enough: ClusterId "" with
            // VirtualMachineSystemId "vm1" goes on to the trigger check.
            if (string.IsNullOrWhiteSpace(job.ClusterId) && string.IsNullOrWhiteSpace(job.VirtualMachineSystemId))
            {
                return false;
            }
            return job.TriggerType == TriggerType.Mesh || job.TriggerType == TriggerType.ScheduledBackup;
        }

        /// <summary>
        /// Checks if there is a scheduled/active backup job for a machine on another host over MESH (primarily).
        /// Note: its safe to assume this is only made against servertype hosts as other types should not have multiple hosts managing.  
        /// </summary>
        /// <param name="jobScheduler"></param>
        /// <param name="logProvider"></param>
        /// <param name="agentCustomAuthProxyHelper"></param>
        /// <param name="connectionManager"></param>
        /// <param name="clusterId"></param>
        /// <param name="virtualMachineSystemId"></param>
        /// <param name="hostId"></param>
        /// <param name="jobType"></param>
        /// <param name="hostType"></param>
        /// <returns></returns>
        public static bool HasActvityOnAnotherHost(IJobScheduler jobScheduler,
                                                   ILogProvider logProvider,
                                                   IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper,
                                                   IConnectionManager connectionManager,
                                                   string clusterId,
                                                   string virtualMachineSystemId,
                                                   string hostId,
                                                   JobType jobType,
                                                   HostType hostType)
        {
            // Any exception, including one from the remote call, is traced and the method falls
            // through to return false, so an error reads as "no activity elsewhere".
            try
            {
                // Without both a cluster id and a machine id there is no machine to ask about.
                if (!string.IsNullOrWhiteSpace(clusterId) && !string.IsNullOrWhiteSpace(virtualMachineSystemId))
                {
                    // Only backup and offsite jobs are checked, and only on Server hosts; every
                    // other combination returns false without a remote call.
                    if (jobType.OperationType == JobOperationType.Backup || jobType.OperationType == JobOperationType.Offsite)
                    {
                        if (hostType == HostType.Server)
                        {
                            var vmState = new ClusterVmIdentifier()
                                {
                                    ClusterId = clusterId,
                                    VirtualMachineSystemId = virtualMachineSystemId
                                };
                            // The remote service is asked only when the local state for this
                            // machine and job type is Active and has never recorded a successful
                            // operation.
                            if (jobScheduler.InvokeFuncForVmState<bool>(vmState, jobType, state => !state.LastSuccessfulOperationTime.HasValue && state.CurrentStatus == VirtualMachineStateCurrentStatus.Active))
                            {
                                var connection = connectionManager.GetDefaultConnectionDetails();
                                logProvider.Trace(typeof(BackupAgentJobHouseKeeping),
                                                  MethodBase.GetCurrentMethod(),
                                                  "Checking if there is activity for this machine on another host.");

                                // This stays null if the proxy callback never runs, and the check
                                // below then treats that as no activity.
                                ServiceReturn<bool> remoteHostHasActivity = null;
                                agentCustomAuthProxyHelper.OpenConnection(connection,
                                                                          proxy =>
                                                                          {
                                                                              remoteHostHasActivity = ((IAgentCustomAuthActivity)proxy).VirtualMachineHasActivityOnAnotherHost(clusterId, virtualMachineSystemId, hostId, jobType);
                                                                          });

                                // True needs all three: the call ran, its result was Success, and
                                // it returned true. A non-success result with true data still
                                // gives false.
                                if (remoteHostHasActivity != null && remoteHostHasActivity.ReturnResult == ServiceReturnResult.Success && remoteHostHasActivity.ReturnData)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(typeof(BackupAgentJobHouseKeeping), MethodBase.GetCurrentMethod(), ex);
            }
            return false;
        }

        /// <summary>
        /// Set the status on the job
        /// </summary>
        /// <param name="job"></param>
        /// <param name="jobScheduler"> </param>
        /// <param name="newStatus"></param>
        /// <param name="logProvider"></param>
        public static void SetJobStatus(Vmb.SharedContracts.Data.Jobs.Job job, IJobScheduler jobScheduler, VirtualMachineStateCurrentStatus newStatus, ILogProvider logProvider)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }

            if (jobScheduler == null)
            {
                throw new ArgumentNullException("jobScheduler");
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            // Jobs that fail IsStateJob are left untouched, and the method returns without error.
            if (IsStateJob(job))
            {
                var vmIdentifier = new ClusterVmIdentifier {ClusterId = job.ClusterId, VirtualMachineSystemId = job.VirtualMachineSystemId};
                // Unlike the other helpers here, a failed state update is not swallowed. It is
                // traced and then thrown, so callers must be ready to handle the exception.
                if (!jobScheduler.TrySetJobStatus(vmIdentifier, job.JobType, newStatus))
                {
                    logProvider.Trace(typeof(BackupAgentJobHouseKeeping), MethodBase.GetCurrentMethod(), string.Format("Failed to Get State for {0}, JobType {1} and Sub JobType {2}", vmIdentifier, job.JobType.OperationType, job.JobType.SubOperationType));
                    // Throws a general Exception whose message is an error-code string, not a
                    // typed exception.
                    throw new Exception("ALTERR_STUB_CS_001_STATE_NOT_FOUND");
                }
            }
        }

        /// <summary>
        /// Updates the virtual machine state
        /// </summary>
        /// <param name="logProvider"></param>
        /// <param name="job"></param>
        /// <param name="jobScheduler"></param>
        private static void UpdateVirtualMachineState(ILogProvider logProvider, Vmb.SharedContracts.Data.Jobs.Job job, IJobScheduler jobScheduler)
        {
            // Errors are traced and not rethrown, so MarkJobAsCompleted still goes on to the retry
            // and archive steps.
            try
            {
                logProvider.Trace(typeof(BackupAgentJobHouseKeeping), MethodBase.GetCurrentMethod(), $"Job with ID {job.ID} is ready. Updating Virtual Machine state");
                // The scheduler derives the machine's new state from the completed job itself.
                jobScheduler.UpdateStateForCompletedJob(job);
            }
            catch (Exception ex)
            {
                logProvider.Trace(typeof(BackupAgentJobHouseKeeping), MethodBase.GetCurrentMethod(), $"Job with ID {job.ID} is ready. Failed to update Virtual Machine state", ex);
            }
        }

        /// <summary>
        /// Triggers a job that has finished with postponed status to be re-run 
        /// </summary>
        /// <param name="logProvider"></param>
        /// <param name="jobManagerParent"></param>
        /// <param name="job"></param>
        private static void TriggerRetryJob(ILogProvider logProvider, IJobManager jobManagerParent, Vmb.SharedContracts.Data.Jobs.Job job)
        {
            try
            {

                // Only postponed jobs with a known reason are re-queued. A job postponed with
                // PostponedReason.Unknown, or any non-postponed result, gets no retry.
                if (job.OperationResult.JobResult == BaseResult.Postponed
                    && job.OperationResult.PostponedReason != PostponedReason.Unknown)
                {
                    // The copy gets a new job ID, so the retry is tracked as a separate job from
                    // the one being completed.
                    var newJob = job.CopyBasicJobDetailsAsNewJobIdForRetryPurposes();
                    // The postponement reason is copied onto the new job so the retry carries why
                    // it was deferred.
                    newJob.PostponedReason = job.OperationResult.PostponedReason;
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(BackupAgentJobHouseKeeping).FullName, MethodBase.GetCurrentMethod().Name, null), "Re adding a postponed Job Old Job: " + job.ID + " new Job Id: " + newJob.ID);
                    // The retry is handed to the parent job manager as a one-item list.
                    jobManagerParent.AddJobs(new List<Vmb.SharedContracts.Data.Jobs.Job> { newJob });
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(BackupAgentJobHouseKeeping).FullName, MethodBase.GetCurrentMethod().Name, null), "Job with ID " + job.ID, ex);
            }
        }


        /// <summary>
        /// Marks the specified job as completed in the live ArchivedJob table
        /// </summary>
        /// <param name="job"></param>
        /// <param name="jobScheduler"> </param>
        /// <param name="logProvider"> </param>
        /// <param name="jobArchivedSync"> </param>
        /// <param name="jobManagerParent"></param>
        public static void MarkJobAsCompleted(Vmb.SharedContracts.Data.Jobs.Job job,
                                              IJobScheduler jobScheduler,
                                              ILogProvider logProvider,
                                              IJobArchivedSync jobArchivedSync,
                                              IJobManager jobManagerParent)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }

            if (jobScheduler == null)
            {
                throw new ArgumentNullException("jobScheduler");
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            // The order is state update, then retry, then archive record. Each step catches its
            // own errors, so a failed state update still lets the retry be queued and the record
            // be marked complete.
            UpdateVirtualMachineState(logProvider, job, jobScheduler);
            TriggerRetryJob(logProvider, jobManagerParent, job);

            try
            {
                logProvider.Trace(typeof(BackupAgentJobHouseKeeping), MethodBase.GetCurrentMethod(), $"Job with ID {job.ID} is ready. Instructing ArchivedJob Provider to update record in ArchivedJob table");
                // The completed job is sent as a single-item list, the same shape used for the
                // failure path below.
                jobArchivedSync.MarkJobsAsCompleted(new List<Vmb.SharedContracts.Data.Jobs.Job> { job }, true);
            }
            catch (Exception ex)
            {
                logProvider.Trace(typeof(BackupAgentJobHouseKeeping), MethodBase.GetCurrentMethod(), $"Job with ID {job.ID} is ready. Failed to update record in Archived Job",  ex);
            }
        }


        /// <summary>
        /// Records the specified job as failed before it was processed, together with its error messages
        /// </summary>
        /// <param name="job"></param>
        /// <param name="errorMessages"></param>
        /// <param name="archivedJobProvider"></param>
        /// <param name="errorRepositoryProvider"></param>
        /// <param name="logProvider"></param>
        /// <param name="errorHistorySync"></param>
        /// <param name="callbackProvider"></param>
        /// <returns></returns>
        public static void MarkJobAsFailedBeforeProcessingIt(Vmb.SharedContracts.Data.Jobs.Job job,
                                                             List<ErrorMessage> errorMessages,
                                                             IJobCache archivedJobProvider,
                                                             IErrorRepositoryProvider errorRepositoryProvider,
                                                             ILogProvider logProvider,
                                                             IJobArchivedSync errorHistorySync,
                                                             ICallbackProvider callbackProvider)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }

            if (errorMessages == null)
            {
                throw new ArgumentNullException("errorMessages");
            }

            if (archivedJobProvider == null)
            {
                throw new ArgumentNullException("archivedJobProvider");
            }

            if (errorRepositoryProvider == null)
            {
                throw new ArgumentNullException("errorRepositoryProvider");
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            if (callbackProvider == null)
            {
                throw new ArgumentNullException("callbackProvider");
            }

            try
            {
                // The caller's ErrorMessage objects are changed in place. JobId is always
                // overwritten with the job's ID, while host, machine and operation type are filled
                // from the job only where the message left them empty or Unknown.
                foreach (ErrorMessage errorMessage in errorMessages)
                {
                    // Populate the OperationType field as the Job Service doesnt know how to and ErrorMessage requires it.
                    errorMessage.JobId = job.ID;
                    if (string.IsNullOrEmpty(errorMessage.HostGuid))
                    {
                        errorMessage.HostGuid = job.HostId;
                    }

                    if (string.IsNullOrEmpty(errorMessage.HostName))
                    {
                        errorMessage.HostName = job.HostLabel;
                    }

                    if (string.IsNullOrEmpty(errorMessage.VmGuid))
                    {
                        errorMessage.VmGuid = job.VirtualMachineSystemId;
                    }

                    if (string.IsNullOrEmpty(errorMessage.VmName))
                    {
                        errorMessage.VmName = job.VmName;
                    }

                    // An Unknown operation type is derived from the job's JobType, because the
                    // error message needs a concrete operation type.
                    if (errorMessage.OperationType == ErrorMessageOperationType.Unknown)
                    {
                        errorMessage.OperationType = ErrorMessageHandler.ConvertJobTypeToErrorType(job.JobType);
                    }
                }

                try
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(BackupAgentJobHouseKeeping).FullName, MethodBase.GetCurrentMethod().Name, null), "Setting operation result");
                    // A missing result becomes a Failure that ends now and started at the job's
                    // OperationTime. For example, an OperationTime of 10:00:00 and a current time
                    // of 10:02:30 give a TotalDuration of 150 seconds, with ActiveDuration 0. An
                    // existing result is kept, and its JobResult is not changed.
                    if (job.OperationResult == null)
                    {
                        job.OperationResult = new BaseOperationResult
                        {
                            TimeEnded = DateTime.Now,
                            TimeStarted = job.OperationTime,
                            ActiveDuration = 0L,
                            JobResult = BaseResult.Failure,
                            TotalDuration = (long) DateTime.Now.Subtract(job.OperationTime).TotalSeconds
                        };
                    }

                    // Any earlier briefs on the result are replaced by briefs mapped from the full
                    // error list.
                    job.OperationResult.TopLevelErrorMessageBriefs = ErrorMessageBriefs.Map(errorMessages.ToList());
                }
                catch (Exception ex)
                {
                    // This inner catch lets the invalid-backup check and recording below still run
                    // when the briefs cannot be built.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Cannot populate Error Message briefs: ", ex);
                }

                try
                {
                    // This branch is taken only when the result is a backup or offsite-copy result
                    // whose BackupType is Invalid. A BaseOperationResult created just above is
                    // neither derived type, so it always goes to the else branch.
                    if (job.OperationResult as BackupOperationResult != null && ((BackupOperationResult)job.OperationResult).BackupType == CdpBackupType.Invalid
                        || job.OperationResult as OffsiteCopyOperationResult != null && ((OffsiteCopyOperationResult)job.OperationResult).BackupType == CdpBackupType.Invalid)
                    {
                        // Invalid jobs do not need to be recorded in the archived job history
                        // Only pass through the non-cdp backups
                        errorRepositoryProvider.Delete(errorMessages.Select(s => s.Guid).ToList());
                        // Both the error records (by their Guids) and the archived job entry are
                        // removed, so nothing about an invalid job stays in history.
                        archivedJobProvider.DeleteByJobId(job.ID);
                    }
                    else
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(BackupAgentJobHouseKeeping).FullName, MethodBase.GetCurrentMethod().Name, null), "Instructing Archived Job Provider to Update Job as skipped.  JobId: " + job.ID);
                        // The job is stored as skipped with a Failure result before the failure
                        // and its error messages are reported to the history sync.
                        archivedJobProvider.UpsertJobAsSkipped(job, BaseResult.Failure);
                        errorHistorySync.JobFailed(new List<Vmb.SharedContracts.Data.Jobs.Job>() { job }, errorMessages, true);
                    }
                }
                catch (Exception ex)
                {
                    // Errors from deleting or recording are traced here and not rethrown, so the
                    // method never fails after its argument checks.
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(BackupAgentJobHouseKeeping).FullName, MethodBase.GetCurrentMethod().Name, null), ex);
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers the error-message loop; an exception there skips the
                // result and recording steps entirely.
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(BackupAgentJobHouseKeeping).FullName, MethodBase.GetCurrentMethod().Name, null), "Cannot populate Error Message briefs: ", ex);
            }
        }

        /// <summary>
        /// Inserts all error messages associated to a job
        /// </summary>
        /// <param name="errorHistorySync"></param>
        /// <param name="errorMessages"></param>
        public static void InsertErrorMessages(IJobArchivedSync errorHistorySync,
                                               List<ErrorMessage> errorMessages)
        {
            if (errorMessages == null)
            {
                throw new ArgumentNullException("errorMessages");
            }

            // The list is forwarded in a single call without changes; an empty list is passed on
            // as it is.
            errorHistorySync.AddJobErrors(errorMessages, true);
        }

    }
}
