/*
 * Provides a base for scheduled jobs that log to a per-job trace file and report progress to an
 * optional handler. SetupJob creates the trace source. Every progress update passes through
 * OnProgressUpdate, which logs it, stores it as the latest one and restarts a heartbeat timer. If
 * the timer elapses with no new update, the stored progress is sent again with ForceUpdate set.
 * Completed sends a final Completed or FinishedWithError progress, renames the log file by result,
 * stops the heartbeat and disposes the log. The log, the latest progress and the timer are shared
 * between the job thread and timer callbacks, and heartbeatLock keeps the timer from being
 * disposed while a heartbeat is running.
 */
using System;
using System.Threading;
using Lannoto.Common.JobScheduler;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Overrides;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.WindowsAgent.Providers.Common;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System.Runtime.InteropServices.WindowsRuntime;
using Lannoto.Common.Core;
using Lannoto.Common.Utils.Archiving;

namespace Lannoto.EndPointBackup.Providers.JobTypes
{
    using Constants = Lannoto.EndPointBackup.Common.Constants;

    public abstract class BaseJob : Job
    {
        /// <summary>
        /// Created by SetupJob, then disposed and cleared in Completed. Progress logging
        /// dereferences it, so SetupJob must run before any progress is reported.
        /// </summary>
        protected ITraceSource log;
        protected Timer heartbeatTimer;
        private readonly object heartbeatLock = new object();
        protected ResultEntry resultEntry;
        protected JobOperationTypes operationType;
        protected JobProgress latestProgressUpdate;
        /// <summary>
        /// Null when the first constructor is used. In that case progress is only logged, and
        /// Completed sends no completion progress.
        /// </summary>
        protected EventHandler<JobProgress> updateProgressEvent;
        /// <summary>
        /// Serves as both the first delay and the repeat period of the heartbeat timer. Being
        /// static, it is shared by every job instance.
        /// </summary>
        private static TimeSpan heartbeatTimeout = Constants.ProgressHeartbeatTimeout;
        public abstract string GetComponentName();

        protected BaseJob(bool allowConcurrentJobs, TimeSpan schedule, JobOperationTypes operationType) : base(allowConcurrentJobs, schedule)
        {
            this.operationType = operationType;
        }

        protected BaseJob(bool allowConcurrentJobs, string timeToRun, TimeSpan schedule, EventHandler<JobProgress> updateProgressEvent, JobOperationTypes operationType) : base(allowConcurrentJobs, timeToRun, schedule)
        {
            this.operationType = operationType;
            this.updateProgressEvent = updateProgressEvent;
        }

        protected BaseJob(bool allowConcurrentJobs, TimeSpan schedule, EventHandler<JobProgress> updateProgressEvent, JobOperationTypes operationType) : base(allowConcurrentJobs, schedule)
        {
            this.operationType = operationType;
            this.updateProgressEvent = updateProgressEvent;
        }

        protected BaseJob(bool allowConcurrentJobs, CancellationToken? cancelToken, EventHandler<JobProgress> updateProgressEvent, JobOperationTypes operationType) : base(allowConcurrentJobs, cancelToken)
        {
            this.operationType = operationType;
            this.updateProgressEvent = updateProgressEvent;
        }

        /// <summary>
        /// DoWork ends with the heartbeat stopped, and the object it returns carries no result.
        /// </summary>
        public override object DoWork()
        {
            SetupJob();
            WorkStartingNotif();

            return new object();
        }

        protected void WorkStartingNotif()
        {
            StopHeartbeatTimer();
        }

        public override void Completed(object resultObj)
        {
            if (resultEntry != null)
            {
                if (updateProgressEvent != null)
                {
                    // CompletedWithErrors counts as success here, so only other results report
                    // FinishedWithError.
                    bool isSuccess = resultEntry.Result == ResultType.Success || resultEntry.Result == ResultType.CompletedWithErrors;
                    // This goes through OnProgressUpdate, which restarts the heartbeat timer. The
                    // stop further down runs after it, so no heartbeat outlives the job.
                    SendCompleteProgress(isSuccess);
                }

                ServiceTracing.RenameOperationLogFile(log, resultEntry.Result);
                ServiceTracing.RemoveTracerFromDictionary(resultEntry.JobId.ToString());
            }
            else if (resultObj != null && resultObj.GetType() == typeof(bool))
            {
                // Used when no resultEntry was set. Only a boxed bool is recognised, with true
                // giving Success and false giving Failure. Null or any other type leaves the log
                // file name and the tracer entry untouched.
                var resultType = ((bool)resultObj) ? ResultType.Success : ResultType.Failure;
                ServiceTracing.RenameOperationLogFile(log, resultType);
                ServiceTracing.RemoveTracerFromDictionary(JobId.ToString());
            }

            // The timer is stopped before the log is disposed; StopHeartbeatTimer waits for a
            // running heartbeat, so none logs through a disposed source.
            StopHeartbeatTimer();

            if (log != null)
            {
                log.Dispose();
                log = null;
            }
        }

