/*
 * Gives scheduled jobs a shared lifecycle: each job takes a component name and operation type from
 * its runtime type, opens its own trace log when work starts, and reports progress to an optional
 * handler. Every progress update is logged, kept as the latest one and passed to the handler, and
 * it also restarts a heartbeat timer. That timer resends the latest update whenever no new one
 * arrives within the configured timeout. Starting work and completing the job both stop the timer.
 * Completion also sends a final success or failure update, renames the log file by outcome,
 * removes the tracer from the shared dictionary and disposes the log.
 */
using System;
using System.Threading;
using Lannoto.Common.JobScheduler;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Controllers;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

namespace Lannoto.PhysicalBackup.Providers.UiFunctions.JobTypes
{
    public class BaseJob : Job
    {
        /// <summary>
        /// Null until SetupLog runs and set back to null in Completed, so every use of it is
        /// null-conditional.
        /// </summary>
        protected ITraceSource log;
        /// <summary>
        /// Created by the first progress update and disposed by StopHeartbeatTimer; heartbeat
        /// callbacks check it under heartbeatLock.
        /// </summary>
        protected Timer heartbeatTimer;
        /// <summary>
        /// Orders StopHeartbeatTimer against heartbeat callbacks on thread-pool threads, so no
        /// heartbeat is sent once a stop has returned.
        /// </summary>
        private readonly object heartbeatLock = new object();
        /// <summary>
        /// Completed reads this to pick the final status and the log file's result; when it is
        /// null, Completed falls back to a bool result object.
        /// </summary>
        protected ResultEntry resultEntry;
        protected JobOperationTypes operationType;
        /// <summary>
        /// Each heartbeat resends this unchanged; it stays null until the first update.
        /// </summary>
        private JobProgress latestProgressUpdate;
        private static TimeSpan heartbeatTimeout = Common.Constants.ProgressHeartbeatTimeout;
        /// <summary>
        /// Null when the first constructor is used; progress is then only logged.
        /// </summary>
        private readonly EventHandler<JobProgress> UpdateProgressEvent;

        protected string ComponentName;

        public BaseJob(bool allowConcurrentJobs, TimeSpan schedule)
            : base(allowConcurrentJobs, schedule)
        {
            // GetType already returns the derived type here, so ComponentName is set before
            // SetupLog needs it to name the log file.
            SetupJobType();
        }

        public BaseJob(bool allowConcurrentJobs, string timeToRun, TimeSpan schedule, EventHandler<JobProgress> updateProgressEvent)
            : base(allowConcurrentJobs, timeToRun, schedule)
        {
            SetupJobType();
            this.UpdateProgressEvent = updateProgressEvent;
        }

        public BaseJob(bool allowConcurrentJobs, CancellationToken? cancelToken = null, EventHandler<JobProgress> cancelEventHandler = null)
            : base(allowConcurrentJobs, cancelToken)
        {
            SetupJobType();
            // The handler passed as cancelEventHandler is stored as the progress callback.
            this.UpdateProgressEvent = cancelEventHandler;
        }

        public override object DoWork()
        {
            SetupLog();

            // Stops the heartbeat that SendQueuedProgress started, so the queued update stops
            // repeating once work begins.
            WorkStartingNotif();

            // A non-null result sends Completed into its non-null branch.
            object result = new object();

            return result;
        }

        protected void WorkStartingNotif()
        {
            StopHeartbeatTimer();
        }

        public override void Completed(object resultObj)
        {
            // A null result counts as failure, and the log file is then neither renamed nor
            // removed from the dictionary.
            if (resultObj == null)
            {
                SendCompleteProgress(false);
            }
            else
            {
                if (UpdateProgressEvent != null)
                {
                    // Warning counts as success for the final status.
                    bool success = resultEntry.Result == ResultType.Success || resultEntry.Result == ResultType.Warning;
                    SendCompleteProgress(success);
                }

                // Add the result to the log name for easier information when reading logs.
                if (resultEntry != null)
                {
                    ServiceTracing.RenameOperationLogFile(log, resultEntry.Result);

                    // Remove from the log dictionary
                    ServiceTracing.RemoveTracerFromDictionary(resultEntry.JobId.ToString());
                }
                else
                {
                    // Exact type check: only a boxed bool is mapped; any other object leaves the
                    // log name as it is.
                    if (resultObj.GetType() == typeof(bool))
                    {
                        ResultType type = (bool)resultObj ? ResultType.Success : ResultType.Failed;
                        ServiceTracing.RenameOperationLogFile(log, type);

                        // Remove from the log dictionary
                        ServiceTracing.RemoveTracerFromDictionary(JobId.ToString());
                    }
                }
            }
            
            // Must follow SendCompleteProgress, which goes through OnProgressUpdate and restarts
            // the timer; stopping earlier would leave the completion update repeating.
            StopHeartbeatTimer();

            log?.Dispose();
            // Nulling it skips later logging calls and lets SetupLog create a fresh log.
            log = null;
        }

        public void SendQueuedProgress()
        {
            // Percentage -1 makes the update indeterminate, so it shows a marquee.
            JobProgress jobProgress = CreateJobProgress(-1, "queued", "", JobStatus.Queued);
            OnProgressUpdate(jobProgress);
        }

