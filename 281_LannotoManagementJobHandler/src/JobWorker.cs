/*
 * Runs queued jobs one at a time. Jobs wait in an in-memory list. AttemptDequeueAndStartOperation
 * takes the head when the concurrency provider allows it, gets an operation controller for it and
 * subscribes to the controller's started, ready and message events. activeJob and
 * activeOperationController hold the running job until its ready event, or a failure while
 * starting, clears them and calls the parent manager's ProcessNext. Cleanup, off-site copy and
 * retention cleanup jobs replace a matching queued job instead of queuing beside it. Queue access
 * locks on the list itself, and starting a job is serialized on a separate lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reactive.Linq;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Data.Scheduler;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.HistoryCache;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataSync.History;
using Lannoto.Contracts.Interfaces.EventHandling;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Providers.SblStore;
using Lannoto.Management.Job.Handler.Enums;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Store.Services.Contracts;
using SnapshotResult = Lannoto.Contracts.Data.VSS.SnapshotResult;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using OperationControllerStatus = Lannoto.Vmb.SharedContracts.Data.Controllers.OperationControllerStatus;

namespace Lannoto.Management.Job.Handler
{
    public class JobWorker : IJobWorker
    {
        #region Variables

        /// <summary>
        /// Pending jobs in arrival order, head at index 0. Every read and write here locks on this
        /// list. A job is removed from it when it is dequeued to become activeJob.
        /// </summary>
        private readonly List<Vmb.SharedContracts.Data.Jobs.Job> queue = new List<Vmb.SharedContracts.Data.Jobs.Job>();
        private readonly IOperationControllerManager operationControllerManager;
        private readonly IJobConcurrencyProvider jobConcurrencyProvider;
        private readonly IDatabaseProvider<IConfigurationUow> configurationProvider;
        private readonly IJobManager jobManagerParent;
        private readonly IJobScheduler jobScheduler;
        private readonly IJobCache archivedJobProvider;
        private readonly IErrorRepositoryProvider errorRepositoryProvider;
        private readonly IJobArchivedSync jobArchivedSync;
        private readonly ICallbackProvider callbackProvider;
        /// <summary>
        /// The controller for activeJob. It is set only while a job is running and is nulled
        /// together with activeJob in ClearActiveOperationState.
        /// </summary>
        private IOperationController activeOperationController;
        /// <summary>
        /// The one job being run. While it is non-null, AttemptDequeueAndStartOperation starts
        /// nothing else, so at most one job runs through this worker at a time.
        /// </summary>
        private Vmb.SharedContracts.Data.Jobs.Job activeJob;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// The three subscriptions belong to the current controller's events. They are disposed
        /// when the active state is cleared but keep their references afterwards.
        /// </summary>
        private System.IDisposable jobStartedSubscription;
        private System.IDisposable jobReadySubscription;
        private System.IDisposable messageSubscription;
        /// <summary>
        /// Serializes the check-and-start sequence in AttemptDequeueAndStartOperation. It is
        /// separate from the queue lock, so queue readers do not wait while a controller starts.
        /// </summary>
        private readonly object lockObject = new object();
        private readonly IAuthTokenManager authTokenManager;

        #endregion

        #region Constructor

        /// <summary>
        /// Every dependency except logProvider is required and throws ArgumentNullException when
        /// null. A missing logger is replaced by BlankLogProvider, so the log calls below never
        /// need null checks.
        /// </summary>
        public JobWorker(IOperationControllerManager operationControllerManager,
            IJobConcurrencyProvider jobConcurrencyProvider,
            IDatabaseProvider<IConfigurationUow> configurationProvider,
            IJobManager jobManagerParent,
            IJobScheduler jobScheduler,
            IJobCache archivedJobProvider,
            IErrorRepositoryProvider errorRepositoryProvider,
            IJobArchivedSync jobArchivedSync,
            ICallbackProvider callbackProvider,
            IAuthTokenManager authTokenManager,
            ILogProvider logProvider = null)
        {
            this.operationControllerManager = operationControllerManager ?? throw new ArgumentNullException(nameof(operationControllerManager));
            this.jobConcurrencyProvider = jobConcurrencyProvider ?? throw new ArgumentNullException(nameof(jobConcurrencyProvider));
            this.configurationProvider = configurationProvider ?? throw new ArgumentNullException(nameof(configurationProvider));
            this.jobManagerParent = jobManagerParent ?? throw new ArgumentNullException(nameof(jobManagerParent));
            this.jobScheduler = jobScheduler ?? throw new ArgumentNullException(nameof(jobScheduler));
            this.archivedJobProvider = archivedJobProvider ?? throw new ArgumentNullException(nameof(archivedJobProvider));
            this.errorRepositoryProvider = errorRepositoryProvider ?? throw new ArgumentNullException(nameof(errorRepositoryProvider));
            this.jobArchivedSync = jobArchivedSync ?? throw new ArgumentNullException(nameof(jobArchivedSync));
            this.callbackProvider = callbackProvider ?? throw new ArgumentNullException(nameof(callbackProvider));
            this.authTokenManager = authTokenManager ?? throw new ArgumentNullException(nameof(authTokenManager));
            this.logProvider = logProvider ?? new BlankLogProvider();
        }

        #endregion

        #region Properties

        public IEnumerable<Vmb.SharedContracts.Data.Jobs.Job> PendingJobs
        {
            get
            {
                lock (queue)
                {
                    // Returns a copy taken under the lock, so callers can enumerate it while other
                    // threads enqueue or dequeue.
                    return queue.ToList();
                }
            }
        }

        public int CurrentCount
        {
            get
            {
                lock (queue)
                {
                    return queue.Count;
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Begin and End only write a trace entry. The work is driven by
        /// AttemptDequeueAndStartOperation and the controller events, not by these calls.
        /// </summary>
        public void Begin()
        {
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Start Job Worker");
        }

        public void End()
        {
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Stop Job Worker");
        }

        /// <summary>
        /// Returns the ID of the queued job that was replaced, or an empty string when the job was
        /// added at the end. Because SingleOrDefault is used, more than one matching queued job
        /// throws InvalidOperationException. A bad parameter cast or a null ID string throws too.
        /// Each of these is logged and rethrown.
        /// </summary>
        public string EnqueueOrReplace(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            try
            {
                lock (queue)
                {
                    // Any operation type other than these three is always appended, even if an
                    // identical job is already waiting.
                    if (job.JobType.OperationType != JobOperationType.Cleanup && job.JobType.OperationType != JobOperationType.OffSiteCopy
                        && job.JobType.OperationType != JobOperationType.RetentionCleanup)
                    {
                        queue.Add(job);
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Enqueued Job with ID: {job.ID}");
                        return string.Empty;
                    }
                    else
                    {
                        // Duplicate rules. An off-site copy matches on operation and sub-operation
                        // type, the same VM system, cluster and host IDs (ignoring case) and the
                        // same off-site pool ID. A retention cleanup matches on type and the same
                        // cleanup location ID. A cleanup matches on type and the same VM, cluster
                        // and host. The casts assume OperationParameters has the matching
                        // parameter type.
                        Vmb.SharedContracts.Data.Jobs.Job duplicateOperation = 
                            job.JobType.OperationType == JobOperationType.OffSiteCopy ?
                            queue.SingleOrDefault(x => x.JobType.OperationType == job.JobType.OperationType
                                && x.JobType.SubOperationType == job.JobType.SubOperationType
                                && (job.JobType.OperationType == JobOperationType.RetentionCleanup || job.JobType.OperationType == JobOperationType.PerformanceTest
                                    || (x.VirtualMachineSystemId.Equals(job.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase)
                                        && x.ClusterId.Equals(job.ClusterId, StringComparison.OrdinalIgnoreCase)
                                        && x.HostId.Equals(job.HostId, StringComparison.OrdinalIgnoreCase)
                                        && ((OffsiteCopyParameters)job.OperationParameters).OffsiteBackupLocationPoolId == ((OffsiteCopyParameters)x.OperationParameters).OffsiteBackupLocationPoolId))) :
                            job.JobType.OperationType == JobOperationType.RetentionCleanup ?
                            queue.SingleOrDefault(x => x.JobType.OperationType == job.JobType.OperationType
                                && x.JobType.SubOperationType == job.JobType.SubOperationType
                                && ((RetentionCleanupParameters)job.OperationParameters).CleanupLocation.ID == ((RetentionCleanupParameters)x.OperationParameters).CleanupLocation.ID) :
                            queue.SingleOrDefault(x => x.JobType.OperationType == job.JobType.OperationType
                                && x.JobType.SubOperationType == job.JobType.SubOperationType
                                && (job.JobType.OperationType == JobOperationType.RetentionCleanup || job.JobType.OperationType == JobOperationType.PerformanceTest
                                    || (x.VirtualMachineSystemId.Equals(job.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase)
                                        && x.ClusterId.Equals(job.ClusterId, StringComparison.OrdinalIgnoreCase)
                                        && x.HostId.Equals(job.HostId, StringComparison.OrdinalIgnoreCase))));

                        if (duplicateOperation == null)
                        {
                            queue.Add(job);
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Enqueued Job with ID: {job.ID}");
                            return string.Empty;
                        }
                        else
                        {
                            // Replacing in place keeps the old job's position. For example, with
                            // queue [A, B] where B is a cleanup for vm1, enqueuing C, a cleanup
                            // for vm1 on the same cluster and host, gives [A, C] and returns B's
                            // ID.
                            var index = queue.IndexOf(duplicateOperation);
                            queue[index] = job;
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Replaced Job {duplicateOperation.ID} with ID: {job.ID}");
                            return duplicateOperation.ID;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Failed Job with ID: {job.ID} {job.JobType.OperationType}", ex);
                throw;
            }
        }

        /// <summary>
        /// Appends without any duplicate check, unlike EnqueueOrReplace.
        /// </summary>
        public void Enqueue(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            lock (queue)
            {
                queue.Add(job);
            }

            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Enqueued Job with ID: {job.ID}");
        }

        public void AttemptDequeueAndStartOperation()
        {
            // A fast path without the lock. It is repeated inside the lock because another thread
            // can start a job between this check and taking the lock.
            if (activeJob != null)
            {
                return;
            }

            lock (lockObject)
            {
                if (activeJob != null)
                {
                    return;
                }

                // Returns null when the queue is empty, the concurrency limit is reached or the
                // head entry is null. In each of those cases nothing starts and the job stays
                // queued.
                var job = Dequeue(out var dequeueResult, out var _);// Dequeue a job from the queue
                if (job == null)
                {
                    return;
                }
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Dequeued Job with ID {job.ID}");
                // activeJob is set before the try block so that CleanupUnstartedOperation finds it
                // if any of the following steps throws.
                activeJob = job;

                try
                {
                    // Registers the job's store token before the controller exists. It throws on
                    // failure, which sends the job to CleanupUnstartedOperation without starting
                    // it.
                    AddStoreAuthToken(activeJob);

                    // get operation controller for job to start
                    activeOperationController = operationControllerManager.GetOperationControllerInstance(activeJob);

                    // Set up event subscriptions
                    jobStartedSubscription = ((BaseEventTrigger)activeOperationController.StartedEvent).Triggered.Subscribe(OnStartTrigger);
                    // Subscriptions are set up before Start so that a started or ready event
                    // raised during Start is not missed.
                    jobReadySubscription = ((BaseEventTrigger)activeOperationController.ReadyEvent).Triggered.Subscribe(OnReadyTrigger);
                    messageSubscription = ((BaseEventTrigger)activeOperationController.MessageEvent).Triggered.Subscribe(OnMessageTrigger);

                    // Instruct the Operation Controller to start
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Instruct the Operation Controller for Job with ID {activeJob.ID} to Start");
                    activeOperationController.Start();
                }
                catch (Exception ex)
                {
                    // Any failure while preparing or starting the controller marks the job failed,
                    // clears the active state and moves on to the next job. Without this,
                    // activeJob would stay set and block every later dequeue.
                    CleanupUnstartedOperation(activeJob, ex);
                }
            }
        }

        /// <summary>
        /// Handles the controller's started event. It sets the job result to InProgress when a
        /// result object exists and reports InProgress to the scheduler for the job's cluster and
        /// VM pair. Errors are only logged, so a failure here does not stop the job.
        /// </summary>
        private void OnStartTrigger(IEventTrigger eventTrigger)
        {
            var jobEvent = (JobEventTrigger)eventTrigger;
            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Job with ID {jobEvent.Job.ID} has started.");

                if (jobEvent.Job.OperationResult != null)
                {
                    jobEvent.Job.OperationResult.JobResult = BaseResult.InProgress;
                }

                var clusterVmIdentifier = new ClusterVmIdentifier { ClusterId = jobEvent.Job.ClusterId, VirtualMachineSystemId = jobEvent.Job.VirtualMachineSystemId };
                jobScheduler.TrySetJobStatus(clusterVmIdentifier, jobEvent.Job.JobType, VirtualMachineStateCurrentStatus.InProgress);
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to handle Job Started event for Job ID: {jobEvent.Job.ID} with Error: {ex}");
            }
        }

        /// <summary>
        /// Undoes a job that never started: removes its token, records it as failed in job history
        /// with an error built from the exception, then releases the slot. The history step has its
        /// own catch, so a failure to archive still clears the active state.
        /// </summary>
        private void CleanupUnstartedOperation(Vmb.SharedContracts.Data.Jobs.Job job, Exception error)
        {
            try
            {
                // Returns when activeJob is already null, since there is then no slot to release
                // and no job to mark.
                if (activeJob == null)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Active Job is NULL. There is nothing to clean up");
                    return;
                }

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Cleaning unstarted operation with Job ID {job.ID}");
                RemoveStoreAuthToken(job);

                try
                {
                    // Mark job as failed in job history
                    var errorMessages = new List<Contracts.Data.Messages.ErrorMessage>() { Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now, error, "",
                        Contracts.Data.Messages.ErrorMessageOperationType.Other, Contracts.Data.Messages.ErrorMessageSeverity.ERROR, false )};
                    BackupAgentJobHouseKeeping.MarkJobAsFailedBeforeProcessingIt(activeJob, errorMessages, archivedJobProvider, errorRepositoryProvider,
                        logProvider, jobArchivedSync, callbackProvider);
                }
                catch (Exception archiveException)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        $"Failed to mark unstarted operation with Job ID: {job.ID} as failed in job history", archiveException);
                }

                // State is cleared before ProcessNext, so a following
                // AttemptDequeueAndStartOperation no longer returns early because of activeJob.
                ClearActiveOperationState();
                jobManagerParent.ProcessNext();
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    $"Failed to handle cleanup for unstarted Job ID: {job.ID}", ex);
            }
        }

        /// <summary>
        /// Handles the controller's ready event, which ends the active job. The token is removed
        /// and the job marked completed, then the slot is freed and the parent is asked to process
        /// the next job.
        /// </summary>
        private void OnReadyTrigger(IEventTrigger eventTrigger)
        {
            var jobEvent = (JobEventTrigger)eventTrigger;
            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Job with ID {jobEvent.Job.ID} is ready.");
                RemoveStoreAuthToken(jobEvent.Job);
                // A failure here is logged so the active state is still cleared and the queue
                // keeps moving.
                try
                {
                    BackupAgentJobHouseKeeping.MarkJobAsCompleted(activeJob, jobScheduler, logProvider, jobArchivedSync, jobManagerParent);
                }
                catch (Exception completeException)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to mark Job ID: {jobEvent.Job.ID} as completed with Error: {completeException}");
                }
                ClearActiveOperationState();
                jobManagerParent.ProcessNext();
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to handle Job Ready event for Job ID: {jobEvent.Job.ID} with Error: {ex}");
            }
        }

        /// <summary>
        /// Forwards error messages raised by the running controller to job history through the
        /// archive sync. Unlike the other handlers it has no catch, and the cast assumes the
        /// trigger is a MessageEventTrigger.
        /// </summary>
        public void OnMessageTrigger(IEventTrigger eventTrigger)
        {
            var messageEvent = (MessageEventTrigger)eventTrigger;
            BackupAgentJobHouseKeeping.InsertErrorMessages(jobArchivedSync, messageEvent.ErrorMessages);
        }

        /// <summary>
        /// Returns the head of the queue without removing it, or null when the queue is empty.
        /// </summary>
        public Vmb.SharedContracts.Data.Jobs.Job Peek()
        {
            lock (queue)
            {
                if (queue.Any())
                {
                    return queue[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Always yields the head job with index 0, because the loop returns on its first pass. An
        /// empty queue gives null with index -1.
        /// </summary>
        public Vmb.SharedContracts.Data.Jobs.Job PeekNextAllowedOperation(out int index)
        {
            lock (queue)
            {
                index = -1;
                if (!queue.Any())
                {
                    return null;
                }

                for (var i = 0; i < queue.Count; i++)
                {
                    var job = queue[i];
                    index = i;
                    return job;
                }
            }
            return null;
        }
        /// <summary>
        /// A queue snapshot with the active job appended last. activeJob is read outside any lock,
        /// so it reflects the moment of the check.
        /// </summary>
        public List<Vmb.SharedContracts.Data.Jobs.Job> GetJobs()
        {
            List<Vmb.SharedContracts.Data.Jobs.Job> jobs = new List<Vmb.SharedContracts.Data.Jobs.Job>();

            lock (queue)
            {
                jobs.AddRange(queue);
            }
            if (activeJob != null)
            {
                jobs.Add(activeJob);
            }

            return jobs;
        }

        /// <summary>
        /// The active job comes first, but only while its controller reports Pending, followed by a
        /// copy of the whole queue.
        /// </summary>
        public List<Vmb.SharedContracts.Data.Jobs.Job> GetPendingJobs()
        {
            var jobs = new List<Vmb.SharedContracts.Data.Jobs.Job>();

            if (activeJob != null && activeOperationController?.GetOperationStatus() == OperationControllerStatus.Pending)
            {
                jobs.Add(activeJob);
            }

            lock (queue)
            {
                jobs.AddRange(queue.ToList());
            }

            return jobs;
        }
        /// <summary>
        /// Holds at most the one active job, and only when its controller reports StartedWithAuth
        /// or StartedWithoutAuth. It is empty in any other status or when nothing is running.
        /// </summary>
        public List<Vmb.SharedContracts.Data.Jobs.Job> GetActiveJobs()
        {
            var jobs = new List<Vmb.SharedContracts.Data.Jobs.Job>();

            if (activeJob == null || activeOperationController == null)
            {
                return jobs;
            }

            var status = activeOperationController.GetOperationStatus();
            if (status == OperationControllerStatus.StartedWithAuth || status == OperationControllerStatus.StartedWithoutAuth)
            {
                jobs.Add(activeJob);
            }

            return jobs;
        }

        /// <summary>
        /// Holds at most one entry, for the active controller. The status is cast between two enum
        /// types, which maps by underlying numeric value.
        /// </summary>
        public List<ProgressContainer> GetProgress()
        {
            var llist = new List<ProgressContainer>();

            if (activeOperationController != null)
            {
                llist.Add(new ProgressContainer()
                {
                    Job = activeJob.ToSlim(),
                    Progress = activeOperationController.GetProgress(),
                    Status = (Lannoto.Contracts.Data.Controllers.OperationControllerStatus)activeOperationController.GetOperationStatus()
                });
            }

            return llist;
        }

        /// <summary>
        /// Returns true when the ID matches the active job or a queued job, using a case-sensitive
        /// comparison. A running job gets its controller aborted. A queued job is only flagged
        /// Cancelled and stays in the queue.
        /// </summary>
        public bool Abort(string jobId)
        {
            // Kill Operation Controller instance
            if (activeJob != null && activeOperationController != null && activeJob.ID == jobId)
            {
                activeJob.Cancelled = true;
                activeOperationController.Abort();
                return true;
            }

            // Cancel job in queue
            lock (queue)
            {
                foreach (var job in queue)
                {
                    if (job.ID == jobId)
                    {
                        job.Cancelled = true;
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Takes the head job under the queue lock. The lock is re-entered by CurrentCount and
        /// Peek, which .NET monitors allow on the same thread. snapshotResult is always null.
        /// </summary>
        private Vmb.SharedContracts.Data.Jobs.Job Dequeue(out DequeueResult dequeueResult, out SnapshotResult snapshotResult)
        {
            snapshotResult = null;
            Vmb.SharedContracts.Data.Jobs.Job job = null;

            lock (queue)
            {
                if (CurrentCount > 0)
                {
                    var nextJob = Peek();

                    // The concurrency provider decides whether the head job may start now. If it
                    // may not, the head stays in place and no later job is tried instead.
                    if (jobConcurrencyProvider.MaxConcurrencyReached(nextJob, jobManagerParent, configurationProvider))
                    {
                        dequeueResult = DequeueResult.MaxConcurrentOperationsReached;
                        return null;
                    }

                    // Because the count is above zero here, this holds only when the head entry
                    // itself is null.
                    if (nextJob == null && queue.Any())
                    {
                        dequeueResult = DequeueResult.OperationOnHold;
                        return null;
                    }

                    // Removes the job that was checked above. This is safe because the queue lock
                    // has been held since the Peek.
                    job = queue[0];
                    queue.RemoveAt(0);
                    dequeueResult = DequeueResult.Dequeued;
                }
                else
                {
                    dequeueResult = DequeueResult.QueueIsEmpty;
                }
            }
            return job;
        }

        /// <summary>
        /// Frees the slot for the next job and stops event delivery from the finished controller.
        /// Callers must call this before ProcessNext.
        /// </summary>
        private void ClearActiveOperationState()
        {
            activeJob = null;
            activeOperationController = null;
            jobStartedSubscription?.Dispose();
            jobReadySubscription?.Dispose();
            messageSubscription?.Dispose();
        }

        /// <summary>
        /// Runs only for operation types that SblAuthTokenManager says support token
        /// authentication. The job ID must parse as a GUID, otherwise a FormatException is logged
        /// and rethrown so that the job start is abandoned.
        /// </summary>
        private void AddStoreAuthToken(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            try
            {
                if (SblAuthTokenManager.SupportsAuthTokenAuthentication(job.JobType.OperationType))
                {
                    authTokenManager.AddToken(Guid.Parse(job.ID), job.StoreAuthToken);
                }
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Error while adding SBL auth token for job {job?.ID}", exception);
                throw;
            }

        }

        /// <summary>
        /// Mirrors AddStoreAuthToken but swallows errors after logging them, so that completion or
        /// failure handling still clears the active state.
        /// </summary>
        private void RemoveStoreAuthToken(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            try
            {
                if (SblAuthTokenManager.SupportsAuthTokenAuthentication(job.JobType.OperationType))
                {
                    authTokenManager.RemoveToken(Guid.Parse(job.ID), job.StoreAuthToken);
                }
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Error while removing SBL auth token for job {job?.ID}", exception);
            }
        }

        #endregion
    }
}
