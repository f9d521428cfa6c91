/*
 * Runs a group of jobs one after another, each through its own operation controller obtained from
 * the provider factory, and gathers their progress, results, statuses and errors. Start runs an
 * overridable pre-processing step asynchronously; its completion callback resets the job index and
 * calls ProcessNextJob, which creates, wires and starts a controller for the job at that index.
 * Each child's ready notification advances the index and calls ProcessNextJob again, so jobs start
 * in list order, each only after the previous one reports ready. When the list is exhausted or the
 * aborting flag is set, post-processing runs asynchronously and ReadyEvent carries the per-job
 * statuses. JobList and ControllerList are shared by this chain and by the abort, throttle, pause
 * and query methods, which lock them in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Controllers
{
    /// <summary>
    /// Child controllers' started, ready and message events are re-raised to this controller's own
    /// subscribers, with this controller as sender.
    /// </summary>
    public class BaseGroupOperationController : IGroupOperationController
    {
        #region Public Properties

        public JobGroup JobGroup
        {
            get; private set;
        }

        public bool SupportsAbort
        {
            get; private set;
        }

        public bool SupportsProgress
        {
            get; private set;
        }

        public bool SuportsPause
        {
            get; private set;
        }

        public bool IsBusy
        {
            get; private set;
        }

        public bool IsReady
        {
            get; private set;
        }

        #endregion

        #region Protected Fields

        protected readonly string RemoteInvokerAddress = "";
        protected readonly ILogProvider      Logger;
        protected readonly IProviderFactory  ProviderFactory;
        /// <summary>
        /// Passed, together with RemoteInvokerAddress, to the factory for every child controller
        /// this group creates.
        /// </summary>
        protected readonly bool              Remote;
        /// <summary>
        /// Protected and not assigned in this class, so it stays false unless a subclass sets it;
        /// when true, GetProgress reports the shared override for every job and
        /// AbortJob/AbortCurrent also raise the aborting flag.
        /// </summary>
        protected bool                       ShowGroupProgress;
        /// <summary>
        /// Configured in the constructor as group progress with pause and abort disallowed;
        /// GetProgress hands out clones of it, so callers never receive this instance.
        /// </summary>
        public readonly BaseProgressObject          GroupProgressOverride = new BaseProgressObject();
        /// <summary>
        /// Private copy of the group's jobs taken in the constructor; its order decides start order
        /// and activeJobIndex indexes into it.
        /// </summary>
        protected readonly List<Job>         JobList = new List<Job>();
        /// <summary>
        /// Holds one controller per job that got as far as being added; entries are never removed,
        /// so finished jobs keep their controllers and still receive throttle, pause and abort
        /// calls.
        /// </summary>
        protected readonly Dictionary<Job, IOperationController> ControllerList = new Dictionary<Job, IOperationController>();

        #endregion

        #region Private Properties

        /// <summary>
        /// Once set, ProcessNextJob starts no further jobs and goes to post-processing; only
        /// CancelAbort clears it.
        /// </summary>
        bool                                    aborting;
        /// <summary>
        /// Index into JobList of the job currently running; it equals JobList.Count once every job
        /// has reported ready.
        /// </summary>
        int                                     activeJobIndex;
        OperationControllerStatus               controllerStatus;
        private readonly IBackupServerProviderFactory backupServerProviderFactory;
        #endregion

        #region event handlers

        /// <summary>
        /// Backing delegates for the four public events, updated by the compare-and-swap accessors
        /// at the end of the class.
        /// </summary>
        private EventHandler<JobEventArgs>        jobReadyEvent;
        private EventHandler<JobEventArgs>        jobStartedEvent;
        private EventHandler<JobGroupEventArgs>   readyEvent;
        private EventHandler<ErrorMessageEventArgs>    messageEvent;

        #endregion

        #region public methods

        /// <summary>
        /// Only the job list is copied here; nothing runs until Start is called.
        /// </summary>
        public BaseGroupOperationController(JobGroup jobGroup, IProviderFactory providerFactory, IBackupServerProviderFactory backupServerProviderFactory, ILogProvider logger, bool remote, string remoteInvokerAddress = "")
        {
            JobGroup               = jobGroup;
            Logger                 = logger;
            ProviderFactory        = providerFactory;
            this.backupServerProviderFactory = backupServerProviderFactory;
            Remote                 = remote;
            RemoteInvokerAddress   = remoteInvokerAddress;

            GroupProgressOverride.GroupProgress = true;
            GroupProgressOverride.AllowPause    = false;
            GroupProgressOverride.AllowAbort    = false;

            // Copies under the group's own lock, so later changes to jobGroup.JobList do not
            // affect this controller's JobList.
            lock (jobGroup.JobList) {
                foreach (var job in jobGroup.JobList)
                    lock (JobList)
                        JobList.Add(job);
            }
        }

        #endregion

        #region Protected Methods

        protected void UpdateGroupProgress(BaseProgressObject progressObject)
        {
        }

        #endregion

        #region IOperationController Members

        /// <summary>
        /// Imposes no precondition; the group can always be started.
        /// </summary>
        public bool CanStartNow()
        {
            return true;
        }

        /// <summary>
        /// Returns at once; PreProcessing runs on a thread-pool thread through the delegate's
        /// BeginInvoke, and PreProcessingReady continues the chain when it completes.
        /// </summary>
        public virtual void Start()
        {
            controllerStatus = OperationControllerStatus.Initializing;

            Action preProcessingTask = PreProcessing;
            preProcessingTask.BeginInvoke(PreProcessingReady, preProcessingTask);
        }

        /// <summary>
        /// Hook for subclasses, run once before the first job starts; an exception thrown here
        /// stops the whole group from starting.
        /// </summary>
        protected virtual void PreProcessing()
        {
            Logger.Trace(MethodBase.GetCurrentMethod().Name, "START");

            #region actual code

            #endregion

            Logger.Trace(MethodBase.GetCurrentMethod().Name, "END");
        }

        /// <summary>
        /// EndInvoke rethrows any exception raised by PreProcessing, which is then passed to the
        /// Exception overload instead of being lost on the pool thread.
        /// </summary>
        void PreProcessingReady(IAsyncResult ar)
        {
            try {
                var action = (Action)ar.AsyncState;
                action.EndInvoke(ar);
            }
            catch(Exception ex) {
                PreProcessingReady(ex);
                return;
            }

            PreProcessingReady((Exception)null);
        }

        /// <summary>
        /// On error the exception is only logged: no job is started, ReadyEvent is not raised and
        /// the status stays Initializing.
        /// </summary>
        void PreProcessingReady(Exception error = null)
        {
            try {
                if(error != null)
                    throw error;

                // Resetting to 0 here means a second Start would walk the list again from the
                // first job.
                activeJobIndex = 0;
                ProcessNextJob();
            }
            catch(Exception ex) {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("ProcessingReady Error", activeJobIndex), ex);
            }
        }

        /// <summary>
        /// Starts at most one job per call; the chain continues only through
        /// Controller_JobReadyEvent, either from the child's ReadyEvent or from the failure path
        /// below.
        /// </summary>
        protected virtual void ProcessNextJob()
        {
            #region aliases

            List<Job>                               jobList = null;
            Dictionary<Job, IOperationController>   controllerList = null;

            #endregion

            Logger.Trace(MethodBase.GetCurrentMethod().Name, "START");

            // The assignment expression yields JobList itself, so this locks the shared list;
            // every method locks JobList before ControllerList, and new code must keep that order
            // to avoid deadlocks. Monitor locks are re-entrant, so the recursive call from the
            // failure path can take them again on the same thread.
            lock(jobList = JobList) {
                lock(controllerList = ControllerList) {
                    // Example: with three jobs, after the third reports ready activeJobIndex is 3,
                    // this test fails and post-processing starts.
                    if(JobList.Count > activeJobIndex && !aborting) {
                        Job job = null;
                        try {
                            job = JobList[activeJobIndex];

                            IOperationController controller = ProviderFactory
                                .OperationControllerManager
                                .GetOperationControllerInstance(Logger, job, Remote, RemoteInvokerAddress);

                            // Dictionary.Add throws if a job equal to one already started is
                            // added, which sends that occurrence down the failure path below.
                            ControllerList.Add(job, controller);

                            // Handlers are attached before Start so a child that raises its events
                            // synchronously is not missed.
                            controller.StartedEvent += Controller_JobStartedEvent;
                            controller.ReadyEvent   += Controller_JobReadyEvent;
                            controller.MessageEvent += Controller_JobMessageEvent;
                            controller.Start(); 
                        }
                        catch(Exception ex) {
                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "Cannot process next job: ", ex);
                            if(job != null)
                            {
                                HandleFailedToStartJob(job);
                            }

                            Logger.Trace(MethodBase.GetCurrentMethod().Name, "Switching to next job"); 
                            Controller_JobReadyEvent(this, new JobEventArgs(job));
                        }
                    }
                    else {
                        // Runs asynchronously so the locks are released before PostProcessing and
                        // ReadyEvent handlers run.
                        Action postProcessingTask = PostProcessing;
                        postProcessingTask.BeginInvoke(PostProcessingReady, postProcessingTask);
                    }
                }
            }

            Logger.Trace(MethodBase.GetCurrentMethod().Name, "END");
        }

        /// <summary>
        /// Gives a job that could not be started a failed result on the job itself and raises one
        /// critical error message to subscribers; no child controller is involved.
        /// </summary>
        private void HandleFailedToStartJob(Job job)
        {
            var now = DateTime.Now;

            // Durations are whole seconds since job.OperationTime, truncated by the cast; for
            // example, started at 10:00:00 and failing at 10:01:30.9 gives 90 for both
            // ActiveDuration and TotalDuration.
            job.OperationResult = new BaseOperationResult
            {
                TimeEnded          = now,
                TimeStarted        = job.OperationTime,
                ActiveDuration     = (long) now.Subtract(job.OperationTime).TotalSeconds,
                JobResult          = BaseResult.Failed,
                TotalDuration      = (long) now.Subtract(job.OperationTime).TotalSeconds,
                VssResult          = SnapshotResult.Disabled,
                FilesProcessedCount      = 0,
                OriginalSizeProcessed    = 0,
                TreatedSizeProcessed     = 0
            };

            var err = new ErrorMessage {
                ErrorGroupGuid = "",
                ErrorTime      = DateTime.Now,
                Items = new List<ErrorMessageItem> {
                    new ErrorMessageItem("ALTERR_BASEGROUPOPERATIONCONTROLLER_001", false, null) {TopLevelItem = true}
                },
                JobId          = job.ID,
                OperationType  = ErrorMessageOperationType.GenericOperation,
                Severity       = ErrorMessageSeverity.Critical,
                VmGuid         = job.VirtualMachineSystemId,
                VmName         = job.VmName,
                HostGuid       = job.HostId,
                VssError       = false
            };

            // Raised directly to subscribers, not through Controller_JobMessageEvent, so an
            // exception from a handler is not caught by this method.
            if(messageEvent != null)
                messageEvent(this, new ErrorMessageEventArgs(new[] {err}));
        }

        /// <summary>
        /// Also called directly by ProcessNextJob when a job fails to start; sender and args are
        /// passed through unchanged to JobReadyEvent subscribers.
        /// </summary>
        void Controller_JobReadyEvent(object sender, JobEventArgs e)
        {
            Logger.Trace(MethodBase.GetCurrentMethod().Name, "START");
            // Advanced before subscribers run, so handlers calling GetProgress or AbortCurrent
            // already see the next job as the active one.
            activeJobIndex++;
            try
            {
                if(jobReadyEvent != null)
                    jobReadyEvent(this, e);
            }
            catch(Exception ex)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Error handling JobReadyEvent: ", ex);
            }
            finally
            {
                // In finally so the next job is started whatever the subscribers do.
                ProcessNextJob();
            }
            Logger.Trace(MethodBase.GetCurrentMethod().Name, "END");

        }

        /// <summary>
        /// Handler exceptions are logged and swallowed so they cannot reach the child controller
        /// that raised the event.
        /// </summary>
        void Controller_JobStartedEvent(object sender, JobEventArgs e)
        {
            try
            {
                if(jobStartedEvent != null)
                    jobStartedEvent(this, e);
            }
            catch(Exception ex)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Error handling JobStartedEvent: ", ex);
            }
        }

        void Controller_JobMessageEvent(object sender, ErrorMessageEventArgs e)
        {
            try
            {
                if(messageEvent != null)
                    messageEvent(this, e);
            }
            catch(Exception ex)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Error handling MessageEvent: ", ex);
            }
        }

        /// <summary>
        /// Hook for subclasses, run once after the last job or after an abort, before ReadyEvent is
        /// raised.
        /// </summary>
        protected virtual void PostProcessing()
        {
            Logger.Trace(MethodBase.GetCurrentMethod().Name, "START");

            #region actual code

            #endregion

            Logger.Trace(MethodBase.GetCurrentMethod().Name, "END");
        }

        /// <summary>
        /// Mirrors PreProcessingReady: EndInvoke surfaces exceptions from PostProcessing so they
        /// reach the Exception overload.
        /// </summary>
        void PostProcessingReady(IAsyncResult ar)
        {
            try {
                var action = (Action)ar.AsyncState;
                action.EndInvoke(ar);
            }
            catch(Exception ex) {
                PostProcessingReady(ex);
                return;
            }

            PostProcessingReady((Exception)null);
        }

        /// <summary>
        /// If post-processing threw, the status is not set to Finished and ReadyEvent is not
        /// raised; the error is only logged.
        /// </summary>
        void PostProcessingReady(Exception error = null)
        {
            try {
                if(error != null)
                    throw error;

                controllerStatus = OperationControllerStatus.Finished;
                // The statuses come from GetJobListWithStatus, so jobs never started are reported
                // as Created.
                if(readyEvent != null)
                    readyEvent(this, new JobGroupEventArgs(JobGroup, GetJobListWithStatus()));
            }
            catch(Exception ex) {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, String.Format("ProcessingReady Error", activeJobIndex), ex);
            }
        }

        #endregion

        #region IGroupOperationController Members

        /// <summary>
        /// Returns true only when the job with this ID is the one currently running and has a
        /// controller that was told to abort; a queued job is only flagged as Cancelled and false
        /// is returned.
        /// </summary>
        public bool AbortJob(string jobId)
        {
            #region aliases

            List<Job>                               jobList = null;
            Dictionary<Job, IOperationController>   controllerList = null;

            #endregion

            // Outside group-progress mode, aborting one job leaves the flag alone so the following
            // jobs still start.
            if(ShowGroupProgress) {
                aborting = true;
            }

            lock(jobList = JobList) {
                lock(controllerList = ControllerList) {
                    // This match is ordinal and case-sensitive, while the active-job check below
                    // ignores case, so an ID differing only in case can abort the active job
                    // without flagging it Cancelled.
                    foreach(Job job in JobList)
                    {
                        if (job.ID == jobId)
                        {
                            job.Cancelled = true;
                            break;
                        }
                    }

                    int index = activeJobIndex;
                    if(JobList.Count > index)
                    {
                        Job job = JobList[index];
                        if (job.ID.Equals(jobId, StringComparison.OrdinalIgnoreCase) && ControllerList.ContainsKey(job))
                        {
                            ControllerList[job].Abort();
                            return true;
                        }
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Aborts only the job at activeJobIndex; if its controller has not been created yet, or
        /// every job is done, nothing is aborted.
        /// </summary>
        public void AbortCurrent()
        {
            #region aliases
            List<Job>                               jobList = null;
            Dictionary<Job, IOperationController>   controllerList = null;
            #endregion

            if(ShowGroupProgress) 
            {
                aborting = true;
            }

            lock(jobList = JobList) {
                lock(controllerList = ControllerList) {
                    int index = activeJobIndex;
                    if(JobList.Count > index)
                    {
                        Job job = JobList[index];
                        if (ControllerList.ContainsKey(job))
                        {
                            ControllerList[job].Abort();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The flag is set under the locks before the loop, so the ready chain triggered by these
        /// aborts moves to post-processing instead of starting the next job.
        /// </summary>
        public void AbortAll()
        {
            #region aliases

            List<Job>                               jobList       = null;
            Dictionary<Job, IOperationController>   controllerList  = null;

            #endregion

            lock(jobList = JobList) {
                lock(controllerList = ControllerList) {
                    aborting = true;
                    foreach(Job job in JobList) {
                        if(ControllerList.ContainsKey(job))
                            ControllerList[job].Abort();
                    }
                }
            }
        }

        /// <summary>
        /// Only clears the flag; controllers already aborted are not restarted, and processing
        /// continues only if a job still reports ready afterwards.
        /// </summary>
        public void CancelAbort()
        {
            aborting = false;
        }

        /// <summary>
        /// The same limit goes to every job that has a controller, whether it is running or already
        /// finished.
        /// </summary>
        public void ThrottleAll(long bytesPerSecond)
        {
            #region aliases

            List<Job>                               jobList = null;
            Dictionary<Job, IOperationController> controllerList = null;

            #endregion

            lock(jobList = JobList) {
                lock(controllerList = ControllerList) {
                    foreach(Job job in JobList.Where(job => ControllerList.ContainsKey(job))) {
                        ControllerList[job].Throttle(bytesPerSecond);
                    }
                }
            }
        }

        /// <summary>
        /// ID comparison ignores case, and each matching job with a controller is throttled.
        /// </summary>
        public void ThrottleJob(string jobId, long bytesPerSecond)
        {
            #region aliases

            List<Job>                               jobList = null;
            Dictionary<Job, IOperationController> controllerList = null;

            #endregion

            lock(jobList = JobList) {
                lock(controllerList = ControllerList) {
                    foreach(Job job in JobList.Where(job => job.ID.Equals(jobId, StringComparison.OrdinalIgnoreCase) && ControllerList.ContainsKey(job))) {
                        ControllerList[job].Throttle(bytesPerSecond);
                    }
                }
            }
        }

        /// <summary>
        /// Pauses every job that has a controller; the 0 is passed through unchanged to each.
        /// </summary>
        public void Pause()
        {
            #region aliases

            List<Job>                               jobList = null;
            Dictionary<Job, IOperationController> controllerList = null;

            #endregion

            lock(jobList = JobList) {
                lock(controllerList = ControllerList) {
                    foreach(Job job in JobList.Where(job => ControllerList.ContainsKey(job))) {
                        ControllerList[job].Pause(0);
                    }
                }
            }
        }

        /// <summary>
        /// Resumes every job that has a controller, including ones that were never paused.
        /// </summary>
        public void Resume()
        {
            #region aliases

            List<Job>                               jobList = null;
            Dictionary<Job, IOperationController> controllerList = null;

            #endregion

            lock(jobList = JobList) {
                lock(controllerList = ControllerList) {
                    foreach (Job job in JobList.Where(job => ControllerList.ContainsKey(job)))
                    {
                        ControllerList[job].Resume();
                    }
                }
            }
        }

        public bool IsAborting()
        {
            return aborting;
        }

        /// <summary>
        /// SortedList orders entries by Job's comparison, and Add throws if two jobs compare equal.
        /// </summary>
        public SortedList<Job, BaseProgressObject> GetProgress()
        {
            #region aliases

            List<Job>                               jobList = null;
            Dictionary<Job, IOperationController> controllerList = null;

            #endregion

            var ret = new SortedList<Job, BaseProgressObject>();

            lock(jobList = JobList) {
                // Group mode takes only the JobList lock and skips cancelled jobs, so the result
                // can hold fewer entries than the list.
                if(ShowGroupProgress && GroupProgressOverride != null) {
                    foreach(Job job in JobList.Where(job => !job.Cancelled)) {
                        ret.Add(job, GroupProgressOverride.Clone());
                    }
                }
                else {
                    lock(controllerList = ControllerList) {
                        foreach(Job job in JobList) {
                            // A job not started yet gets a fresh progress object that allows
                            // abort, so a caller can still cancel it through AbortJob.
                            ret.Add(job, ControllerList.ContainsKey(job) ? ControllerList[job].GetProgress() : new BaseProgressObject {
                                AllowAbort  = true
                            });
                        }
                    }
                }
            }
            return ret;
        }

        public SortedList<Job, BaseOperationResult> GetResults()
        {
            #region aliases

            List<Job>                               jobList = null;
            Dictionary<Job, IOperationController> controllerList = null;

            #endregion

            var ret = new SortedList<Job, BaseOperationResult>();

            lock(jobList = JobList) {
                lock(controllerList = ControllerList) {
                    foreach(Job job in JobList) {
                        // Jobs without a controller map to null; a job that failed before a
                        // controller was added keeps its failure result only on
                        // job.OperationResult.
                        ret.Add(job, ControllerList.ContainsKey(job) ? ControllerList[job].GetResults() : null);
                    }
                }
            }
            return ret;
        }

        public SortedList<Job, List<ErrorMessage>> GetErrors()
        {
            #region aliases

            List<Job>                                    jobList = null;
            Dictionary<Job, IOperationController> controllerList = null;

            #endregion

            var ret = new SortedList<Job, List<ErrorMessage>>();

            lock(jobList = JobList) {
                lock(controllerList = ControllerList) {
                    foreach(Job job in JobList) {
                        // Jobs without a controller get an empty list, never null.
                        ret.Add(job, ControllerList.ContainsKey(job) ? ControllerList[job].GetErrors() : new List<ErrorMessage>());
                    }
                }
            }
            return ret;
        }

        public List<ErrorMessage> GetGlobalGroupErrors()
        {
            // Returns a new empty list on each call.
            return new List<ErrorMessage>();
        }

        public SortedList<Job, OperationControllerStatus> GetJobListWithStatus()
        {
            #region aliases

            List<Job>                               jobList             = null;
            Dictionary<Job, IOperationController>   controllerList      = null;

            #endregion

            var ret = new SortedList<Job, OperationControllerStatus>();

            lock(jobList = JobList) {
                lock(controllerList = ControllerList) {
                    foreach(Job job in JobList)
                    {
                        // Jobs with no controller yet are reported as Created.
                        ret.Add(job, ControllerList.ContainsKey(job) ? 
                                        ControllerList[job].GetOperationStatus() : 
                                        OperationControllerStatus.Created);
                    }
                }
            }
            return ret;
        }

        #endregion

        #region IOperationController2 Members

        /// <summary>
        /// Reflects only this controller's own status: Initializing after Start, Finished after
        /// successful post-processing.
        /// </summary>
        public OperationControllerStatus GetOperationStatus()
        {
            return controllerStatus;
        }

        /// <summary>
        /// Each accessor reads the current delegate, builds the combined or reduced one and stores
        /// it with CompareExchange only if the field is unchanged; if another thread changed it
        /// first, the loop retries with the value it found, so concurrent subscriptions are not
        /// lost.
        /// </summary>
        public event EventHandler<JobEventArgs> JobReadyEvent
        {
            add {
                EventHandler<JobEventArgs> handler = jobReadyEvent;
                EventHandler<JobEventArgs> original;

                do {
                    original = handler;

                    EventHandler<JobEventArgs> updated = (EventHandler<JobEventArgs>)Delegate.Combine(original, value);
                    handler = Interlocked.CompareExchange(ref jobReadyEvent, updated, original);
                }
                while(handler != original);
            }
            remove {
                EventHandler<JobEventArgs> handler = jobReadyEvent;
                EventHandler<JobEventArgs> original;

                do {
                    original = handler;

                    EventHandler<JobEventArgs> updated = (EventHandler<JobEventArgs>)Delegate.Remove(original, value);
                    handler = Interlocked.CompareExchange(ref jobReadyEvent, updated, original);
                }
                while(handler != original);
            }
        }

        /// <summary>
        /// Same compare-and-swap loop as JobReadyEvent, applied to jobStartedEvent.
        /// </summary>
        public event EventHandler<JobEventArgs> JobStartedEvent
        {
            add {
                EventHandler<JobEventArgs> handler = jobStartedEvent;
                EventHandler<JobEventArgs> original;

                do {
                    original = handler;

                    EventHandler<JobEventArgs> updated = (EventHandler<JobEventArgs>)Delegate.Combine(original, value);
                    handler = Interlocked.CompareExchange(ref jobStartedEvent, updated, original);
                }
                while(handler != original);
            }
            remove {
                EventHandler<JobEventArgs> handler = jobStartedEvent;
                EventHandler<JobEventArgs> original;

                do {
                    original = handler;

                    EventHandler<JobEventArgs> updated = (EventHandler<JobEventArgs>)Delegate.Remove(original, value);
                    handler = Interlocked.CompareExchange(ref jobStartedEvent, updated, original);
                }
                while(handler != original);
            }
        }

        /// <summary>
        /// Raised once, from PostProcessingReady, after the whole group has been processed.
        /// </summary>
        public event EventHandler<JobGroupEventArgs> ReadyEvent
        {
            add {
                EventHandler<JobGroupEventArgs> handler = readyEvent;
                EventHandler<JobGroupEventArgs> original;

                do {
                    original = handler;

                    EventHandler<JobGroupEventArgs> updated = (EventHandler<JobGroupEventArgs>)Delegate.Combine(original, value);
                    handler = Interlocked.CompareExchange(ref readyEvent, updated, original);
                }
                while(handler != original);
            }
            remove {
                EventHandler<JobGroupEventArgs> handler = readyEvent;
                EventHandler<JobGroupEventArgs> original;

                do {
                    original = handler;

                    EventHandler<JobGroupEventArgs> updated = (EventHandler<JobGroupEventArgs>)Delegate.Remove(original, value);
                    handler = Interlocked.CompareExchange(ref readyEvent, updated, original);
                }
                while(handler != original);
            }
        }

        /// <summary>
        /// Carries both errors forwarded from child controllers and the errors created here for
        /// jobs that failed to start.
        /// </summary>
        public event EventHandler<ErrorMessageEventArgs> MessageEvent
        {
            add {
                EventHandler<ErrorMessageEventArgs>  handler = messageEvent;
                EventHandler<ErrorMessageEventArgs>  original;

                do {
                    original = handler;

                    EventHandler<ErrorMessageEventArgs> updated = (EventHandler<ErrorMessageEventArgs>) Delegate.Combine(original, value);
                    handler = Interlocked.CompareExchange(ref messageEvent, updated, original);
                }
                while(handler != original);
            }
            remove {
                EventHandler<ErrorMessageEventArgs> handler = messageEvent;
                EventHandler<ErrorMessageEventArgs> original;

                do {
                    original = handler;

                    EventHandler<ErrorMessageEventArgs> updated = (EventHandler<ErrorMessageEventArgs>) Delegate.Remove(original, value);
                    handler                 = Interlocked.CompareExchange(ref messageEvent, updated, original);
                }
                while(handler != original);
            }
        }

        #endregion
    }
}