        private void SendCompleteProgress(bool isSuccess)
        {
            JobStatus status = isSuccess ? JobStatus.Success : JobStatus.Failed;
            JobProgress jobProgress = CreateJobProgress(-1, "complete", "", status);
            OnProgressUpdate(jobProgress);
        }

        private JobProgress CreateJobProgress(int percentage, string jobCode, string message, JobStatus jobStatus = JobStatus.InProgress, bool Abortable = true)
        {
            JobProgress jobProgress = new JobProgress
            {
                Id = JobId.ToString(),
                JobStatus = jobStatus,
                JobOperationType = operationType,
            };

            jobProgress.AllowAbort = Abortable;

            jobProgress.Progress.JobCode = jobCode;
            jobProgress.Progress.Message = message;
            jobProgress.Progress.Percentage = percentage;

            // Only exactly -1 sets the marquee; LogProgressUpdate leaves out any negative
            // percentage.
            if (percentage == -1)
            {
                jobProgress.Progress.ShowMarquee = true;
            }

            return jobProgress;
        }

        private void OnProgressUpdate(JobProgress jobProgress)
        {
            // Each update pushes the next heartbeat a full timeout away, so with a 30 s timeout
            // and updates every 10 s no heartbeat fires.
            ResetHeartbeatTimer();
            latestProgressUpdate = jobProgress;
            LogProgressUpdate(jobProgress);
            // For heartbeats this runs on a timer thread while heartbeatLock is held.
            UpdateProgressEvent?.Invoke(this, jobProgress);
        }

        private void LogProgressUpdate(JobProgress jobProgress)
        {
            Progress progress = jobProgress.Progress;

            // For example, code "backup", message "copying" and 40 give "backup - copying: 40%",
            // while "queued" with -1 gives just "queued".
            string messagecode = progress.JobCode;

            if (!String.IsNullOrEmpty(progress.Message))
            {
                messagecode += " - " + progress.Message;
            }

            if (progress.Percentage >= 0)
            {
                messagecode += ": " + progress.Percentage.ToString() + "%";
            }

            log?.Info(messagecode, this);
        }

        public void SetupLog()
        {
            // Creates the log only once per instance, so calling this again reuses the existing
            // log.
            if (log == null)
            {
                // Every job gets it's own log file based off the component name.
                string logfilename = BaseController.GetLogFileName(JobId, ComponentName, appendInProgressSuffix: true);
                // The JobId string key here matches the key Completed later removes from the
                // tracer dictionary.
                log = ServiceTracing.InitTraceSource($@"{logfilename}", this, Paths.GetOpControllersDir(), true, JobId.ToString());
            }
        }

        public void SetupJobType()
        {
            Type jobType = this.GetType();

            // Exact type comparison: a subclass of these types, or an unlisted type, leaves
            // ComponentName null and operationType at its default.
            if (jobType == typeof(Lannoto.PhysicalBackup.Providers.UIFunctions.JobTypes.BackupJob))
            {
                ComponentName = "Backup";
                operationType = JobOperationTypes.Backup;
            }
            else if (jobType == typeof(Lannoto.PhysicalBackup.Providers.UIFunctions.JobTypes.WeeklyReportJob))
            {
                ComponentName = "Reporting";
                operationType = JobOperationTypes.WeeklyReport;
            }
            else if (jobType == typeof(Lannoto.PhysicalBackup.Providers.UIFunctions.JobTypes.OffsiteCopyJob))
            {
                ComponentName = "OffsiteCopy";
                operationType = JobOperationTypes.OffsiteCopy;
            }
            else if (jobType == typeof(Lannoto.PhysicalBackup.Providers.UIFunctions.JobTypes.OffsiteRestoreJob))
            {
                ComponentName = "OffsiteRestore";
                operationType = JobOperationTypes.OffsiteRestore;
            }
            else if (jobType == typeof(Lannoto.PhysicalBackup.Providers.UIFunctions.JobTypes.RestoreJob))
            {
                ComponentName = "Restore";
                operationType = JobOperationTypes.Restore;
            }
            else if (jobType == typeof(Lannoto.PhysicalBackup.Providers.UIFunctions.JobTypes.RetentionJob))
            {
                ComponentName = "Retention";
                operationType = JobOperationTypes.Retention;
            }
            else if (jobType == typeof(Lannoto.PhysicalBackup.Providers.UIFunctions.JobTypes.SubscriptionJob))
            {
                ComponentName = "Subscription";
                operationType = JobOperationTypes.SubscriptionJob;
            }
        }

        private void StartHeatbeatTimer()
        {
            // The first callback comes one timeout after creation, then one comes every timeout.
            heartbeatTimer = new Timer(SendHeartbeat, null, heartbeatTimeout, heartbeatTimeout);
        }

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
            lock (heartbeatLock)
            {
                // A callback already queued when StopHeartbeatTimer runs finds the timer null here
                // and sends nothing.
                if (heartbeatTimer != null)
                {
                    SendHeartbeatProgress();
                }
            }
        }

        private void SendHeartbeatProgress()
        {
            // Because OnProgressUpdate resets the timer, each heartbeat also schedules the next
            // one a full timeout later.
            if (latestProgressUpdate != null)
            {
                OnProgressUpdate(latestProgressUpdate);
            }
        }
    }
}
