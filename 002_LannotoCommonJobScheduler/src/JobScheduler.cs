/*
 * Runs jobs from a timer-driven pass. Callers add jobs that are queued, run once, or recur on a
 * TimeSpan schedule, and a one-shot System.Threading.Timer starts a BackgroundWorker pass. That
 * pass starts each due job on its own thread, or inline for JobTask jobs, and records it in a
 * running-jobs dictionary. When the pass ends, the completion handler re-arms the timer for the
 * earliest next recurring run, while AddJob and JobFinished fire the timer at once. All state is
 * static and guarded by one lock, so Init must run before jobs are added or aborted because
 * logging dereferences the logger it assigns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Lannoto.Common.JobScheduler.Logging;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Common.JobScheduler
{
    /// <summary>
    /// Singleton front end; the private constructor leaves Instance as the only way to get an
    /// object, though every member works on the shared static state.
    /// </summary>
    public class JobScheduler : IJobScheduler
    {
        #region Variables

        /// <summary>
        /// Assigned only in Init; LogInfo dereferences it with no null check, so logging before
        /// Init fails.
        /// </summary>
        private static ITraceSource Logger;
        /// <summary>
        /// One-shot timer: every Change call in this class passes a period of -1
        /// (Timeout.Infinite), so it fires once per arming and must be re-armed after each pass.
        /// </summary>
        private static Timer Timer;
        /// <summary>
        /// Runs one scheduler pass at a time; DoTimerEvent checks IsBusy first because
        /// RunWorkerAsync throws while a pass is still running.
        /// </summary>
        private static BackgroundWorker MainThread;
        /// <summary>
        /// Earliest next run among the recurring jobs seen in the current pass; reset to null at
        /// the start of each pass and copied into NextScheduledJobTime afterwards.
        /// </summary>
        private static DateTime? ClosestNextJobRun;
        /// <summary>
        /// Time the timer is aimed at; AddJob lowers it for a new recurring job that is due sooner,
        /// each pass replaces it, and the completion handler reads it to compute the due time.
        /// </summary>
        private static DateTime NextScheduledJobTime;

        private static JobScheduler JobSchedulerInstance;

        /// <summary>
        /// Jobs waiting for ShouldQueue to return false; each pass starts the ones that no longer
        /// need to wait, and CleanQueuedJobFromList drops them once AlreadyRun is set.
        /// </summary>
        private static List<Job> QueuedJobsList = new List<Job>();
        /// <summary>
        /// Run-once and recurring jobs; run-once entries are dropped by CleanRunOnceJobFromList
        /// after they have run, while recurring entries stay until removed or cleared.
        /// </summary>
        private static List<Job> RunOnceAndScheduledJobsList = new List<Job>();
        /// <summary>
        /// Started jobs mapped to their thread, or to null for JobTask jobs that have no dedicated
        /// thread; used for concurrency checks, in-progress queries and aborts.
        /// </summary>
        private static Dictionary<Job, Thread> RunningJobThreadDict = new Dictionary<Job, Thread>();

        /// <summary>
        /// Guards only the lazy creation of the singleton.
        /// </summary>
        private static readonly object LockJobScheduler = new object();
        /// <summary>
        /// Guards all other shared state; several methods take it again while already holding it,
        /// which works because Monitor locks are re-entrant for the same thread.
        /// </summary>
        private static readonly object LockCommonVariables = new object();

        #endregion

        #region Constructors

        private JobScheduler()
        {
        }

        public static JobScheduler Instance
        {
            get
            {
                // The check and the creation happen under the same lock, so concurrent first calls
                // get one instance.
                lock (LockJobScheduler)
                {
                    if (JobSchedulerInstance == null)
                    {
                        JobSchedulerInstance = new JobScheduler();
                    }
                }
                return JobSchedulerInstance;
            }
        }

        #endregion

        #region Main

        /// <summary>
        /// Static so that static helpers such as DoTimerEvent can log; they pass null as the
        /// caller.
        /// </summary>
        public static void LogInfo(string logMessage, object caller)
        {
            Logger.Info(logMessage, caller);
        }

        public void Init(ITraceSource logger)
        {
            // When no logger is supplied, the shared tracer is configured and a trace source named
            // for the scheduler is created instead.
            if (logger == null)
            {
                ServiceTracing.ConfigureCommonTracer();
                logger = ServiceTracing.InitTraceSource("JobScheduler");
            }
            Logger = logger;
            // The worker's DoWork runs a pass and its completion handler re-arms the timer;
            // together they form the loop that keeps the scheduler going.
            MainThread = new BackgroundWorker();
            MainThread.DoWork += MainThreadDoWork;
            MainThread.RunWorkerCompleted += MainThreadWorkerCompleted;
            Timer = new Timer(TimerElapsed);
            // Fires the first pass straight away instead of waiting for a job to be added.
            Timer.Change(0, -1);
        }

        #endregion

        #region Adding Jobs

        /// <summary>
        /// Routes a job by its flags. It is queued when ShouldQueue is true and it has no schedule,
        /// treated as run-once when RunOnce is set, and treated as recurring otherwise. Queued and
        /// run-once additions fire the timer at once, while recurring additions only move the timer
        /// earlier if the new job is due sooner. A recurring job must have a Schedule value,
        /// because Schedule.Value is read without a check.
        /// </summary>
        public void AddJob(Job job)
        {
            var firstStart = true;

            LogInfo(string.Format("Adding job with id: {0} of type: {1}", job.JobId, job.GetType()), this);
            // Cleaning first removes finished threads and already-run jobs, so the concurrency
            // check below sees only jobs that are still registered.
            CleanLists();

            if ((job.ShouldQueue() && !job.Schedule.HasValue))
            {
                LogInfo(string.Format("Queued job: {0} of type: {1} has been added to the queued list", job.JobId, job.GetType()), this);
                lock (LockCommonVariables)
                {
                    QueuedJobsList.Add(job);
                }
            }
            else if (job.RunOnce)
            {
                // A non-concurrent run-once job is dropped, not deferred, when an unfinished job
                // of the same type exists; the timer still fires below because firstStart stays
                // true.
                if (!job.CanRunConcurrently())
                {
                    if (!CheckIfCurrentJobsInProgess(job))
                    {
                        lock (LockCommonVariables)
                        {
                            RunOnceAndScheduledJobsList.Add(job);
                        }
                        LogInfo(string.Format("Job with id: {0} with type: {1} was added " + "because no other active jobs with same type were detected.", job.JobId, job.GetType()), this);
                    }
                    else
                    {
                        LogInfo(string.Format("Job with id: {0} could not be added as a job with the same type is already running.", job.JobId), this);
                    }
                }
                else
                {
                    lock (LockCommonVariables)
                    {
                        RunOnceAndScheduledJobsList.Add(job);
                    }
                    LogInfo(string.Format("Job with id: {0} with type: {1} was added " + "because concurrency is allowed.", job.JobId, job.GetType()), this);
                }
            }
            else
            {
                LogInfo(string.Format("Job last run: {0}", job.LastRun), this);
                // The logged next time is LastRun plus Schedule, the same sum
                // CheckAndUpdateNextScheduleTime uses; for example, LastRun 10:00 with a 15 minute
                // schedule gives 10:15.
                LogInfo(string.Format("Job next schedule: {0}", job.LastRun.Add(job.Schedule.Value)), this);
                lock (LockCommonVariables)
                {
                    RunOnceAndScheduledJobsList.Add(job);
                }
                // Recurring jobs wait for their schedule rather than triggering an immediate pass.
                firstStart = false;
            }

            if (firstStart)
            {
                LogInfo(string.Format("Firing schedule straight away as job is run once jobId: {0}", job.JobId), this);
                Timer.Change(0, -1);
            }
            else
            {
                // Runs after the job is in the list, so the first recurring job makes the count
                // check there equal one and sets the target directly.
                CheckAndUpdateNextScheduleTime(job.LastRun, job.Schedule.Value);
            }
        }

        /// <summary>
        /// Re-fires the timer so that queued jobs held back by a finished job get a pass. The
        /// completion handler re-arms the timer only when the run-once and scheduled list is not
        /// empty, so otherwise the queue would be checked again only on the next AddJob or
        /// JobFinished.
        /// </summary>
        public void JobFinished(Guid jobId)
        {
            LogInfo(string.Format("Firing schedule straight away as job is run once jobId: {0} has completed. We need to check for any queued jobs.", jobId), this);
            Timer.Change(0, -1);
        }

        #endregion

        #region RemoveJobs

        /// <summary>
        /// Returns unfinished running jobs, optionally only those whose exact runtime type is in
        /// jobTypes, so subclasses of a listed type do not match. The dictionary is copied under
        /// the lock, and the JobCompleted filter runs on the copy afterwards.
        /// </summary>
        public List<Job> GetInProgressJobsWithTypes(List<Type> jobTypes = null)
        {
            LogInfo("Get jobs in progress with types called from job scheduler.", this);

            List<KeyValuePair<Job, Thread>> jobsToCheck;
            lock (LockCommonVariables)
            {
                if (jobTypes != null)
                {
                    LogInfo("Filtering by " + string.Join(",", jobTypes.Select(c => c.ToString())), this);
                    jobsToCheck = RunningJobThreadDict.Where(x => jobTypes.Contains(x.Key.GetType())).ToList();
                }
                else
                {
                    jobsToCheck = RunningJobThreadDict.ToList();
                }
            }
            LogInfo(string.Format("Jobs found {0}", jobsToCheck.Count()), this);
            // JobTask entries have no thread and are not removed by thread cleanup, so
            // JobCompleted, not the presence of an entry, decides what counts as in progress.
            return jobsToCheck.Where(c => c.Key.JobCompleted == false).Select(c => c.Key).ToList();
        }

        /// <summary>
        /// Only stops future runs; a job that has already started keeps running and stays in the
        /// running-jobs dictionary.
        /// </summary>
        public void RemoveJob(Job job)
        {
            lock (LockCommonVariables)
            {
                RunOnceAndScheduledJobsList.Remove(job);
            }
        }

        /// <summary>
        /// Aborts running jobs before queued ones and returns only the running-job result, because
        /// the queued part always reports true. Matching uses the exact runtime type, and null
        /// means all jobs. Scheduled entries are left in place; ClearScheduledJobs removes those.
        /// </summary>
        public bool AbortAllJobsWithType(bool isAsync = true, Type jobType = null)
        {
            var cancelRunningJobs = AbortAllRunningJobsWithType(isAsync, jobType);
            AbortAllQueuedJobsWithType(jobType);
            return cancelRunningJobs;
        }

        private bool AbortAllRunningJobsWithType(bool isAsync = true, Type jobType = null)
        {
            if (jobType != null)
            {
                LogInfo("Abort all running jobs called from job scheduler with type " + jobType + ".", this);
            }
            else
            {
                LogInfo("Abort all running jobs called from job scheduler.", this);
            }
            List<KeyValuePair<Job, Thread>> jobsToCancel;
            lock (LockCommonVariables)
            {
                if (jobType != null)
                {
                    jobsToCancel = RunningJobThreadDict.Where(x => x.Key.GetType() == jobType).ToList();
                }
                else
                {
                    jobsToCancel = RunningJobThreadDict.ToList();
                }

                LogInfo(string.Format("Jobs to Abort {0}", jobsToCancel.Count()), this);
                foreach (var jobPair in jobsToCancel)
                {
                    var job = jobPair.Key;
                    LogInfo(string.Format("Aborting job {0} from scheduler.", job.JobId), this);
                    // AbortJob is called for every match while the lock is held, but the wait for
                    // completion happens after the lock is released, so jobs and other callers can
                    // still take it.
                    job.AbortJob();
                }
            }

            // With isAsync true this returns true right after the aborts are requested; with false
            // it blocks until every listed job reports JobCompleted.
            return CheckIfAllJobsAreAborted(jobsToCancel, isAsync);
        }

        private bool AbortAllQueuedJobsWithType(Type jobType = null)
        {
            if (jobType != null)
            {
                LogInfo("Abort all queued jobs called from job scheduler with type " + jobType + ".", this);
            }
            else
            {
                LogInfo("Abort all queued jobs called from job scheduler.", this);
            }
            lock (LockCommonVariables)
            {
                List<Job> jobsToCancel;
                if (jobType != null)
                {
                    jobsToCancel = QueuedJobsList.Where(x => x.GetType() == jobType).ToList();
                }
                else
                {
                    jobsToCancel = QueuedJobsList.ToList();
                }

                LogInfo(string.Format("Jobs to Abort {0}", jobsToCancel.Count()), this);
                foreach (var job in jobsToCancel)
                {
                    LogInfo(string.Format("Aborting job {0} from scheduler.", job.JobId), this);
                    // Queued jobs never started, so they are ended by calling Completed(null) and
                    // removed from the queue instead of being aborted.
                    job.Completed(null);
                    // The loop walks the copy made above, which is what lets entries be removed
                    // from QueuedJobsList inside it.
                    QueuedJobsList.Remove(job);
                }
            }
            return true;
        }

        /// <summary>
        /// Tries the running job first and looks in the queue only when no running job had that id;
        /// since the queued half always returns true, this returns true whenever it returns.
        /// </summary>
        public bool AbortJobById(Guid jobId, bool isAsync = true)
        {
            return AbortRunningJobById(jobId, isAsync) || AbortQueuedJobById(jobId);
        }

        private bool AbortRunningJobById(Guid jobId, bool isAsync = true)
        {
            LogInfo(string.Format("Abort job with id: {0}", jobId), this);
            Job jobToCancel;
            lock (LockCommonVariables)
            {
                // When nothing matches, FirstOrDefault on key-value pairs yields a default pair
                // whose Key is null, and the check below relies on that.
                jobToCancel = RunningJobThreadDict.Where(x => x.Key.JobId == jobId).FirstOrDefault().Key;
                if (jobToCancel != null)
                {
                    jobToCancel.AbortJob();
                    LogInfo(string.Format("Abort job called on job {0}", jobId), this);
                }
                else
                {
                    LogInfo(string.Format("Could not find running job with id {0}, unable to abort.", jobId), this);
                }
            }
            if (jobToCancel != null)
            {
                // Waits outside the lock, so the job can update its state while this call polls.
                return CheckJobAborted(jobId, isAsync);
            }
            return false;
        }

        private bool AbortQueuedJobById(Guid jobId)
        {
            LogInfo(string.Format("Aborting queued job with id: {0}", jobId), this);
            lock (LockCommonVariables)
            {
                var jobToCancel = QueuedJobsList.Where(x => x.JobId == jobId).FirstOrDefault();
                if (jobToCancel != null)
                {
                    jobToCancel.Completed(null);
                    QueuedJobsList.Remove(jobToCancel);
                    LogInfo(string.Format("Completed called on job {0}", jobId), this);
                }
                else
                {
                    LogInfo(string.Format("Could not find queued job with id {0}, unable to abort.", jobId), this);
                }
            }
            // Returns true whether or not a queued job with that id was found.
            return true;
        }

        /// <summary>
        /// Removes matching run-once and scheduled jobs without stopping any that are already
        /// running, then confirms none of them remain in the list; all of this happens under one
        /// lock.
        /// </summary>
        public bool ClearScheduledJobs(Type jobType = null)
        {
            LogInfo("Clear all jobs called from job scheduler", this);
            lock (LockCommonVariables)
            {
                List<Job> jobsToRemove;
                if (jobType != null)
                {
                    jobsToRemove = RunOnceAndScheduledJobsList.Where(x => x.GetType() == jobType).ToList();
                }
                else
                {
                    jobsToRemove = RunOnceAndScheduledJobsList.ToList();
                }

                LogInfo(string.Format("Number of jobs to clear: {0}", jobsToRemove.Count), this);
                foreach (var jobToRemove in jobsToRemove)
                {
                    // The copy holds every occurrence, so a job added twice is removed twice.
                    RunOnceAndScheduledJobsList.Remove(jobToRemove);
                }

                LogInfo("Verifying that all jobs have been cleared", this);
                foreach (var jobToClear in jobsToRemove)
                {
                    if (RunOnceAndScheduledJobsList.Contains(jobToClear))
                    {
                        LogInfo(string.Format("Job with id: {0} failed to clear", jobToClear.JobId), this);
                        return false;
                    }
                }
            }
            LogInfo("All jobs cleared from list successfully", this);
            return true;
        }

        #endregion

        #region Main Thread

        /// <summary>
        /// Timer callback; it runs on a thread-pool thread and only hands off to the worker.
        /// </summary>
        private void TimerElapsed(object stateInfo)
        {
            DoTimerEvent();
        }

        private static void DoTimerEvent()
        {
            LogInfo("Fired scheduler timer.", null);
            lock (LockCommonVariables)
            {
                // The check and the start share the lock, so two timer callbacks at once cannot
                // both call RunWorkerAsync. A firing that finds the worker busy is dropped, not
                // retried.
                if (MainThread.IsBusy == false)
                {
                    MainThread.RunWorkerAsync();
                }
                else
                {
                    LogInfo("Main scheduler busy, skipped execute.", null);
                }
            }
        }

        /// <summary>
        /// One scheduler pass. It cleans the lists, starts due run-once and recurring jobs while
        /// tracking the earliest next recurring run, and publishes that time. It then starts queued
        /// jobs whose ShouldQueue now returns false. Exceptions thrown here reach the completion
        /// handler through e.Error.
        /// </summary>
        private void MainThreadDoWork(object sender, DoWorkEventArgs e)
        {
            LogInfo(" ", this);
            LogInfo("******************************* STARTING MAIN THREAD *******************************", this);
            LogInfo(" ", this);
            CleanLists();

            lock (LockCommonVariables)
            {
                // Reset so the minimum below is taken only over recurring jobs seen in this pass;
                // with none, NextScheduledJobTime keeps its earlier value.
                ClosestNextJobRun = null;
            }

            lock (LockCommonVariables)
            {
                LogInfo(string.Format("Number of jobs found to run on normal jobs list: {0}", RunOnceAndScheduledJobsList.Count), this);
                foreach (var job in RunOnceAndScheduledJobsList)
                {
                    LogInfo(string.Format("Main thread looping job: {0}, type: {1}", job.JobId, job.GetType()), this);

                    if (ShouldRunJob(job))
                    {
                        LogInfo(string.Format("Running job id: {0}, type: {1}", job.JobId, job.GetType()), this);

                        lock (LockCommonVariables)
                        {
                            // JobTask jobs are started directly on this worker thread and recorded
                            // with a null thread; every other job gets a new thread of its own.
                            if (job is JobTask)
                            {
                                job.Start();
                                // The indexer replaces any earlier entry, so a recurring job that
                                // runs again keeps one entry, pointing at its newest thread.
                                RunningJobThreadDict[job] = null;
                            }
                            else
                            {
                                // The foreach variable is fresh on each iteration in C# 5 and
                                // later, so each thread starts its own job.
                                var jobThread = new Thread(() => job.Start());
                                jobThread.Start();
                                RunningJobThreadDict[job] = jobThread;
                            }
                        }
                        // Setting AlreadyRun lets CleanRunOnceJobFromList drop run-once jobs at
                        // the start of the next pass; recurring jobs keep their entry and get
                        // their next time from the updated LastRun.
                        job.UpdateLastRunTime();
                        job.AlreadyRun = true;
                    }

                    if (!job.RunOnce)
                    {
                        // Runs whether or not the job started in this pass, so every recurring job
                        // contributes its next time to the minimum.
                        CompareLastJobRunScheduleWithCurrent(job);
                    }
                }
            }

            // Must follow the loop so that the minimum covers all recurring jobs.
            UpdateClosestJobRun();

            lock (LockCommonVariables)
            {
                LogInfo(string.Format("Number of jobs found to run on queued jobs list: {0}", QueuedJobsList.Count), this);
                foreach (var job in QueuedJobsList)
                {
                    LogInfo(string.Format("Main thread looping queued jobs: {0}, type: {1}", job.JobId, job.GetType()), this);

                    // Queued jobs become runnable only when ShouldQueue returns false; no
                    // same-type concurrency check is made for them here.
                    if (job.ShouldQueue() == false)
                    {
                        LogInfo(string.Format("Running queued job id: {0}, type: {1}", job.JobId, job.GetType()), this);

                        lock (LockCommonVariables)
                        {
                            if (job is JobTask)
                            {
                                job.Start();
                                RunningJobThreadDict.Add(job, null);
                            }
                            else
                            {
                                var jobThread = new Thread(() => job.Start());
                                jobThread.Start();
                                RunningJobThreadDict.Add(job, jobThread);
                            }
                        }
                        job.UpdateLastRunTime();
                        job.AlreadyRun = true;
                    }
                }
            }
            LogInfo(" ", this);
            LogInfo("********************************* END OF MAIN THREAD ********************************", this);
            LogInfo(" ", this);
        }

        /// <summary>
        /// Re-arms the one-shot timer from NextScheduledJobTime. Nothing is re-armed when the
        /// run-once and scheduled list is empty, which leaves later passes to AddJob and
        /// JobFinished. A failed pass is only logged, and the timer is still re-armed.
        /// </summary>
        private void MainThreadWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            LogInfo(" ", this);
            LogInfo("***************************** STARTING COMPLETED THREAD *****************************", this);
            LogInfo(" ", this);
            //Start timer at the correct time
            if (e.Error != null)
            {
                LogInfo(string.Format("Main scheduler pass failed: {0}", e.Error), this);
            }

            lock (LockCommonVariables)
            {
                // Run-once jobs that just ran stay in the list until the next clean, so this count
                // is non-zero after such a pass and the timer fires again, letting that pass
                // remove them.
                if (RunOnceAndScheduledJobsList.Count > 0)
                {
                    var now = DateTime.Now;
                    var timeTillNextRun = NextScheduledJobTime - now;

                    LogInfo(string.Format("Next scheduled job time: {0: dd/MM/yyyy hh:mm:ss.fff}", NextScheduledJobTime), this);
                    LogInfo(string.Format("Current time: {0: dd/MM/yyyy hh:mm:ss.fff}", now), this);

                    // Due times under one second, including past ones, become a one second delay;
                    // for example, a next time 400 ms ahead and one 5 minutes behind both fire
                    // after 1000 ms.
                    if (timeTillNextRun < new TimeSpan(0, 0, 1))
                    {
                        LogInfo("Trigger needs to start straight away after main worker completed.", this);
                        Timer.Change(1000, -1);
                    }
                    else
                    {
                        if (timeTillNextRun.TotalMilliseconds > uint.MaxValue - 1)
                        {
                            // Cap at the largest due time the timer accepts (about 49 days); the schedule is re-evaluated when it fires.
                            Timer.Change(uint.MaxValue - 1, -1);
                        }
                        else
                        {
                            LogInfo(string.Format("Total milliseconds: {0}", timeTillNextRun.TotalMilliseconds), this);
                            // The cast drops the fractional milliseconds, so a gap of 1500.7 ms
                            // fires after 1500 ms.
                            Timer.Change((long)timeTillNextRun.TotalMilliseconds, -1);
                        }
                    }
                    LogInfo(string.Format("Set next run time for {0}", NextScheduledJobTime), this);
                }
            }
            LogInfo(" ", this);
            LogInfo("****************************** END OF COMPLETED THREAD *****************************", this);
            LogInfo(" ", this);
        }

        /// <summary>
        /// Moves the timer earlier when a newly added recurring job is due before the current
        /// target. For example, LastRun 10:00 and a 15 minute schedule give 10:15. At 10:05 with a
        /// target of 10:30, the target becomes 10:15 and the timer is set to 600000 ms.
        /// </summary>
        private static void CheckAndUpdateNextScheduleTime(DateTime lastRun, TimeSpan newJobTimeSpan)
        {
            //See if new job should be run before next run of all jobs
            var now = DateTime.Now;
            var newJobWithScheduleNextRunDateTime = lastRun.Add(newJobTimeSpan);

            lock (LockCommonVariables)
            {
                // A count of one means the job AddJob just added is the only entry, so its time
                // replaces whatever target was left from earlier.
                if (RunOnceAndScheduledJobsList.Count == 1)
                {
                    //This is the only job to run, so set the next run time
                    NextScheduledJobTime = newJobWithScheduleNextRunDateTime;
                }
                else
                {
                    //Not the only job, check the next run times to find which job will run next
                    if (newJobWithScheduleNextRunDateTime < NextScheduledJobTime)
                    {
                        NextScheduledJobTime = newJobWithScheduleNextRunDateTime;
                    }
                }

                var timeTillNextRun = NextScheduledJobTime - now;

                if (timeTillNextRun.TotalMilliseconds < 0)
                {
                    // Only allow positive due times.
                    LogInfo(string.Format("Changing timer from {0} ms", timeTillNextRun.TotalMilliseconds), null);
                    // Example: LastRun 09:00 with a 15 minute schedule gives 09:15, so at 10:05
                    // the gap is about minus 50 minutes. The timer is then set to 1000 ms and the
                    // next pass handles the overdue job.
                    timeTillNextRun = TimeSpan.FromSeconds(1);
                }

                // Capped at uint.MaxValue - 1 ms, the largest due time Timer.Change accepts, which
                // is about 49.7 days.
                Timer.Change((long)Math.Min(timeTillNextRun.TotalMilliseconds, uint.MaxValue - 1), -1);
            }
        }

        /// <summary>
        /// Folds one recurring job's next run time, LastRun plus Schedule, into ClosestNextJobRun
        /// and keeps the earliest; the first job of a pass sets it from null. Called after
        /// ShouldRunJob, so a job that just ran, or was skipped with an update, is measured from
        /// its updated LastRun.
        /// </summary>
        private void CompareLastJobRunScheduleWithCurrent(Job job)
        {
            var scheduledNextRun = job.LastRun.Add(job.Schedule.Value);
            if (scheduledNextRun <= DateTime.Now)
            {
                LogInfo(string.Format("Next job run time was in the past {0} adding another cycle to next run", scheduledNextRun), this);
                scheduledNextRun = job.LastRun.Add(job.Schedule.Value);
                LogInfo(string.Format("New next job to run time is: {0}", scheduledNextRun), this);
            }

            lock (LockCommonVariables)
            {
                if (!ClosestNextJobRun.HasValue)
                {
                    LogInfo(string.Format("Closest job to run :  {0}", ClosestNextJobRun), this);
                    LogInfo(string.Format("Current job to run {0} : {1}", job.JobId, scheduledNextRun), this);
                    ClosestNextJobRun = scheduledNextRun;
                }
                else
                {
                    LogInfo(string.Format("Closest job to run :  {0}", ClosestNextJobRun), this);
                    LogInfo(string.Format("Current job to run : {0}", scheduledNextRun), this);
                    // Example: a closest time of 10:30 and this job at 10:20 lowers it to 10:20,
                    // while a job at 10:45 leaves it unchanged.
                    if (ClosestNextJobRun > scheduledNextRun)
                    {
                        ClosestNextJobRun = scheduledNextRun;
                    }
                }
            }
        }

        /// <summary>
        /// Publishes the pass's minimum for the completion handler, and leaves the previous target
        /// in place when no recurring job was seen.
        /// </summary>
        private void UpdateClosestJobRun()
        {
            lock (LockCommonVariables)
            {
                if (ClosestNextJobRun.HasValue)
                {
                    NextScheduledJobTime = ClosestNextJobRun.Value;
                }
            }
        }

        /// <summary>
        /// Decides whether a job starts in this pass. A run-once job starts when concurrency is
        /// allowed or no unfinished job of the same type is running. A recurring job starts only
        /// when LastRun plus Schedule is strictly before now, and then only if concurrency is
        /// allowed or no same-type job is unfinished.
        /// </summary>
        private bool ShouldRunJob(Job job)
        {
            if (job.RunOnce)
            {
                LogInfo("Checking run once", this);
                if (job.CanRunConcurrently())
                {
                    LogInfo("Job can run concurrently", this);
                    return true;
                }

                LogInfo("Checking if other jobs of same type are currently running", this);

                if (!CheckIfCurrentJobsInProgess(job))
                {
                    LogInfo("No jobs of same type running", this);
                    return true;
                }
            }
            else
            {
                //Check if this job is ready to run
                var now = DateTime.Now;
                var scheduledNextRun = job.LastRun.Add(job.Schedule.Value);

                var scheduleExpired = false;
                var isConcurrent = job.CanRunConcurrently();

                LogInfo(string.Format("Next time should run {0: dd/MM/yyyy hh:mm:ss.fff}", scheduledNextRun), this);
                LogInfo(string.Format("Current time {0: dd/MM/yyyy hh:mm:ss.fff}", now), this);

                // Example: LastRun 10:00 and a 15 minute schedule give 10:15; at 10:20 the
                // schedule is expired, but at exactly 10:15 it is not.
                if (scheduledNextRun < now)
                {
                    LogInfo("Schedule is expired", this);
                    scheduleExpired = true;
                }
                LogInfo(string.Format("Expired schedule: {0}", scheduleExpired), this);

                if (scheduleExpired && isConcurrent)
                {
                    LogInfo("Schedule is expired and we are allowed to run concurrently", this);
                    return true;
                }

                // Starts as true so that a concurrent job that is not expired falls through to the
                // false result without a lookup.
                var concurrentJobsInProgress = true;
                if (!isConcurrent)
                {
                    concurrentJobsInProgress = CheckIfCurrentJobsInProgess(job);
                }

                LogInfo(string.Format("Concurrent jobs in progress: {0}", concurrentJobsInProgress), this);

                if (scheduleExpired && !concurrentJobsInProgress)
                {
                    LogInfo("Schedule is expired and there are no concurrent jobs running.", this);
                    return true;
                }

                // When a due run collides with an unfinished same-type job, the job does not start
                // but LastRun is still updated, and the next time computed later in this pass uses
                // that updated value.
                if (scheduleExpired && concurrentJobsInProgress)
                {
                    //Update last run here for job next time
                    job.UpdateLastRunTime();
                    LogInfo("Schedule is expired and there are concurrent jobs running. Skipping scheduled job", this);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when any unfinished job in the running dictionary has the same simple type
        /// name as the given job; types in different namespaces that share a name count as the
        /// same.
        /// </summary>
        private bool CheckIfCurrentJobsInProgess(Job job)
        {
            lock (LockCommonVariables)
            {
                var runningJobs = RunningJobThreadDict.Where(pair => pair.Key.GetType().Name == job.GetType().Name && !pair.Key.JobCompleted).Select(pair => pair.Key).ToList();
                if (runningJobs != null)
                {
                    LogInfo(string.Format("Running threads count: {0} ", runningJobs.Count()), this);
                    if (runningJobs.Count == 0)
                    {
                        return false;
                    }
                }
                else
                {
                    LogInfo("Running threads null.", this);
                }
            }
            return true;
        }

        /// <summary>
        /// Dead threads are removed from the dictionary first, then already-run queued jobs and
        /// run-once jobs are dropped from their lists.
        /// </summary>
        private void CleanLists()
        {
            CleanExecutedThreads();
            CleanQueuedJobFromList();
            CleanRunOnceJobFromList();
        }

        private void CleanRunOnceJobFromList()
        {
            lock (LockCommonVariables)
            {
                // Walking backwards keeps the lower, not-yet-visited indices valid while entries
                // are removed.
                for (var i = RunOnceAndScheduledJobsList.Count - 1; i >= 0; i--)
                {
                    if (RunOnceAndScheduledJobsList[i].RunOnce && RunOnceAndScheduledJobsList[i].AlreadyRun)
                    {
                        RunOnceAndScheduledJobsList.Remove(RunOnceAndScheduledJobsList[i]);
                    }
                }
            }
        }

        private void CleanQueuedJobFromList()
        {
            lock (LockCommonVariables)
            {
                for (var i = QueuedJobsList.Count - 1; i >= 0; i--)
                {
                    if (QueuedJobsList[i].AlreadyRun)
                    {
                        QueuedJobsList.Remove(QueuedJobsList[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Removes entries whose thread has ended; entries with a null thread, as used for JobTask
        /// jobs, are never removed here.
        /// </summary>
        private void CleanExecutedThreads()
        {
            lock (LockCommonVariables)
            {
                // REMOVING COMPLETED THREADS
                for (var i = RunningJobThreadDict.Count - 1; i >= 0; i--)
                {
                    var keyValue = RunningJobThreadDict.ElementAt(i);
                    if (keyValue.Value != null && keyValue.Value.IsAlive == false)
                    {
                        RunningJobThreadDict.Remove(keyValue.Key);
                    }
                }
            }
        }

        /// <summary>
        /// With isAsync false, polls every second until each job in the snapshot passed in reports
        /// JobCompleted, rather than checking the live dictionary. The sleep follows every check,
        /// including the one that succeeds, so a blocking call takes at least one second.
        /// </summary>
        private bool CheckIfAllJobsAreAborted(List<KeyValuePair<Job, Thread>> jobsToCancel, bool isAsync)
        {
            bool allJobsCancelled;
            if (isAsync)
            {
                allJobsCancelled = true;
            }
            else
            {
                do
                {
                    lock (LockCommonVariables)
                    {
                        LogInfo(string.Format("Number of jobs to check if completed: {0}", jobsToCancel.Count()), this);
                        var loopResult = true;
                        foreach (var jobPair in jobsToCancel)
                        {
                            LogInfo(string.Format("Checking if job with id {0} has finished", jobPair.Key.JobId), this);
                            // One unfinished job ends the scan early, since a single one is enough
                            // to keep waiting.
                            if (jobPair.Key.JobCompleted)
                            {
                                continue;
                            }
                            loopResult = false;
                            break;
                        }
                        allJobsCancelled = loopResult;
                        LogInfo("Check jobs loop done result: " + allJobsCancelled, this);
                    }

                    Thread.Sleep(1000);
                    LogInfo("Check jobs method sleeping for 1 second.", this);
                } while (!allJobsCancelled);
            }

            return allJobsCancelled;
        }

        /// <summary>
        /// Uses the same one-second polling as CheckIfAllJobsAreAborted but for a single id,
        /// looking the job up in the live dictionary on every round instead of in a snapshot; with
        /// isAsync true it returns true immediately.
        /// </summary>
        private bool CheckJobAborted(Guid jobId, bool isAsync)
        {
            var isCancelled = false;
            if (isAsync)
            {
                isCancelled = true;
            }
            else
            {
                do
                {
                    LogInfo(string.Format("Check if job {0} aborted.", jobId), this);
                    lock (LockCommonVariables)
                    {
                        // A job no longer in the dictionary has a finished thread, so it counts as done.
                        var waitedJob = RunningJobThreadDict.Where(x => x.Key.JobId == jobId).FirstOrDefault().Key;
                        if (waitedJob == null || waitedJob.JobCompleted)
                        {
                            isCancelled = true;
                        }
                    }

                    // As in the bulk check, the sleep runs even after the job is found finished,
                    // so a blocking call lasts at least one second.
                    Thread.Sleep(1000);
                    LogInfo("Check aborted job method sleeping for 1 second.", this);
                } while (isCancelled == false);
            }
            return isCancelled;
        }

        #endregion
    }
}