        public void SendQueuedProgress()
        {
            // The -1 percentage makes CreateJobProgress show a marquee, and the empty message
            // keeps the log line to the job code alone.
            var jobProgress = CreateJobProgress(-1, JobCodes.Queued.ToString(), "", JobStatus.Queued);
            this.OnProgressUpdate(this, jobProgress);
        }

        private void SendCompleteProgress(bool isSuccess)
        {
            var statusAsStr = isSuccess ? JobStatus.Completed : JobStatus.FinishedWithError;
            JobProgress jobProgress = CreateJobProgress(-1, JobCodes.Done.ToString(), "", statusAsStr);
            OnProgressUpdate(this, jobProgress);
        }
        /// <summary>
        /// Builds a progress object for this job ID and operation type. A percentage of -1 means
        /// unknown and turns on the marquee; any other value is passed through unchanged.
        /// </summary>
        private JobProgress CreateJobProgress(int percentage, string jobCode, string message, JobStatus jobStatus = JobStatus.Processing, bool Abortable = true)
        {
            JobProgress jobProgress = new JobProgress
            {
                Id = this.JobId.ToString(),
                JobStatus = jobStatus,
                JobOperationType = this.operationType,
            };

            jobProgress.AllowAbort = Abortable;
            jobProgress.Progress.JobCode = jobCode;
            jobProgress.Progress.Message = message;
            jobProgress.Progress.Percentage = percentage;

            if (percentage == -1) // While we're unsure of progress, show marquee.
            {
                jobProgress.Progress.ShowMarquee = true;
            }
            return jobProgress;
        }

        /// <summary>
        /// Wraps progress update with heartbeat & logging calls
        /// </summary>
        protected virtual void OnProgressUpdate(object sender, JobProgress jobProgress)
        {
            // The countdown restarts on every update, so a heartbeat is only sent after a full
            // timeout passes without one.
            ResetHeartbeatTimer();
            latestProgressUpdate = jobProgress;

            LogProgressUpdate(jobProgress);
            updateProgressEvent?.Invoke(this, jobProgress);
        }

        /// <summary>
        /// Builds the log line from the job code, then " - message" if a message is set, then ":
        /// N%" if the percentage is not negative. For example, code Done with an empty message and
        /// percentage 40 gives "Done: 40%", and percentage -1 gives just "Done".
        /// </summary>
        protected void LogProgressUpdate(JobProgress jobProgress)
        {
            Progress progress = jobProgress.Progress;
            string jobCodeMessage = progress.JobCode;
            if (!string.IsNullOrEmpty(progress.Message))
            {
                jobCodeMessage += " - " + progress.Message;
            }

            if (progress.Percentage >= 0)
            {
                jobCodeMessage += string.Format(": {0}%", progress.Percentage);
            }

            log.Info(jobCodeMessage, this);
        }

        public void SetupJob()
        {
            string componentName = GetComponentName();

            // The trace source is created only once, and repeated calls reuse it. Its key is the
            // job ID string, the same key the non-resultEntry branch of Completed uses to remove
            // the tracer.
            if (log == null)
            {
                string filename = ServiceTracing.GetOpControllerFleName(JobId, componentName);
                log = ServiceTracing.InitTraceSource(filename, Paths.GetOpControllersDir(), true, JobId.ToString() /*key*/);
            }
        }

        /* --- Start progress heartbeat code --- */

        // Start the heartbeat mechanism: it re-sends the latest progress notification at fixed intervals
        // in order to ensure the GUI works properly when a long-lived operation (eg. catalog) takes place.
        private void StartHeatbeatTimer()
        {
            heartbeatTimer = new Timer(this.SendHeartbeat, null, heartbeatTimeout, heartbeatTimeout);
        }

        /// <summary>
        /// Calling Change after the timer exists pushes the next tick a full timeout away from now.
        /// </summary>
        private void ResetHeartbeatTimer()
        {
            if (heartbeatTimer == null)
            {
                StartHeatbeatTimer();
            }

            heartbeatTimer?.Change(heartbeatTimeout, heartbeatTimeout);
        }

        private void StopHeartbeatTimer()
        {
            lock (heartbeatLock)
            {
                heartbeatTimer?.Dispose();
                heartbeatTimer = null;
            }
        }

        private void SendHeartbeat(object stateInfo)
        {
            // no point in stopping the timer for this one if it's running - 
            // by the time we finish, the timer will be enabled again anyway.
            lock (heartbeatLock)
            {
                // A callback that fires after StopHeartbeatTimer has cleared the timer finds it
                // null and sends nothing.
                if (heartbeatTimer != null)
                {
                    SendHeartbeatProgress();
                }
            }
        }

        private void SendHeartbeatProgress()
        {
            // Nothing is resent until a first progress update has been stored.
            if (latestProgressUpdate != null)
            {
                // ForceUpdate is set on the stored object itself, so it stays set for later
                // resends. Resending through OnProgressUpdate also restarts the countdown.
                latestProgressUpdate.ForceUpdate = true;
                this.OnProgressUpdate(this, latestProgressUpdate);
            }
        }
        /*--- End progress heartbeat code ---*/
    }
}
