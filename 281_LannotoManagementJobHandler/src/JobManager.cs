/*
 * Queues incoming jobs on workers keyed by a concurrency identifier and starts whichever workers
 * have an allowed operation, earliest priority timestamp first. AddJobs hands a batch to a
 * background delegate. For each job, that delegate checks VM ownership, records the job in the
 * archive cache and loads controller configuration. It then derives the host OS, priority,
 * concurrency limits and retention settings, enqueues the job on its worker and runs a ProcessNext
 * pass. Start also sets up a timer that calls ProcessNext after 5 seconds and then every 60
 * seconds. The workers dictionary is the shared state: every access locks on it, and ProcessNext
 * also holds lockObject so passes never overlap.
 */
using Lannoto.Base.Errors;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Scheduler;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataSync.History;
using Lannoto.Contracts.Interfaces.HistoryCache;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Mappers.Retention;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lannoto.Management.Job.Handler
{
    /// <summary>
    /// Keeps the set of job workers and the rules for admitting a job into them; all public entry
    /// points work through the workers dictionary.
    /// </summary>
    public class JobManager : IJobManager
    {
        private readonly IJobWorkerFactory jobWorkerFactory;
        private readonly IOperationControllerManager operationControllerManager;
        private readonly IJobConcurrencyProvider jobConcurrencyProvider;
        private readonly IDatabaseProvider<IConfigurationUow> configurationProvider;
        private readonly IJobScheduler jobScheduler;
        /// <summary>
        /// Archive (job history) store: each admitted job is inserted here before it is enqueued,
        /// failures are recorded against it, and displaced or stale entries are deleted by job id.
        /// </summary>
        private readonly IJobCache archivedJobProvider;
        private readonly IErrorRepositoryProvider errorRepositoryProvider;
        private readonly IJobArchivedSync jobArchivedSync;
        private readonly ICallbackProvider callbackProvider;
        /// <summary>
        /// Proxy to the agent service, used both to forward jobs for VMs that moved to another host
        /// and, through the housekeeping helper, to check activity on other hosts.
        /// </summary>
        private readonly IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper;
        private readonly IConnectionManager connectionManager;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// One worker per concurrency identifier, created on first use in AddJobBackgroundTask; no
        /// code here removes entries, so a worker lives for the life of this manager.
        /// </summary>
        private readonly Dictionary<string, IJobWorker> workers = new Dictionary<string, IJobWorker>();
        /// <summary>
        /// Subscription to the periodic ProcessNext timer; null means no timer is running, which is
        /// how Start avoids creating a second one.
        /// </summary>
        private IDisposable workerMonitor;
        /// <summary>
        /// Held only by ProcessNext so two passes (timer tick and post-enqueue call) cannot
        /// interleave; it is always taken before the workers lock, never after.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// Every dependency except logProvider is required and checked up front; a null logProvider
        /// is replaced with BlankLogProvider so all Trace calls below need no null checks.
        /// </summary>
        public JobManager(IJobWorkerFactory jobWorkerFactory, IOperationControllerManager operationControllerManager, IJobConcurrencyProvider jobConcurrencyProvider, 
			IDatabaseProvider<IConfigurationUow> configurationProvider, IJobScheduler jobScheduler, IJobCache archivedJobProvider, 
			IErrorRepositoryProvider errorRepositoryProvider, IJobArchivedSync jobArchivedSync, ICallbackProvider callbackProvider, 
			IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper, IConnectionManager connectionManager, ILogProvider logProvider = null)
        {
            if (jobWorkerFactory == null) { throw new ArgumentNullException(nameof(jobWorkerFactory)); }
            if (operationControllerManager == null) { throw new ArgumentNullException(nameof(operationControllerManager)); }
            if (jobConcurrencyProvider == null) { throw new ArgumentNullException(nameof(jobConcurrencyProvider)); }
            if (configurationProvider == null) { throw new ArgumentNullException(nameof(configurationProvider)); }
            if (jobScheduler == null) { throw new ArgumentNullException(nameof(jobScheduler)); }
            if (archivedJobProvider == null) { throw new ArgumentNullException(nameof(archivedJobProvider)); }
            if (errorRepositoryProvider == null) { throw new ArgumentNullException(nameof(errorRepositoryProvider)); }
            if (jobArchivedSync == null) { throw new ArgumentNullException(nameof(jobArchivedSync)); }
            if (callbackProvider == null) { throw new ArgumentNullException(nameof(callbackProvider)); }
            if (agentCustomAuthProxyHelper == null) { throw new ArgumentNullException(nameof(agentCustomAuthProxyHelper)); }
            if (connectionManager == null) { throw new ArgumentNullException(nameof(connectionManager)); }

            this.jobWorkerFactory = jobWorkerFactory;
            this.operationControllerManager = operationControllerManager;
            this.jobConcurrencyProvider = jobConcurrencyProvider;
            this.configurationProvider = configurationProvider;
            this.jobScheduler = jobScheduler;
            this.archivedJobProvider = archivedJobProvider;
            this.errorRepositoryProvider = errorRepositoryProvider;
            this.jobArchivedSync = jobArchivedSync;
            this.callbackProvider = callbackProvider;
            this.agentCustomAuthProxyHelper = agentCustomAuthProxyHelper;
            this.connectionManager = connectionManager;
            this.logProvider = logProvider ?? new BlankLogProvider();
        }

        /// <summary>
        /// Safe to call again after Stop: it creates the timer only when none exists.
        /// CleanJobsInProgress runs on every call, including repeated ones.
        /// </summary>
        public void Start()
        {
            if (workerMonitor == null)
            {
                // note that we need to delay the job managers start block since the configurationProvider must first be bootstrapped (by 
                //otherwise catch 22 situaction arose: configurationProvider bootstrapping requires this class collapses, this classes constructor depended on bootstrapped configurationProvider)
                workerMonitor = System.Reactive.Linq.Observable.Timer(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(60)).Subscribe(ProcessWorkers);
            }
            // Runs synchronously on the caller's thread, before the first timer tick at 5 seconds,
            // so stale archive entries are resolved before any periodic pass.
            CleanJobsInProgress();
        }

        /// <summary>
        /// Only halts the periodic passes; existing workers and their queued jobs stay, and AddJobs
        /// still triggers passes through its own ProcessNext call.
        /// </summary>
        public void Stop()
        {
            workerMonitor?.Dispose();
            workerMonitor = null;
        }

        /// <summary>
        /// One scheduling pass. It peeks every worker without dequeuing, collects those with an
        /// allowed operation, sorts them by the job's PriorityTimestamp and asks each to dequeue
        /// and start. Any exception is logged here and not rethrown, so neither the timer nor
        /// AddJobBackgroundTask sees a failure from this pass.
        /// </summary>
        public void ProcessNext()
        {
            try
            {
                lock (lockObject)
                {
                    // Lock order is lockObject then workers; AddJobBackgroundTask takes only
                    // workers, so there is no opposite ordering to deadlock with.
                    lock (workers)
                    {
                        List<JobWorkerPriority> results = new List<JobWorkerPriority>();
                        foreach (KeyValuePair<string, IJobWorker> worker in workers)
                        {
                            int priority;
                            Lannoto.Vmb.SharedContracts.Data.Jobs.Job peek = worker.Value.PeekNextAllowedOperation(out priority);
                            // Workers with nothing allowed to run are left out of the pass
                            // entirely rather than being asked to start.
                            if (peek != null)
                            {
                                results.Add(new JobWorkerPriority()
                                {
                                    JobWorker = worker.Value,
                                    Priority = peek.PriorityTimestamp
                                });
                            }
                        }
                        // Ascending order means the oldest timestamp goes first: a worker peeking
                        // a job stamped 10:01 is tried before one stamped 10:05. OrderBy is
                        // stable, so equal timestamps keep dictionary enumeration order.
                        results = results.OrderBy(x => x.Priority).ToList();
                        foreach (JobWorkerPriority item in results)
                        {
                            // Every collected worker gets its attempt in sorted order; whether it
                            // actually starts an operation is decided inside the worker.
                            item.JobWorker.AttemptDequeueAndStartOperation();
                        }

                        // Both list methods lock workers again; Monitor locks are reentrant, so
                        // the same thread continues without blocking.
                        List<Lannoto.Vmb.SharedContracts.Data.Jobs.Job> acts = GetActiveJobList().ToList();
                        List<Lannoto.Vmb.SharedContracts.Data.Jobs.Job> pends = GetPendingJobList().ToList();
                    }
                }
            }
            catch (Exception eee)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "An error occured while processing workers", eee);
            }
        }

        /// <summary>
        /// Returns at once. The batch is processed on a thread-pool thread through the delegate's
        /// BeginInvoke, and the delegate itself is passed as async state so the completion callback
        /// can call EndInvoke on it. The same list instance is iterated later on that other thread.
        /// </summary>
        public void AddJobs(List<Lannoto.Vmb.SharedContracts.Data.Jobs.Job> jobs)
        {
            AddJobGroupDelegate caller = new AddJobGroupDelegate(AddJobBackgroundTask);
            caller.BeginInvoke(jobs, AddJobBackgroundTaskReady, caller);
        }

        /// <summary>
        /// Exists only so AddJobBackgroundTask can be run through BeginInvoke/EndInvoke.
        /// </summary>
        private delegate void AddJobGroupDelegate(List<Lannoto.Vmb.SharedContracts.Data.Jobs.Job> jobs);

        /// <summary>
        /// Returns false only when the job is a non-API backup on a Windows host, a moved host name
        /// is reported for its VM, and the agent reports Success for the forward. Every other
        /// outcome, including exceptions, returns true, so the job is processed locally. Example:
        /// moved is non-empty but the agent returns a failure, so the method returns true and the
        /// job runs here.
        /// </summary>
        private bool VirtualMachineOwnedByCurrentHost(Lannoto.Vmb.SharedContracts.Data.Jobs.Job job)
        {
            try
            {
                if (job.JobType.OperationType == JobOperationType.BACKUP && job.TriggerType != TriggerType.API
                    && job.HostType == Lannoto.Vmb.SharedContracts.Data.Config.HostType.WINDOWS)
                {
                    string moved = this.operationControllerManager.GetVirtualMachineMovedHostName(job.JobType.OperationType, job.HostId, job.VirtualMachineSystemId);
                    if (!string.IsNullOrWhiteSpace(moved))
                    {
                        this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Job ID " + job.ID + " received but has a different host " + moved);
                        ServiceReturn result = null;
                        // The result is assigned inside the callback; if the callback never runs,
                        // result stays null and the job is kept locally.
                        this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(HostOperatingSystemType.Unknown), (proxy) =>
                        {
                            result = proxy.VirtualMachineMovedBetweenHosts(moved, job);
                        }, null, ServiceTimeoutType.Default, false);
                        if (result != null && result.ReturnResult == ServiceReturnResult.Success)
                        {
                            this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Job ID " + job.ID + " sent to agent to send to correct host: " + moved);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Job Id " + job.ID + " Failed to Check Owner", ex);
            }
            return true;
        }

        /// <summary>
        /// Admits each job in the batch independently. An exception for one job is caught, that job
        /// is marked failed, and the loop continues with the next job. The step order matters:
        /// archive insert, then preloaded config, then sub-operation update, OS, priority,
        /// concurrency, retention, identifier, then enqueue.
        /// </summary>
        private void AddJobBackgroundTask(List<Lannoto.Vmb.SharedContracts.Data.Jobs.Job> jobs)
        {
            foreach (Lannoto.Vmb.SharedContracts.Data.Jobs.Job job in jobs)
            {
                // Stays null until the archive insert succeeds; the catch blocks use it to decide
                // whether there is an archive record to mark as failed.
                string archivedJobId = null;
                try
                {
                    // Stamped in UTC before the ownership check, so even jobs that are forwarded
                    // carry the time they arrived.
                    job.EnqueueTime = DateTime.UtcNow;

                    // A forwarded job is skipped without a status change or archive entry; the
                    // receiving host is left to handle it.
                    if (!this.VirtualMachineOwnedByCurrentHost(job))
                    {
                        continue;
                    }

                    BackupAgentJobHouseKeeping.SetJobStatus(job, this.jobScheduler, VirtualMachineStateCurrentStatus.InQueue, this.logProvider);

                    // Insert job to history db so comms service can get the job status/progress when we give it back the bogus synthetic id.
                    archivedJobId = this.archivedJobProvider.Insert(job);

                    this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Job ID " + job.ID + " inserted in Job History with Archive Job Id " + archivedJobId);

                    // NOTE This MUST be set before setting the priority since priority relies on the preload config to find the start time
                    job.PreloadedConfig = this.operationControllerManager.GetControllerConfiguration(job);

                    // For backup, the suboperation type may change to include replication, so need to update the saved sub operation type
                    UpdateJobSubOperationType(job, archivedJobId);

                    // Throws when the host id is not found in configuration; that lands in the
                    // general catch and fails the job with the coded message.
                    job.HostOperatingSystem = this.GetHostOperatingSystem(job);

                    job.SetPriorityTimestamp();

                    this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), string.Format("Job ID {0} Priority Timestamp is {1} Operation Type: {2}", job.ID, job.PriorityTimestamp, job.JobType.OperationType));

                    // Non-offsite jobs get HostMaxConcurrency from the provider, except BACKFLUSH,
                    // which keeps whatever value it arrived with. OFFSITE_COPY instead fills
                    // HostMaxOffsiteConcurrency further down.
                    if (job.JobType.OperationType != JobOperationType.OFFSITE_COPY)
                    {
                        if (job.JobType.OperationType != JobOperationType.BACKFLUSH) //we dont need cluster config for thsi
                        {
                            job.HostMaxConcurrency = this.jobConcurrencyProvider.GetHostMaxConcurrency(job, this.configurationProvider);
                        }
                        this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),  MethodInfo.GetCurrentMethod().Name), string.Format("Job ID {0} Max Host Concurrency is {1}", job.ID, job.HostMaxConcurrency));
                    }

                    if (job.JobType.OperationType == JobOperationType.BACKUP)
                    {
                        // Assumes BACKUP jobs carry BackupParameters and a BackupPreloadedConfig.
                        // A different type throws InvalidCastException and ends in the general
                        // catch. Null parameters fail at the next line with a
                        // NullReferenceException, which takes the fixed-code catch path.
                        BackupParameters backupParams = (BackupParameters)job.OperationParameters;
                        // Retention settings already on the job are kept; only missing ones are
                        // filled from the VM's backup settings, with primary mapping for backups
                        // and secondary for offsite copies.
                        if (backupParams.RetentionPolicySettings == null)
                        {
                            BackupPreloadedConfig backupPL = (BackupPreloadedConfig)job.PreloadedConfig;
                            backupParams.RetentionPolicySettings = RetentionPolicyMapper.ToPrimaryRetentionSettings(backupPL.VirtualMachine.BackupSettings);
                        }
                    }
                    else if (job.JobType.OperationType == JobOperationType.OFFSITE_COPY)
                    {
                        OffsiteCopyParameters offsiteCopyParams = (OffsiteCopyParameters)job.OperationParameters;
                        if (offsiteCopyParams.RetentionPolicySettings == null)
                        {
                            OffsiteCopyPreloadedConfig offLinePL = (OffsiteCopyPreloadedConfig)job.PreloadedConfig;
                            offsiteCopyParams.RetentionPolicySettings = RetentionPolicyMapper.ToSecondaryRetentionSettings(offLinePL.VirtualMachine.BackupSettings);
                        }

                        // Uses the same provider call as above but stores the result in the
                        // offsite-specific field, leaving HostMaxConcurrency untouched.
                        job.HostMaxOffsiteConcurrency = this.jobConcurrencyProvider.GetHostMaxConcurrency(job, this.configurationProvider);
                        this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), string.Format("Job ID {0} Max Host Concurrency is {1}", job.ID, job.HostMaxOffsiteConcurrency));
                    }

                    this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), string.Format("Job ID {0} Priority Timestamp is {1}", job.ID, job.PriorityTimestamp));

                    // Get the concurrency identifier
                    var concurrencyId = this.jobConcurrencyProvider.GetConcurrencyIdentifier(job);
                    this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Concurrency Identifier for " + job.ID + " set to " + concurrencyId);
                    // Activity on another host aborts admission: the coded exception is caught
                    // below, the job is set Failed, and the code is recorded against its archive
                    // entry.
                    if (BackupAgentJobHouseKeeping.HasActvityOnAnotherHost(this.jobScheduler, this.logProvider, this.agentCustomAuthProxyHelper, this.connectionManager, job.ClusterId, job.VirtualMachineSystemId, job.HostId, job.JobType, job.HostType))
                    {
                        this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Job ID " + job.ID + " has activity on another Host. Ignoring.");
                        throw new Exception("ALTERR_JOB_RUNNING_001");
                    }

                    this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Instruct Job Worker to Enqueue Job with ID " + job.ID);
                    IJobWorker worker;
                    // Lookup and creation happen under one lock, so two batches with the same
                    // identifier share a single worker. Begin runs while the lock is still held,
                    // so ProcessNext never sees a worker that has not begun.
                    lock (workers)
                    {
                        if (!workers.TryGetValue(concurrencyId, out worker))
                        {
                            this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Creating Job Worker to handle Concurrency Identifier " + concurrencyId + " for Job with ID " + job.ID);
                            worker = this.jobWorkerFactory.CreateJobWorker();
                            this.workers.Add(concurrencyId, worker);
                            worker.Begin();
                            this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Created Job Worker to handle Concurrency Identifier " + concurrencyId + " for Job with ID " + job.ID);
                        }
                        else
                        {
                            this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Using existing Job Worker to handle Concurrency Identifier " + concurrencyId + " for Job with ID " + job.ID);
                        }
                    }

                    // A non-empty return identifies a job the worker displaced; that id is passed
                    // to DeleteByJobId to remove the matching archive entry.
                    string deleteArchivedId = worker.EnqueueOrReplace(job);
                    if (!string.IsNullOrWhiteSpace(deleteArchivedId))
                    {
                        this.archivedJobProvider.DeleteByJobId(deleteArchivedId);
                    }

                    // Gives the new job a chance to start at once instead of waiting up to 60
                    // seconds for the timer; ProcessNext swallows its own errors, so a failed pass
                    // does not fail this job.
                    this.ProcessNext();
                }
                catch (NullReferenceException nr)
                {
                    // A NullReferenceException records the fixed error code rather than the
                    // exception text; otherwise this branch matches the general one below.
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), nr);
                    // Wrapped separately so a failure to set the status does not prevent the
                    // archive record from being marked failed.
                    try
                    {
                        BackupAgentJobHouseKeeping.SetJobStatus(job, this.jobScheduler, VirtualMachineStateCurrentStatus.Failed, this.logProvider);
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), ex);
                    }
                    // Only when the archive insert had succeeded; a failure before that point
                    // leaves just the status change attempt.
                    if (!string.IsNullOrEmpty(archivedJobId))
                    {
                        List<ErrorMessage> errors = new List<ErrorMessage>() { ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BACKUPAGENTSERVICE_001"), "", ErrorMessageOperationType.JOB, ErrorMessageSeverity.Error, false) };
                        BackupAgentJobHouseKeeping.MarkJobAsFailedBeforeProcessingIt(job, errors, this.archivedJobProvider, this.errorRepositoryProvider, this.logProvider, this.jobArchivedSync, this.callbackProvider);
                    }
                }
                catch (Exception ex)
                {
                    // Records the actual exception, so coded exceptions such as the one for
                    // activity on another host or a missing host reach the error repository as
                    // thrown.
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), ex);
                    try
                    {
                        BackupAgentJobHouseKeeping.SetJobStatus(job, this.jobScheduler, VirtualMachineStateCurrentStatus.Failed, this.logProvider);
                    }
                    catch (Exception ex2)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), ex2);
                    }
                    if (!string.IsNullOrEmpty(archivedJobId))
                    {
                        List<ErrorMessage> errors = new List<ErrorMessage>() { ErrorMessageHandler.BuildFromException(DateTime.Now, ex, "", ErrorMessageOperationType.JOB, ErrorMessageSeverity.Error, false) };
                        BackupAgentJobHouseKeeping.MarkJobAsFailedBeforeProcessingIt(job, errors, this.archivedJobProvider, this.errorRepositoryProvider, this.logProvider, this.jobArchivedSync, this.callbackProvider);
                    }
                }
            }
        }

        /// <summary>
        /// Only for BACKUP jobs with BackupParameters. A default sub-operation becomes
        /// BACKUP_WITH_REPLICATION when the VM's settings enable replication, and the archive
        /// record is updated with the sub-operation for every such backup, even when it is
        /// unchanged. Example: UNDEFINED_OR_DEFAULT plus PerformReplication gives
        /// BACKUP_WITH_REPLICATION.
        /// </summary>
        private void UpdateJobSubOperationType(Lannoto.Vmb.SharedContracts.Data.Jobs.Job job, string archivedJobId)
        {
            if (job.JobType.OperationType == JobOperationType.BACKUP && job.OperationParameters is BackupParameters)
            {
                BackupPreloadedConfig config = (BackupPreloadedConfig)job.PreloadedConfig;
                if (job.JobType.SubOperationType == JobSubOperationType.UNDEFINED_OR_DEFAULT && config.VirtualMachine.BackupSettings.PerformReplication)
                {
                    job.JobType.SubOperationType = JobSubOperationType.BACKUP_WITH_REPLICATION;
                }

                this.archivedJobProvider.UpdateSubOperationType(archivedJobId, job.JobType.SubOperationType);
            }
        }

        /// <summary>
        /// Picks the host whose OS matters. Restore-family jobs use the restore target from
        /// RestoreParameters when present, otherwise the job's host. The listed host-less
        /// operations return Unknown without touching the database, and everything else uses the
        /// job's HostId.
        /// </summary>
        private Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType GetHostOperatingSystem(Lannoto.Vmb.SharedContracts.Data.Jobs.Job job)
        {
            switch (job.JobType.OperationType)
            {
                case JobOperationType.RESTORE:
                case JobOperationType.INSTANT_RESTORE:
                case JobOperationType.CDP_REPLICATE:
                case JobOperationType.RESTORE_AND_START:
                    if (job.OperationParameters is RestoreParameters parms)
                    {
                        return this.GetHostOperatingSystem(parms.RestoreToHost.ID);
                    }
                    return this.GetHostOperatingSystem(job.HostId);

                case JobOperationType.FLUSH_CLUSTER_CONFIG:
                case JobOperationType.MODIFY_OS_SERVICES:
                case JobOperationType.AGENT_VM_NAME_RESET_REGISTRY_CHANGE:
                case JobOperationType.CREATE_NEW_CLUSTER:
                case JobOperationType.ADD_BARE_METAL_RECOVERY_TEMPLATE_TEST:
                case JobOperationType.BackupLocationOptimization:
                case JobOperationType.RetentionCleanup:
                    //There is no host involved
                    return Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.Unknown;
                default:
                    return this.GetHostOperatingSystem(job.HostId);
            }
        }

        /// <summary>
        /// Opens a configuration context and unit of work just for this lookup; both are disposed
        /// on return or throw. A missing host throws a coded exception with the host id appended
        /// after a separator, while an Unknown OS is only logged and still returned.
        /// </summary>
        private Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType GetHostOperatingSystem(string hostId)
        {
            using (var shConfig = this.configurationProvider.DbContext)
            {
                using (IConfigurationUow configUow = shConfig.Object.CreateUnitOfWork(true))
                {
                    HostBase host = configUow.Hosts.GetBase(hostId, false);
                    if (host == null)
                    {
                        this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Host ID " + hostId + " not found");
                        throw new Exception("ALTERR_JOBMANAGER_004|^|" + hostId);
                    }

                    if (host.HostOperatingSystemType == HostOperatingSystemType.Unknown)
                    {
                        this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), hostId + " has unknown host operating system");
                    }

                    return host.HostOperatingSystemType;
                }
            }
        }

        /// <summary>
        /// EndInvoke completes the async call and rethrows anything that escaped
        /// AddJobBackgroundTask. Since that method catches per job, this mainly covers failures
        /// outside the loop body, and they are only logged.
        /// </summary>
        private void AddJobBackgroundTaskReady(IAsyncResult ar)
        {
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "AddJobBackgroundTaskReady");
            try
            {
                AddJobGroupDelegate caller = (AddJobGroupDelegate)ar.AsyncState;
                caller.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "AddJobBackgroundTaskReady", ex);
            }
        }

        /// <summary>
        /// Timer callback; the tick count is ignored and each tick is just one ProcessNext pass.
        /// </summary>
        private void ProcessWorkers(long count)
        {
            this.ProcessNext();
        }

        /// <summary>
        /// Resolves archive entries still marked in progress when the manager starts. API-triggered
        /// ones are deleted outright; all others get an error message, adjusted times and are
        /// marked failed. An exception stops the loop for the remaining jobs and is only logged.
        /// </summary>
        private void CleanJobsInProgress()
        {
            try
            {
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Instruct Archived Job Provider to Get Archived Jobs from Job History database which are in status InProgress");
                List<Vmb.SharedContracts.Data.Jobs.Job> result = this.archivedJobProvider.GetInProgress();
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), string.Format("Found {0} Archived Jobs which are in status InProgress or Unknown", result.Count()));
                foreach (Lannoto.Vmb.SharedContracts.Data.Jobs.Job job in result)
                {
                    if (job.TriggerType == TriggerType.API)
                    {
                        this.archivedJobProvider.DeleteByJobId(job.ID);
                    }
                    else
                    {
                        // ErrorTime uses local time while the operation times below use UTC.
                        ErrorMessage errorMessage = new ErrorMessage()
                        {
                            ErrorGroupGuid = "",
                            ErrorTime = DateTime.Now,
                            Items = new List<ErrorMessageItem>()
                            {
                                new ErrorMessageItem("ALTERR_JOBMANAGER_001", false)
                                {
                                    TopLevelItem = true
                                }
                            },
                            JobId = job.ID,
                            OperationType = ErrorMessageOperationType.JOB,
                            Severity = ErrorMessageSeverity.Error,
                            VmGuid = job.VirtualMachineSystemId,
                            VmName = job.VmName,
                            VssError = false
                        };

                        this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Instruct Error Repository Provider to Create Error Record for Job with ID " + errorMessage.JobId);

                        this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Instruct Archived Job Provider to clean (Set Job Status To Failed) all Archived Jobs from Job History database which are in status InProgress");
                        // Only timestamps that already have a value are overwritten with now in
                        // UTC; missing ones stay null. Example: TimeStarted set and TimeEnded null
                        // gives a new TimeStarted and TimeEnded still null. Without any
                        // OperationResult, both times are set to now.
                        if (job.OperationResult != null)
                        {
                            if (job.OperationResult.TimeStarted.HasValue)
                            {
                                job.OperationResult.TimeStarted = DateTime.Now.ToUniversalTime();
                            }
                            if (job.OperationResult.TimeEnded.HasValue)
                            {
                                job.OperationResult.TimeEnded = DateTime.Now.ToUniversalTime();
                            }
                        }
                        else
                        {
                            job.OperationResult = new Vmb.SharedContracts.Data.Controllers.BaseOperationResult()
                            {
                                TimeStarted = DateTime.Now.ToUniversalTime(),
                                TimeEnded = DateTime.Now.ToUniversalTime()
                            };
                        }
                        BackupAgentJobHouseKeeping.MarkJobAsFailedBeforeProcessingIt(job, new List<ErrorMessage>() { errorMessage }, this.archivedJobProvider, this.errorRepositoryProvider, this.logProvider, this.jobArchivedSync, this.callbackProvider);
                    }
                }

            }
            catch (Exception ex)
            {
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), string.Format("Failed to Clean Archived Jobs with status InProgress with error: {0}", ex));
            }

        }

        /// <summary>
        /// Copies each worker's active jobs into a new list under the lock, so callers can
        /// enumerate the result without holding the lock.
        /// </summary>
        public IEnumerable<Vmb.SharedContracts.Data.Jobs.Job> GetActiveJobList()
        {
            var returnObject = new List<Vmb.SharedContracts.Data.Jobs.Job>();
            lock (workers)
            {
                foreach (IJobWorker worker in workers.Values)
                {
                    returnObject.AddRange(worker.GetActiveJobs());
                }
            }
            return returnObject;
        }

        /// <summary>
        /// Same snapshot approach as GetActiveJobList, for queued jobs.
        /// </summary>
        public IEnumerable<Lannoto.Vmb.SharedContracts.Data.Jobs.Job> GetPendingJobList()
        {
            var returnObject = new List<Vmb.SharedContracts.Data.Jobs.Job>();
            lock (workers)
            {
                foreach (IJobWorker worker in workers.Values)
                {
                    returnObject.AddRange(worker.GetPendingJobs());
                }
            }
            return returnObject;
        }

        /// <summary>
        /// Same snapshot approach, using each worker's full job list.
        /// </summary>
        public IEnumerable<Lannoto.Vmb.SharedContracts.Data.Jobs.Job> GetJobList()
        {
            var returnObject = new List<Vmb.SharedContracts.Data.Jobs.Job>();
            lock (workers)
            {
                foreach (IJobWorker worker in workers.Values)
                {
                    returnObject.AddRange(worker.GetJobs());
                }
            }
            return returnObject;
        }

        /// <summary>
        /// Same snapshot approach, collecting progress containers from every worker.
        /// </summary>
        public IEnumerable<ProgressContainer> GetProgress()
        {
            var returnObject = new List<ProgressContainer>();
            lock (workers)
            {
                foreach (IJobWorker worker in workers.Values)
                {
                    returnObject.AddRange(worker.GetProgress());
                }
            }
            return returnObject;
        }

        /// <summary>
        /// Asks workers in turn and stops at the first one that reports the abort; an unknown id
        /// leaves every worker untouched and raises nothing here.
        /// </summary>
        public void Abort(string jobId)
        {
            lock (workers)
            {
                foreach (IJobWorker w in workers.Values)
                {
                    if (w.Abort(jobId))
                    {
                        break;
                    }
                }
            }
        }
    }
}
