/*
 * Runs the jobs of a job group one after another, each through its own operation controller from
 * the provider factory, between pre-processing and post-processing steps that run asynchronously
 * through delegate BeginInvoke. Start queues PreProcessing, and its completion resets the active
 * index and calls ProcessNextJob. Each child's ready event advances activeJobIndex and calls
 * ProcessNextJob again, so child events drive the chain rather than a loop. When the index passes
 * the last job or aborting is set, PostProcessing is queued; its completion sets FINISHED_OK and
 * raises ReadyEvent. JobList and ControllerList are shared with the control and status methods,
 * which take the two locks in the order JobList, then ControllerList.
 */
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.ControllersV5
{
    /// <summary>
    /// Base controller for operations for a group of jobs
    /// </summary>
    public class BaseGroupOperationController : IGroupOperationController
    {
        #region Fields

        protected readonly ILogProvider Logger;
        public JobGroup JobGroup { get; private set; }
        protected readonly IProviderFactory ProviderFactory;
        private readonly IBackupServerProviderFactory backupServerProviderFactory;
        protected readonly bool Remote;
        /// <summary>
        /// The empty initializer never survives, because the constructor always assigns this field
        /// from its argument.
        /// </summary>
        protected readonly string RemoteInvokerAddress = "";

        /// <summary>
        /// Template for group-wide progress; GetProgress hands out a clone of it for each
        /// non-cancelled job when ShowGroupProgress is true.
        /// </summary>
        public readonly BaseProgressObject GroupProgressOverride = new BaseProgressObject();
        /// <summary>
        /// Checked by ProcessNextJob before it starts another job. AbortAll always sets it,
        /// AbortJob and AbortCurrent set it only in group-progress mode, and CancelAbort clears it.
        /// </summary>
        private bool aborting = false;

        /// <summary>
        /// A copy of the group's job list taken in the constructor, so jobs added to the group
        /// afterwards are not run.
        /// </summary>
        protected readonly List<Job> JobList = new List<Job>();
        /// <summary>
        /// Gets an entry only when a job is handed to a controller, and entries are never removed.
        /// A key therefore means "started at some point", including jobs that have already
        /// finished.
        /// </summary>
        protected readonly Dictionary<Job, IOperationController> ControllerList = new Dictionary<Job, IOperationController>();

        /// <summary>
        /// Flag to determine whether or not to show a group progress bar.
        /// If false, the progress for the current job is shown.
        /// If true, the group progress object is shown for every job that is not cancelled.
        /// The default is false
        /// </summary>
        protected bool ShowGroupProgress = false;
        /// <summary>
        /// Position in JobList of the job now running. It equals JobList.Count once every job has
        /// had its turn.
        /// </summary>
        private int activeJobIndex = 0;

        /// <summary>
        /// Controls whether abort is supported for this group type
        /// </summary>
        public bool SupportsAbort { get; private set; }

        /// <summary>
        /// Controls if progress reporting is supported for this group type
        /// </summary>
        public bool SupportsProgress { get; private set; }

        public bool SuportsPause { get; private set; }

        public bool IsBusy { get; private set; }

        public bool IsReady { get; private set; }
        /// <summary>
        /// Stays at its default until Start, becomes SETTING_UP, and becomes FINISHED_OK only after
        /// post-processing succeeds; child statuses never change it.
        /// </summary>
        private OperationControllerStatus controllerStatus;

        #endregion

        #region Constructors

        public BaseGroupOperationController(JobGroup jobGroup, IProviderFactory providerFactory, IBackupServerProviderFactory backupServerProviderFactory, ILogProvider logger, bool remote, string remoteInvokerAddress = "")
        {
            JobGroup = jobGroup;
            Logger = logger;
            ProviderFactory = providerFactory;
            this.backupServerProviderFactory = backupServerProviderFactory;
            Remote = remote;
            RemoteInvokerAddress = remoteInvokerAddress;
            // The group progress object reports itself as group progress with pause and abort
            // disabled, so every clone handed out by GetProgress carries the same flags.
            GroupProgressOverride.GroupProgress = true;
            GroupProgressOverride.AllowPause = false;
            GroupProgressOverride.AllowAbort = false;

            // Holds the group's list lock while copying, so code that locks that same list cannot
            // change it during the enumeration.
            lock (jobGroup.JobList)
            {
                foreach (Job job in jobGroup.JobList)
                {
                    lock (JobList)
                    {
                        JobList.Add(job);
                    }
                }
            }
        }

        #endregion

        #region Overridable methods

        protected void UpdateGroupProgress(BaseProgressObject progressObject)
        {

        }

        /// <summary>
        /// Check that the job is configured correctly in order to be started
        /// </summary>
        public bool CanStartNow()
        {
            return true;
        }

        /// <summary>
        /// Start the operation
        /// </summary>
        public virtual void Start()
        {
            // The status is set before the asynchronous work is queued, so a GetOperationStatus
            // call made right after Start already sees SETTING_UP.
            controllerStatus = OperationControllerStatus.SETTING_UP;

            Action action = PreProcessing;
            // BeginInvoke runs PreProcessing on a thread-pool thread, and Start returns at once.
            // The delegate is passed as the async state so the callback can call EndInvoke on it.
            action.BeginInvoke(new AsyncCallback(PreProcessingReady), action);
        }

        /// <summary>
        /// Execute pre-processing operations
        /// </summary>
        protected virtual void PreProcessing()
        {
            Logger.Trace(MethodBase.GetCurrentMethod().Name, "START");
            Logger.Trace(MethodBase.GetCurrentMethod().Name, "END");
        }

        /// <summary>
        /// Called when ready with pre-processing
        /// </summary>
        private void PreProcessingReady(IAsyncResult ar)
        {
            // EndInvoke rethrows any exception raised inside PreProcessing, which routes it to the
            // error overload below.
            try
            {
                ((Action)ar.AsyncState).EndInvoke(ar);
            }
            catch (Exception ex)
            {
                // A failed EndInvoke reports the error, and the job chain is not started.
                PreProcessingReady(ex);
                return;
            }

            PreProcessingReady();
        }

        /// <summary>
        /// Both the success path and the error path end here, so one catch block handles logging
        /// for either.
        /// </summary>
        private void PreProcessingReady(Exception error = null)
        {
            try
            {
                // Catch errors
                if (error != null)
                {
                    // Rethrowing sends the pre-processing error into the catch below, skipping the
                    // job chain.
                    throw error;
                }

                // All is good so far
                activeJobIndex = 0;
                // Runs on the callback's thread; from here on the chain continues on whichever
                // threads the child controllers raise their ready events from.
                ProcessNextJob();
            }
            catch (Exception ex)
            {
                // Errors are only traced, so the status stays SETTING_UP and ReadyEvent is never
                // raised for this group.
                Logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("ProcessingReady Error"), ex);
            }
        }

        /// <summary>
        /// Process the next job in the group
        /// </summary>
        protected virtual void ProcessNextJob()
        {
            Logger.Trace(MethodBase.GetCurrentMethod().Name, "START");
            lock (JobList)
            {
                lock (ControllerList)
                {
                    // Example: with three jobs, indexes 0, 1 and 2 start jobs and index 3 goes to
                    // post-processing. Once aborting is set, post-processing starts at the next
                    // call even if jobs remain.
                    if (JobList.Count > activeJobIndex && !aborting)
                    {
                        Job job = null;
                        try
                        {
                            job = JobList[activeJobIndex];
                            IOperationController operationController = ProviderFactory.OperationControllerManager.GetOperationControllerInstance(
                                Logger,
                                job,
                                Remote,
                                RemoteInvokerAddress);

                            // The controller is registered before it starts so the abort, throttle
                            // and progress methods can reach it. Add throws if the same Job
                            // instance is already a key, which lands in the catch below.
                            ControllerList.Add(job, operationController);
                            // Handlers are attached before Start so an event raised during Start
                            // is not missed.
                            operationController.StartedEvent += Controller_JobStartedEvent;
                            operationController.ReadyEvent += Controller_JobReadyEvent;
                            operationController.MessageEvent += Controller_JobMessageEvent;
                            // Returns without waiting; the child's ReadyEvent later leads to
                            // Controller_JobReadyEvent, which starts the next job.
                            operationController.Start();
                        }
                        catch (Exception ex)
                        {
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "Cannot process next job: ", ex);

                            // job stays null only if reading the list itself threw, in which case
                            // no cancelled result is recorded.
                            if (job != null)
                            {
                                HandleFailedToStartJob(job);
                            }
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "Switching to next job");
                            // Simulates the child's ready event so the chain moves past the failed
                            // job. This recurses into ProcessNextJob on the same thread while both
                            // locks are held, which works because C# locks are re-entrant; each
                            // consecutive failure nests one level deeper.
                            Controller_JobReadyEvent(this, new JobEventArgs(job));
                        }
                    }
                    else
                    {
                        // Post-processing is queued asynchronously, so its completion callback
                        // runs on another thread after these locks are released.
                        Action action = PostProcessing;
                        action.BeginInvoke(new AsyncCallback(PostProcessingReady), action);
                    }
                }
            }
            Logger.Trace(MethodBase.GetCurrentMethod().Name, "END");
        }

        /// <summary>
        /// Records the job as cancelled and reports a warning through MessageEvent on the group's
        /// behalf, since no child controller exists to do it.
        /// </summary>
        private void HandleFailedToStartJob(Job job)
        {
            // Mark the job as cancelled
            DateTime now = DateTime.Now;
            // Both durations are whole seconds from job.OperationTime to now. For example,
            // OperationTime 10:00:00 and now 10:01:30.7 give 90 for both ActiveDuration and
            // TotalDuration, with no files or bytes counted.
            job.OperationResult = new BaseOperationResult()
            {
                TimeEnded = now,
                TimeStarted = job.OperationTime,
                ActiveDuration = ((long)now.Subtract(job.OperationTime).TotalSeconds),
                JobResult = BaseResult.BES_CANCELLED,
                TotalDuration = ((long)now.Subtract(job.OperationTime).TotalSeconds),
                VssResult = SnapshotResult.NA,

                FilesProcessedCount = 0L,
                OriginalSizeProcessed = 0L,
                TreatedSizeProcessed = 0L
            };

            // The message carries one top-level item with a fixed key and takes the job, VM and
            // host identifiers from the job itself.
            ErrorMessage groupErrorMessage = new ErrorMessage()
            {
                ErrorGroupGuid = "",
                ErrorTime = DateTime.Now,
                Items = new List<ErrorMessageItem>()
                    {
                        new ErrorMessageItem("ALTERR_BASEGROUPOPERATIONCONTROLLER_001", false, null) { TopLevelItem =true}                              
                    },
                JobId = job.ID,
                OperationType = ErrorMessageOperationType.NA,
                Severity = ErrorMessageSeverity.WARNING,
                VmGuid = job.VirtualMachineSystemId,
                VmName = job.VmName,
                HostGuid = job.HostId,
                VssError = false
            };

            if (MessageEvent != null)
                MessageEvent(this, new ErrorMessageEventArgs(new[] { groupErrorMessage }));
        }

        /// <summary>
        /// Process event handlers
        /// </summary>
        private void Controller_JobReadyEvent(object sender, JobEventArgs e)
        {
            Logger.Trace(MethodBase.GetCurrentMethod().Name, "START");
            // The index is advanced before forwarding, so AbortJob and AbortCurrent already treat
            // the next job as active while subscribers run. It is incremented without taking a
            // lock.
            activeJobIndex++;
            try
            {
                // Other event handlers
                if (JobReadyEvent != null)
                    JobReadyEvent(this, e);
            }
            catch (Exception ex)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Error handling JobReadyEvent: ", ex);
            }
            finally
            {
                // In finally, so a throwing subscriber cannot stop the remaining jobs from
                // starting.
                ProcessNextJob();
            }

            Logger.Trace(MethodBase.GetCurrentMethod().Name, "END");
        }

        /// <summary>
        /// Re-raises the child's started event with this group controller as the sender; subscriber
        /// errors are logged and not passed back to the child.
        /// </summary>
        private void Controller_JobStartedEvent(object sender, JobEventArgs e)
        {
            try
            {
                // Other event handlers
                if (JobStartedEvent != null)
                    JobStartedEvent(this, e);
            }
            catch (Exception ex)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Error handling JobStartedEvent: ", ex);
            }
        }

        /// <summary>
        /// Forwards child error messages unchanged under this controller as sender, the same path
        /// HandleFailedToStartJob uses for its own warning.
        /// </summary>
        private void Controller_JobMessageEvent(object sender, ErrorMessageEventArgs e)
        {
            try
            {
                // Other event handlers
                if (MessageEvent != null)
                    MessageEvent(this, e);
            }
            catch (Exception ex)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Error handling MessageEvent: ", ex);
            }
        }

        /// <summary>
        /// Execute post-processing actions
        /// </summary>
        protected virtual void PostProcessing()
        {
            Logger.Trace(MethodBase.GetCurrentMethod().Name, "START");
            Logger.Trace(MethodBase.GetCurrentMethod().Name, "END");
        }

        /// <summary>
        /// Called when ready with post-processing
        /// </summary>
        private void PostProcessingReady(IAsyncResult ar)
        {
            // EndInvoke rethrows any exception from PostProcessing, which routes it to the error
            // overload below.
            try
            {
                ((Action)ar.AsyncState).EndInvoke(ar);
            }
            catch (Exception ex)
            {
                // As with pre-processing, an error here is logged and the status is not set to
                // FINISHED_OK.
                PostProcessingReady(ex);
                return;
            }

            PostProcessingReady();
        }

        private void PostProcessingReady(Exception error = null)
        {
            try
            {
                // Catch errors
                if (error != null)
                    throw error;

                // All is good so far							
                controllerStatus = OperationControllerStatus.FINISHED_OK;
                // Subscribers receive the group and each job's status; building that list takes
                // both locks on the callback thread.
                if (ReadyEvent != null)
                {
                    ReadyEvent(this, new JobGroupEventArgs(JobGroup, GetJobListWithStatus()));
                }
            }
            catch (Exception ex)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("ProcessingReady Error"), ex);
            }
        }

        #endregion

        #region Control methods

        /// <summary>
        /// Cancels the job with id. Returns whether the job was the active job and was aborted
        /// </summary>
        public bool AbortJob(string jobId)
        {
            // Outside group-progress mode the flag is left alone, so after the aborted job reports
            // ready the chain moves on to the next job.
            if (ShowGroupProgress)
            {
                aborting = true;
            }

            lock (JobList)
            {
                lock (ControllerList)
                {
                    // Flags the first job whose ID matches exactly, case-sensitively; in
                    // group-progress mode GetProgress then leaves that job out.
                    foreach (Job job in JobList)
                    {
                        if (job.ID == jobId)
                        {
                            job.Cancelled = true;
                            break;
                        }
                    }

                    // The index is read once because ready events on other threads can change it
                    // during this method.
                    int localActiveJobIndex = activeJobIndex;
                    if (JobList.Count > localActiveJobIndex)
                    {
                        Job activeJob = JobList[localActiveJobIndex];
                        // Only the currently active job, compared ignoring case, is aborted
                        // through its controller. For any other job only the Cancelled flag is set
                        // and false is returned.
                        if (activeJob.ID.Equals(jobId, StringComparison.OrdinalIgnoreCase) && ControllerList.ContainsKey(activeJob))
                        {
                            ControllerList[activeJob].Abort();
                            return true;
                        }
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Cancel the current active job
        /// </summary>
        public void AbortCurrent()
        {
            if (ShowGroupProgress)
            {
                aborting = true;
            }

            lock (JobList)
            {
                lock (ControllerList)
                {
                    // The index is read once, as in AbortJob. If no job is active, or the active
                    // one has no controller yet, nothing happens.
                    int localActiveJobIndex = activeJobIndex;
                    if (JobList.Count > localActiveJobIndex)
                    {
                        Job job = JobList[localActiveJobIndex];
                        if (ControllerList.ContainsKey(job))
                        {
                            ControllerList[job].Abort();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cancel all jobs, don't follow up with more jobs
        /// </summary>
        public void AbortAll()
        {
            lock (JobList)
            {
                lock (ControllerList)
                {
                    // Set unconditionally and inside the locks, so the next ProcessNextJob call
                    // goes straight to post-processing.
                    aborting = true;

                    // Abort is sent to every controller created so far, including those whose jobs
                    // have already finished.
                    foreach (Job job in JobList)
                    {
                        if (ControllerList.ContainsKey(job))
                        {
                            ControllerList[job].Abort();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cancels the abort command, can be called right after abort in order to return gracefully
        /// </summary>
        public void CancelAbort()
        {
            // Has an effect only if ProcessNextJob has not yet seen the flag; once post-processing
            // is queued the remaining jobs are not resumed.
            aborting = false;
        }

        /// <summary>
        /// Throttle all known jobs to bytes per second
        /// </summary>
        public void ThrottleAll(long bytesPerSecond)
        {
            lock (JobList)
            {
                lock (ControllerList)
                {
                    // Only jobs that already have a controller are throttled; jobs not yet reached
                    // are skipped.
                    foreach (Job job in JobList.Where(job => ControllerList.ContainsKey(job)))
                    {
                        ControllerList[job].Throttle(bytesPerSecond);
                    }
                }
            }
        }

        /// <summary>
        /// Throttle specific job to a maximum bytes per second
        /// </summary>
        public void ThrottleJob(string jobId, long bytesPerSecond)
        {
            lock (JobList)
            {
                lock (ControllerList)
                {
                    // Matches IDs ignoring case and throttles every matching job that has a
                    // controller.
                    foreach (Job job in JobList.Where(job => job.ID.Equals(jobId, StringComparison.OrdinalIgnoreCase) && ControllerList.ContainsKey(job)))
                    {
                        ControllerList[job].Throttle(bytesPerSecond);
                    }
                }
            }
        }

        /// <summary>
        /// Pauses all jobs registered in the controller, previously setup workers are ignored
        /// </summary>
		public void Pause()
        {
            lock (JobList)
            {
                lock (ControllerList)
                {
                    // Pauses every controller created so far, using the argument 0 for each call.
                    foreach (Job job in JobList.Where(job => ControllerList.ContainsKey(job)))
                    {
                        ControllerList[job].Pause(0);
                    }
                }
            }
        }

        /// <summary>
        /// Resume all jobs registered in the controller, previously setup workers are ignored
        /// </summary>
		public void Resume()
        {
            lock (JobList)
            {
                lock (ControllerList)
                {
                    // Resumes the same set of controllers that Pause reaches, meaning every job
                    // that has been started.
                    foreach (Job job in JobList.Where(job => ControllerList.ContainsKey(job)))
                    {
                        ControllerList[job].Resume();
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether the current processing is being aborted
        /// </summary>
        public bool IsAborting()
        {
            return aborting;
        }

        #endregion

        #region Status methods
        /// <summary>
        /// Key order follows the SortedList default comparer for Job, and a duplicate Job would
        /// make Add throw.
        /// </summary>
        public SortedList<Job, BaseProgressObject> GetProgress()
        {
            SortedList<Job, BaseProgressObject> list = new SortedList<Job, BaseProgressObject>();

            lock (JobList)
            {
                // In group-progress mode ControllerList is not locked because child progress is
                // not read. Cancelled jobs are left out entirely rather than given a value.
                if (ShowGroupProgress && GroupProgressOverride != null)
                {
                    foreach (Job job in JobList)
                    {
                        if (!job.Cancelled)
                        {
                            list.Add(job, GroupProgressOverride.Clone());
                        }
                    }
                }
                else
                {
                    lock (ControllerList)
                    {
                        foreach (Job job in JobList)
                        {
                            // Jobs not started yet get a fresh progress object that allows abort,
                            // so each job in the list has an entry.
                            list.Add(job, (ControllerList.ContainsKey(job)) ? ControllerList[job].GetProgress() : new BaseProgressObject() { AllowAbort = true });
                        }
                    }
                }
            }

            return list;
        }

        public SortedList<Job, BaseOperationResult> GetResults()
        {
            SortedList<Job, BaseOperationResult> list = new SortedList<Job, BaseOperationResult>();
            lock (JobList)
            {
                lock (ControllerList)
                {
                    foreach (Job job in JobList)
                    {
                        // Jobs not started yet map to null, so callers must expect null values.
                        list.Add(job, ControllerList.ContainsKey(job) ? ControllerList[job].GetResults() : null);
                    }
                }
            }

            return list;
        }

        public SortedList<Job, List<ErrorMessage>> GetErrors()
        {
            SortedList<Job, List<ErrorMessage>> list = new SortedList<Job, List<ErrorMessage>>();
            lock (JobList)
            {
                lock (ControllerList)
                {
                    foreach (Job job in JobList)
                    {
                        // Jobs not started yet map to an empty list rather than null.
                        list.Add(job, ControllerList.ContainsKey(job) ? ControllerList[job].GetErrors() : new List<ErrorMessage>());
                    }
                }
            }

            return list;
        }

        public List<ErrorMessage> GetGlobalGroupErrors()
        {
            // Always returns a new empty list; group-level warnings are only raised through
            // MessageEvent.
            return new List<ErrorMessage>();
        }

        public SortedList<Job, OperationControllerStatus> GetJobListWithStatus()
        {
            SortedList<Job, OperationControllerStatus> list = new SortedList<Job, OperationControllerStatus>();
            lock (JobList)
            {
                lock (ControllerList)
                {
                    foreach (Job job in JobList)
                    {
                        // Jobs not started yet report DEFAULT; started jobs report their
                        // controller's own status.
                        OperationControllerStatus exists = (ControllerList.ContainsKey(job)) ? ControllerList[job].GetOperationStatus() : OperationControllerStatus.DEFAULT;

                        list.Add(
                            job,
                            exists
                        );
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Returns the overall status of the group
        /// </summary>
        public OperationControllerStatus GetOperationStatus()
        {
            // Reflects only the group's own SETTING_UP and FINISHED_OK transitions, not the
            // results of its jobs.
            return controllerStatus;
        }
        #endregion

        #region Events
        /// <summary>
        /// Raised once per job as the chain advances, including jobs that failed to start, with
        /// this controller as sender.
        /// </summary>
        public event EventHandler<JobEventArgs> JobReadyEvent;
        public event EventHandler<JobEventArgs> JobStartedEvent;
        /// <summary>
        /// Raised at most once per Start, after post-processing completes without error.
        /// </summary>
        public event EventHandler<JobGroupEventArgs> ReadyEvent;
        public event EventHandler<ErrorMessageEventArgs> MessageEvent;
        #endregion
    }
}
