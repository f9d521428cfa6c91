/*
 * Runs scheduled retention-cleanup jobs for local and network backup locations. A 10-second timer
 * checks each location's NextRun and builds a cleanup job for every overdue location. It can also
 * run a one-shot override list from the options. Jobs go into pendingJobs and start on operation
 * controllers, up to LocationDegreeOfParallelism at once and only one per backup location. When a
 * controller raises its Ready event, the job is archived, the location is rescheduled and the
 * timer routine runs again to fill the freed slot. When locks nest, locationSchedules is always
 * taken before jobsLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Interfaces.EventHandling;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Contracts.OffsiteServer.Data.Jobs;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
using Lannoto.Obs.SharedContracts;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.OptionSupport;
using Lannoto.Services.OffsiteServer.Library.Managers.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Common.Core;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.Logging;          
using Lannoto.Contracts.Interfaces.OptionSupport;    
using Lannoto.Providers.SblStore;

namespace Lannoto.Services.OffsiteServer.Library.Managers
{
    public class JobWorkerRetention : IJobWorker, IBusTransferOperationController, IInstructionOperationController
    {
        /// <summary>
        /// Captured from the trace context current at construction; timer and event callbacks wrap
        /// their work in a ScopedTraceSource over it.
        /// </summary>
        private readonly ITraceSource Tracer;
        /// <summary>
        /// Guards pendingJobs and activeJobs. Monitor locks are reentrant, so ProcessJobs can call
        /// PerformPriorityScheduling and Abort while holding it.
        /// </summary>
        private readonly object jobsLock = new object();
        /// <summary>
        /// Keyed by backup location ID; the dictionary object is also the lock that serialises the
        /// timer routine, priority requests and schedule updates.
        /// </summary>
        private readonly Dictionary<string, BackupLocationSchedule> locationSchedules;
        private readonly System.Timers.Timer monitorQueue = new System.Timers.Timer();
        /// <summary>
        /// Set to 1 while ScheduleRetentionTimer runs, so overlapping timer ticks or calls from
        /// JobReady return at once instead of waiting.
        /// </summary>
        private int timerEventExecuting;

        /// <summary>
        /// Ordered queue of jobs not yet started; priority jobs are inserted at index 0 so the
        /// drain loop in ProcessJobs reaches them first.
        /// </summary>
        private readonly List<JobInfoItem> pendingJobs;
        /// <summary>
        /// Keyed by job ID; an entry stays here from Start until JobReady dequeues it, including
        /// while an abort is pending.
        /// </summary>
        private readonly Dictionary<string, JobInfoItem> activeJobs;

        private OptionsManager options;

        private readonly IOffsiteServerProviderFactory providerFactory;
        private readonly ILogProvider logProvider;
        private readonly string typeName;

        /// <summary>
        /// Read from the options manager on each access, so option changes and the one-shot
        /// RunRetentionLocations reset take effect without restarting.
        /// </summary>
        private IRetentionCleanupControllerOptions retentionCleanupControllerOptions
            => options.GetOption<IRetentionCleanupControllerOptions>();

        /// <summary>
        /// The timer is created disabled and only ticks after Begin, but location schedules are
        /// loaded here so a NextRun already exists for every location.
        /// </summary>
        public JobWorkerRetention(IOffsiteServerProviderFactory providerFactory)
        {
            Tracer = TraceContext.Current.Source;
            this.providerFactory = providerFactory;
            logProvider = providerFactory.DefaultLogger;

            monitorQueue.Interval = 10000; // 10 seconds
            monitorQueue.Enabled = false;
            monitorQueue.Elapsed += ScheduleRetentionTimer;
            typeName = GetType().FullName;
            locationSchedules = new Dictionary<string, BackupLocationSchedule>();
            pendingJobs = new List<JobInfoItem>();
            activeJobs = new Dictionary<string, JobInfoItem>();
            options = new OptionsManager(SblStoreHelper.GetInception());
            UpdateLocationSchedules();
        }

        /// <summary>
        /// Picks the locations that are due, or those named in a one-shot override, and hands their
        /// jobs to ProcessJobs. ProcessJobs runs even with an empty list, and its drain loop is
        /// what starts pending jobs when a slot has freed up.
        /// </summary>
        private void ScheduleRetentionTimer(object sender, ElapsedEventArgs e)
        {
            // CompareExchange returns the old value, so a non-zero result means another run holds
            // the flag; returning here skips the finally block that would otherwise clear that
            // run's flag.
            if (Interlocked.CompareExchange(ref timerEventExecuting, 1, 0) != 0) return;
            lock (locationSchedules)
            {
                using (new ScopedTraceSource(Tracer))
                {
                    try
                    {
                        // With no schedules nothing runs, not even the drain of pendingJobs.
                        if (locationSchedules.Any())
                        {
                            var jobsToProcess = new List<JobInfoItem>();
                            // A non-null list is a one-shot request. It is cleared right after
                            // reading so it runs only once, whatever NextRun says.
                            var overrideRunRetention = retentionCleanupControllerOptions.RunRetentionLocations;
                            if (overrideRunRetention != null)
                            {
                                retentionCleanupControllerOptions.RunRetentionLocations = null;

                                IEnumerable<BackupLocationSchedule> includedBackupLocations =
                                    locationSchedules.Values.AsEnumerable();
                                // An empty override list selects every scheduled location. A
                                // non-empty one keeps the schedules whose location ToString
                                // matches an entry, ignoring case.
                                if (overrideRunRetention.Any())
                                {
                                    includedBackupLocations =
                                        includedBackupLocations.Where(schedule =>
                                            overrideRunRetention.Any(bl => bl
                                                .Equals(schedule.BackupLocation.ToString(),
                                                    StringComparison.OrdinalIgnoreCase)));
                                }

                                foreach (var schedule in includedBackupLocations)
                                {
                                    var jobInfo = CreateJobInfoItemForLocation(schedule);
                                    if (jobInfo != null)
                                    {
                                        jobsToProcess.Add(jobInfo);
                                    }
                                }
                            }
                            else
                            {
                                // Ordering by NextRun enqueues the most overdue locations first,
                                // so they take the free parallel slots before the others.
                                foreach (var locationSchedule in locationSchedules.OrderBy(schedule => schedule.Value.NextRun))
                                {
                                    if (locationSchedule.Value.NextRun < DateTimeOffset.Now)
                                    {
                                        var jobInfo = CreateJobInfoItemForLocation(locationSchedule.Value);
                                        if (jobInfo != null)
                                        {
                                            jobsToProcess.Add(jobInfo);
                                        }
                                    }
                                }
                            }
                            ProcessJobs(jobsToProcess);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure ends this pass. The finally block still releases the
                        // reentrancy flag, so the next tick tries again.
                        Tracer.Warn("Exception while processing retention", ex, this);
                    }
                    finally
                    {
                        Interlocked.Exchange(ref timerEventExecuting, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Queues a priority cleanup for the scheduled location whose ToString equals the given
        /// location's, ignoring case. An unmatched location is only logged and no job is created.
        /// </summary>
        public void StartPriorityRetentionCleanup(BackupLocation runRetentionLocation)
        {
            lock (locationSchedules)
            {
                using (new ScopedTraceSource(Tracer))
                {
                    var locationToRunRetention = locationSchedules.Values
                        .Where(ls => runRetentionLocation.ToString().Equals(ls.BackupLocation.ToString(), StringComparison.OrdinalIgnoreCase))
                        .FirstOrDefault();
                    if (locationToRunRetention != null)
                    {
                        Tracer.Info($"Location {locationToRunRetention.BackupLocation.ToString()} matched with scheduled locations", this);
                        // The priority flag makes ProcessJobs route this job through
                        // PerformPriorityScheduling, which may displace or abort other jobs.
                        var jobInfo = CreateJobInfoItemForLocation(locationToRunRetention, true);

                        if (jobInfo != null)
                        {
                            JobInfoItem[] jobs = { jobInfo };
                            ProcessJobs(jobs);
                        }
                    }
                    else
                    {
                        Tracer.Info($"Location {runRetentionLocation} was not matched with scheduled locations", this);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the next local-time occurrence of DefaultElapsedTime. For example, with
        /// DefaultElapsedTime 02:00 and a current time of 14:30, today's 02:00 is already past, so
        /// the result is 02:00 tomorrow; at 01:00 it would be 02:00 today.
        /// </summary>
        private DateTimeOffset CalculateNextRun(BackupLocation location)
        {
            var now = DateTimeOffset.Now;

            // LocalDateTime.Date keeps the local kind, so the new DateTimeOffset takes the
            // machine's local offset.
            var desiredRun = new DateTimeOffset(now.LocalDateTime.Date + retentionCleanupControllerOptions.DefaultElapsedTime);
            if (desiredRun < now)
            {
                desiredRun += TimeSpan.FromDays(1);
            }

            Tracer.Debug("Scheduling next retention cleanup", new Dictionary<string, object>
            {
                { "BackupLocationId", location.ID },
                { "BackupLocation",  location.ToString() },
                { "NextRun", desiredRun },
                { "Remaining", (desiredRun - now).FormatTimeSpanAsHumanReadable() },
            }, this);

            return desiredRun;
        }

        /// <summary>
        /// Builds a cleanup job from current configuration and registers its store token. On any
        /// failure it pushes the location's NextRun to the next daily slot and returns null, and
        /// callers skip null.
        /// </summary>
        private JobInfoItem CreateJobInfoItemForLocation(BackupLocationSchedule locationSchedule, bool isPriority = false)
        {
            try
            {
                var entityRetentionPolicies = new Dictionary<string, RetentionSettings>();

                bool backupHealthMonitorEnabled;
                using (var config = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    backupHealthMonitorEnabled = config.DataVerificationSettings.Get()?.DataVerificationSettingEnabled ?? false;

                    // Only policies with RetentionDays above zero are kept. When two entities map
                    // to the same retention key, the first one read wins and later ones are
                    // ignored.
                    foreach (var erp in config.EntityRetentionPolicies.Get())
                    {
                        var key = RetentionHelper.GetRetentionKey(erp.Entity);
                        if (erp.RetentionDays > 0 && !entityRetentionPolicies.ContainsKey(key))
                        {
                            entityRetentionPolicies.Add(key, new RetentionSettings()
                            {
                                Archive = new Archive() { ArchiveType = ArchiveType.None },
                                BackupDaysToKeep = erp.RetentionDays
                            });

                        }
                    }
                }

                // The job ID is a fresh GUID string, which AddStoreAuthToken and
                // RemoveStoreAuthToken parse back into a Guid.
                var job = new Job
                {
                    ID = Guid.NewGuid().ToString(),
                    JobType = new JobType
                    {
                        OperationType = JobOperationType.ScheduledRetentionCleanup
                    },
                    OperationParameters = new RetentionCleanupParameters
                    {
                        CleanupLocationIsDriveRotation = false,
                        BackupHealthMonitorEnabled = backupHealthMonitorEnabled,
                        CleanupLocation = locationSchedule.BackupLocation,
                        RootFolderName = "VMB9",
                        VmsRetentionSettings = entityRetentionPolicies
                    }
                };

                Tracer.Info($"Creating retention job with ID {job.ID} for location {locationSchedule.BackupLocation}", this);
                // Rethrows on failure, so the catch below reschedules the location instead of
                // returning a job with no token.
                AddStoreAuthToken(job);
                return new JobInfoItem() { Job = job, LocationSchedule = locationSchedule, HasPriority = isPriority };

            }
            catch (Exception ex)
            {
                Tracer.Warn($"Something went wrong while processing retention job for location: {locationSchedule.BackupLocation.ID}", ex, this);
                locationSchedule.NextRun = CalculateNextRun(locationSchedule.BackupLocation);
                return null;
            }
        }

        /// <summary>
        /// First enqueues the given jobs, then starts pending jobs while slots are free. For
        /// example, with parallelism 2, an active job on location A and pending [A2, B, C]: A2 is
        /// skipped because A is busy, B starts and fills the second slot, and A2 and C wait.
        /// </summary>
        private void ProcessJobs(IEnumerable<JobInfoItem> jobsToProcess)
        {
            lock (jobsLock)
            {
                foreach (var jobInfo in jobsToProcess)
                {
                    Tracer.Info($"Enqueueing job {jobInfo.Job.ID} to pending queue.", this);
                    // Pushing NextRun 20 days ahead keeps the timer from picking this location
                    // again while its job waits or runs; JobReady or a failed job creation later
                    // sets the real next run.
                    jobInfo.LocationSchedule.NextRun = DateTimeOffset.Now.Add(TimeSpan.FromDays(20));

                    if (jobInfo.HasPriority)
                    {
                        PerformPriorityScheduling(jobInfo);
                        continue;
                    }

                    // A normal job is dropped if its location already has a pending or active job.
                    // Its NextRun has still been pushed out above.
                    if (pendingJobs.Any(info => info.LocationSchedule.BackupLocation.ID == jobInfo.LocationSchedule.BackupLocation.ID) ||
                        activeJobs.Any(activeJob => activeJob.Value.LocationSchedule.BackupLocation.ID == jobInfo.LocationSchedule.BackupLocation.ID))
                    {
                        Tracer.Debug("A retention job with the same backup location ID " +
                            $"{jobInfo.LocationSchedule.BackupLocation.ID} is already scheduled. " +
                            "Skipping queueing.", this);
                        continue;
                    }

                    pendingJobs.Add(jobInfo);
                }

                var i = 0;
                // The index i only moves forward when a job is skipped; RemoveAt shifts the next
                // item into position i.
                while (activeJobs.Count < retentionCleanupControllerOptions.LocationDegreeOfParallelism && i < pendingJobs.Count)
                {
                    var pendingJobInfo = pendingJobs[i];
                    if (activeJobs.Any(activeJob => activeJob.Value.LocationSchedule.BackupLocation.ID == pendingJobInfo.LocationSchedule.BackupLocation.ID))
                    {
                        // job with same location already in active
                        i++;
                        continue;
                    }

                    pendingJobs.RemoveAt(i);

                    try
                    {
                        // A failed archive insert is only logged and the job still starts.
                        providerFactory.ArchivedJobProvider.Insert(pendingJobInfo.Job);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warn("Failed to insert Job ID: " + pendingJobInfo.Job.ID, ex, this);
                    }

                    var controller = providerFactory.OperationControllerManager.GetOperationControllerInstance(logProvider, pendingJobInfo.Job, false);
                    pendingJobInfo.OperationController = controller;

                    pendingJobInfo.AddEventSubscription(((BaseEventTrigger)controller.StartedEvent).Triggered.Subscribe(Controller_JobStartedEvent));
                    // pendingJobInfo is declared inside the loop body, so each closure captures
                    // its own item and schedule.
                    pendingJobInfo.AddEventSubscription(((BaseEventTrigger)controller.ReadyEvent).Triggered.Subscribe(trigger => Controller_JobReadyEvent(trigger, pendingJobInfo.LocationSchedule)));
                    pendingJobInfo.AddEventSubscription(((BaseEventTrigger)controller.MessageEvent).Triggered.Subscribe(Controller_MessageEvent));

                    Tracer.Debug("Instructed the Operation Controller for Retention Job with ID " +
                        $"{pendingJobInfo.Job.ID} to Start", this);

                    pendingJobInfo.OperationController.Start();
                    // Added under jobsLock after Start; the entry is only removed through
                    // DequeueAndGetActiveJob.
                    activeJobs.Add(pendingJobInfo.Job.ID, pendingJobInfo);
                }
            }
        }

        /// <summary>
        /// Makes room for a priority job, then places it at the head of pendingJobs. A pending job
        /// on the same location is replaced. An active one on that location is aborted unless an
        /// abort is already pending. When every slot is busy, the first active job found that is
        /// neither priority nor already aborting is aborted. Aborted jobs keep their slot until
        /// JobReady, so the priority job starts on a later drain.
        /// </summary>
        private void PerformPriorityScheduling(JobInfoItem jobInfo)
        {
            lock (jobsLock)
            {
                var samePendingJobIndex = pendingJobs.FindIndex(pendingJob => pendingJob.LocationSchedule.BackupLocation.ID == jobInfo.LocationSchedule.BackupLocation.ID);

                if (samePendingJobIndex >= 0)
                {
                    Tracer.Info($"A retention job with the same backup location ID " +
                        $"{jobInfo.LocationSchedule.BackupLocation.ID} is already scheduled to run. " +
                        $"Replacing job with new one.", this);

                    pendingJobs.RemoveAt(samePendingJobIndex);
                }
                else
                {
                    var sameActiveJob = activeJobs.FirstOrDefault(info => info.Value.LocationSchedule.BackupLocation.ID == jobInfo.LocationSchedule.BackupLocation.ID).Value;

                    if (sameActiveJob != null)
                    {
                        if (!sameActiveJob.OperationController.IsAbortPending())
                        {
                            Tracer.Info($"A retention job on the same location ID " +
                                $"{jobInfo.LocationSchedule.BackupLocation.ID} is currently running. " +
                                $"Aborting job with Id: {sameActiveJob.Job.ID} due to same backup location.", this);

                            // This repeats the search made above, so it aborts the same job as
                            // sameActiveJob.
                            Abort(activeJobs.FirstOrDefault(activeJob => activeJob.Value.LocationSchedule.BackupLocation.ID
                                 == jobInfo.LocationSchedule.BackupLocation.ID).Value.Job);
                        }
                    }
                    else if (activeJobs.Count >= retentionCleanupControllerOptions.LocationDegreeOfParallelism)
                    {
                        // If no candidate exists, for example when every active job is itself a
                        // priority job, nothing is aborted and the priority job just waits at the
                        // head of the queue.
                        var activeJobToAbort = activeJobs.FirstOrDefault(
                            activeJob => !activeJob.Value.HasPriority && !activeJob.Value.OperationController.IsAbortPending()).Value;
                        var abortStatus = activeJobToAbort != null && Abort(activeJobToAbort.Job);

                        Tracer.Debug($"Active queue is full. " +
                            $"Found and aborted candidate job: {abortStatus}", activeJobToAbort, this);
                    }
                }

                pendingJobs.Insert(0, jobInfo);
            }
        }

        /// <summary>
        /// Starts the periodic checks; schedules were already loaded in the constructor.
        /// </summary>
        public void Begin(bool async)
        {
            monitorQueue.Enabled = true;
            monitorQueue.Start();
            Tracer.Info("Start monitoring retention queue", this);
        }

        /// <summary>
        /// Stops the timer and disposes the options manager that retentionCleanupControllerOptions
        /// reads from; the return value is always null.
        /// </summary>
        public JobResultResponse End(bool async)
        {
            monitorQueue.Stop();
            monitorQueue.Enabled = false;
            Tracer.Info("Stop monitoring retention queue", this);
            options.Dispose();
            return null;
        }

        /// <summary>
        /// This worker reports no status; it always returns null.
        /// </summary>
        public JobStatusResponse GetJobStatus()
        {
            return null;
        }

        public string SessionId { get; }

        /// <summary>
        /// Neither job listing nor Peek is supported by this worker, and both always throw.
        /// </summary>
        public IEnumerable<Job> GetJobs()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// No progress is reported; it always returns null.
        /// </summary>
        public IEnumerable<Lannoto.Contracts.Data.Controllers.ProgressContainer> GetProgress()
        {
            return null;
        }

        public Job Peek()
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// For an active job it only asks the controller to abort, and the entry stays in
        /// activeJobs until JobReady. A pending job is removed at once. It returns false when the
        /// ID is in neither collection.
        /// </summary>
        public bool Abort(Job job)
        {
            lock (jobsLock)
            {
                if (activeJobs.TryGetValue(job.ID, out var jobInfoItem))
                {
                    jobInfoItem.OperationController.Abort();
                    Tracer.Info($"Aborted active job with Id {job.ID}.", this);
                    return true;
                }

                var pendingJobIndex = pendingJobs.FindIndex(info => info.Job.ID == job.ID);
                if (pendingJobIndex >= 0)
                {
                    pendingJobs.RemoveAt(pendingJobIndex);
                    Tracer.Info($"Aborted pending job with Id {job.ID}.", this);
                    return true;
                }
            }

            return false;
        }

        public event EventHandler ReadyEvent;

        /// <summary>
        /// Casts the trigger to MessageEventTrigger and forwards its error messages to the error
        /// repository under this worker's type name.
        /// </summary>
        private void Controller_MessageEvent(IEventTrigger eventTrigger)
        {
            using (new ScopedTraceSource(Tracer))
            {
                JobHouseKeepingMethods.SendErrorMessagesForActiveJob(
                    ((MessageEventTrigger)eventTrigger).ErrorMessages, typeName, providerFactory.ErrorRepositoryProvider, logProvider);
            }
        }

        /// <summary>
        /// Casts to JobEventTrigger; an event of another trigger type would throw here, outside the
        /// try block in JobStarted.
        /// </summary>
        private void Controller_JobStartedEvent(IEventTrigger eventTrigger)
        {
            using (new ScopedTraceSource(Tracer))
            {
                var jobEvent = (JobEventTrigger)eventTrigger;
                JobStarted(jobEvent);
            }
        }

        private void Controller_JobReadyEvent(IEventTrigger eventTrigger, BackupLocationSchedule locationSchedule)
        {
            using (new ScopedTraceSource(Tracer))
            {
                var jobEvent = (JobEventTrigger)eventTrigger;
                JobReady(jobEvent, locationSchedule);
            }
        }

        /// <summary>
        /// Collects the IDs of the primary backup locations assigned to the returned user accounts.
        /// The set ignores case, and UpdateLocationSchedules leaves these locations out of
        /// scheduling.
        /// </summary>
        private HashSet<string> GetReplicationLocationIDs(IConfigUow uow)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var userAccounts = uow.UserAccounts.Get(true, false, true).ToList();
            foreach (var userAccount in userAccounts)
            {
                uow.UserAccountLocations.GetBackupLocation(userAccount.ID, out BackupLocation primaryLocation);
                if (primaryLocation != null)
                {
                    result.Add(primaryLocation.ID);
                }
            }

            return result;
        }

        /// <summary>
        /// Brings locationSchedules in line with configuration: only local and network locations
        /// outside the user-account set are kept. Removed locations also have their pending and
        /// active jobs aborted. New locations get a fresh NextRun, while existing ones keep their
        /// NextRun and only get the updated BackupLocation object.
        /// </summary>
        public void UpdateLocationSchedules()
        {

            lock (locationSchedules)
            {
                Dictionary<string, BackupLocation> existingLocations;
                using (var uow = providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    var replicationLocationIDs = GetReplicationLocationIDs(uow);

                    existingLocations = uow.BackupLocations.Get(true).Where(
                        bl =>
                            (bl.LocationType == Vmb.SharedContracts.Data.Config.LocationType.Local || bl.LocationType == Vmb.SharedContracts.Data.Config.LocationType.Network) &&
                            !replicationLocationIDs.Contains(bl.ID))
                        .ToDictionary(bl => bl.ID);
                }

                var staleLocations = locationSchedules.Keys.Except(existingLocations.Keys).ToArray();

                foreach (var locationID in staleLocations)
                {
                    locationSchedules.Remove(locationID);

                    lock (jobsLock)
                    {
                        // ToList copies the queue because Abort removes pending jobs from it
                        // during the loop.
                        foreach (var pendingJob in pendingJobs.ToList())
                        {
                            if (pendingJob.LocationSchedule.BackupLocation.ID == locationID)
                            {
                                Abort(pendingJob.Job);
                            }
                        }

                        // Iterating activeJobs directly works because Abort on an active job only
                        // signals its controller and leaves the dictionary unchanged.
                        foreach (var activeJob in activeJobs)
                        {
                            if (activeJob.Value.LocationSchedule.BackupLocation.ID == locationID)
                            {
                                Abort(activeJob.Value.Job);
                            }
                        }
                    }
                }

                foreach (var item in existingLocations)
                {
                    if (!locationSchedules.TryGetValue(item.Key, out var schedule))
                    {
                        schedule = new BackupLocationSchedule()
                        {
                            BackupLocation = item.Value,
                            NextRun = CalculateNextRun(item.Value)
                        };
                        locationSchedules.Add(item.Key, schedule);
                    }
                    else
                    {
                        // Replacing only the location object keeps any NextRun already pushed out
                        // by a queued or running job.
                        schedule.BackupLocation = item.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Marks the job result as in progress when one exists. Failures are logged and never reach
        /// the controller.
        /// </summary>
        private void JobStarted(JobEventTrigger e)
        {
            try
            {
                Tracer.Info($"Job with ID {e.Job.ID} has started.", this);

                if (e.Job.OperationResult != null)
                {
                    e.Job.OperationResult.JobResult = Vmb.SharedContracts.Data.Controllers.BaseResult.InProgress;
                }
            }
            catch (Exception ex)
            {
                Tracer.Info($"Failed to handle Job Started event for Job ID: {e.Job.ID} with ERROR: {ex}", this);
            }
        }

        /// <summary>
        /// Final step for a finished job: it releases the store token, archives the job as
        /// completed and reschedules the location. It then removes the job from activeJobs and
        /// records failures when the controller did not end Ready. Any exception, including a job
        /// missing from activeJobs, is logged and skips the remaining steps.
        /// </summary>
        private void JobReady(JobEventTrigger e, BackupLocationSchedule locationSchedule)
        {
            try
            {
                Tracer.Info($"Job with ID {e.Job.ID} is Ready.", this);
                RemoveStoreAuthToken(e.Job);

                JobHouseKeepingMethods.MarkJobAsCompleted(e.Job, typeName, providerFactory.ArchivedJobProvider,
                    providerFactory.DataVerificationDatabaseProvider, logProvider);
                locationSchedule.NextRun = CalculateNextRun(locationSchedule.BackupLocation);

                // This throws if the job is not active, so nothing after it runs for an unknown
                // job.
                JobInfoItem jobInfoItem = DequeueAndGetActiveJob(e.Job.ID); // Remove and get from ActiveJobs
                // Errors and status are read before Dispose, which releases the item.
                var controllerErrors = jobInfoItem.OperationController.GetErrors();
                var status = jobInfoItem.OperationController.GetOperationStatus();
                jobInfoItem.Dispose();

                if (status != Vmb.SharedContracts.Data.Controllers.OperationControllerStatus.Ready)
                {
                    var errorMessages = new List<ErrorMessage>();
                    if (controllerErrors != null && controllerErrors.Count > 0)
                    {
                        errorMessages.AddRange(controllerErrors);
                    }
                    else
                    {
                        // If the controller gives no errors of its own, this generic error code is
                        // recorded so the failed job still carries an error message.
                        errorMessages.Add(ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_JOBWORKER_001"), ""));
                    }

                    JobHouseKeepingMethods.MarkJobAsFailedBeforeProcessingIt(e.Job, errorMessages, providerFactory.ErrorRepositoryProvider,
                        providerFactory.ArchivedJobProvider, logProvider);
                }

                // Called directly so the freed slot is filled at once; if the timer routine is
                // already running, the reentrancy flag makes this call return without doing
                // anything.
                ScheduleRetentionTimer(null, null);
            }
            catch (Exception ex)
            {
                Tracer.Warn($"Failed to handle Job Ready event for Job ID: {e.Job.ID} with ERROR: {ex}", this);
            }
        }

        /// <summary>
        /// Removes and returns an active job under jobsLock. It throws InvalidOperationException
        /// when the ID is not active.
        /// </summary>
        private JobInfoItem DequeueAndGetActiveJob(string jobId)
        {
            lock (jobsLock)
            {
                if (activeJobs.TryGetValue(jobId, out var removedJob))
                {
                    activeJobs.Remove(jobId);
                    return removedJob;
                }
                throw new InvalidOperationException($"Job with Id: {jobId} was not found in active queue.");
            }
        }

        /// <summary>
        /// Registers the job's store token under its GUID. Errors are logged and rethrown so job
        /// creation fails.
        /// </summary>
        private void AddStoreAuthToken(Job job)
        {
            try
            {
                SblAuthTokenManager.AddToken(Guid.Parse(job.ID), job.StoreAuthToken);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Error while adding SBL auth token for job " + job.ID, e);
                throw;
            }
        }

        /// <summary>
        /// The counterpart of AddStoreAuthToken. Errors are only logged, so completion handling
        /// goes on without the token being removed.
        /// </summary>
        private void RemoveStoreAuthToken(Job job)
        {
            try
            {
                SblAuthTokenManager.RemoveToken(Guid.Parse(job.ID), job.StoreAuthToken);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Error while removing SBL auth token for job " + job.ID, e);
            }
        }

        #region Not Implemented for retention

        /// <summary>
        /// Bus transfers and instructions do not apply to retention jobs; every member in this
        /// region throws NotImplementedException.
        /// </summary>
        public StartBusTransferResponse StartBusTransfer()
        {
            throw new NotImplementedException();
        }

        public void SetBusTcpClient(TcpClient tcpClient)
        {
            throw new NotImplementedException();
        }

        public void EndBusTransfer()
        {
            throw new NotImplementedException();
        }

        public InstructionResponse ProcessInstruction(Instruction instruction, bool async)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
