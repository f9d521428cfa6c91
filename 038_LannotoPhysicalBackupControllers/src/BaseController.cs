/*
 * Drives a job through a fixed sequence and reports its progress. Run starts a heartbeat timer,
 * calls PreOperations, MainOperations and PostOperations in that order, turns any exception into a
 * Failed result with error text, and always ends with FinaliseOperations, which disposes the
 * timer. Every progress report goes through OnProgressUpdate, which stores it as the latest, logs
 * it, raises the static UpdateProgressEvent and restarts the heartbeat, so the latest report is
 * resent after each quiet interval. Cancelling the token calls OnAbort on the derived class.
 */
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using static Lannoto.PhysicalBackup.Common.Paths;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Factory;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System;
using System.Threading;

namespace Lannoto.PhysicalBackup.Controllers
{
    public abstract class BaseController
    {
        protected readonly Guid jobId;
        protected readonly ITraceSource log;
        protected readonly IResultStore resultStore;
        protected readonly JobOperationTypes jobOperationType;

        /// <summary>
        /// Created in Run before PreOperations and disposed in FinaliseOperations.
        /// </summary>
        protected Timer heartbeatTimer;
        protected readonly CancellationToken cancellationToken;
        protected ResultEntry resultEntry;

        private static TimeSpan heartbeatTimeout = Common.Constants.ProgressHeartbeatTimeout;

        protected delegate void ProgressEventHandler(object sender, JobProgress progress);

        /// <summary>
        /// Most recent report, resent by the heartbeat; while it is null a heartbeat sends nothing.
        /// </summary>
        private JobProgress latestProgressUpdate = null;

        #region Abstract methods
        protected abstract void PreOperations();
        protected abstract void MainOperations();
        protected abstract void PostOperations();
        protected abstract void OnAbort();
        /// <summary>
        /// Static, so every controller raises the handler given to the most recently constructed
        /// one.
        /// </summary>
        protected static event EventHandler<JobProgress> UpdateProgressEvent;

        #endregion

        /// <summary>
        /// The entry type follows the runtime type: BackupController gets a BackupResultEntry,
        /// restore and offsite restore controllers a RestoreResultEntry. It starts as Failed with
        /// the current UTC time, so a job that stops early reports failure.
        /// </summary>
        public BaseController(Guid jobId, IResultStore resultStore, ITraceSource logger, EventHandler<JobProgress> updateProgressEvent, CancellationToken cancellationToken, JobOperationTypes jobOperationType)
        {
            this.jobId = jobId;
            this.resultStore = resultStore;
            this.jobOperationType = jobOperationType;
            this.log = logger;
            BaseController.UpdateProgressEvent = updateProgressEvent;

            Type derivedType = GetType();
            if (derivedType == typeof(BackupController))
            {
                resultEntry = new BackupResultEntry();
            }
            else if (derivedType == typeof(RestoreController) || derivedType == typeof(OffsiteRestoreController))
            {
                resultEntry = new RestoreResultEntry();
            }
            else
            {
                resultEntry = new ResultEntry();
            }
            resultEntry.JobId = this.jobId;
            resultEntry.Result = ResultType.Failed;
            resultEntry.OperationTimeStamp = DateTime.UtcNow;

            this.cancellationToken = cancellationToken;
            // If the token is already cancelled, Register calls OnAbort at once, inside this
            // constructor and before the derived constructor body has run.
            this.cancellationToken.Register(() =>
            {
                OnAbort();
            });
        }

        /// <summary>
        /// Uses the first four characters of the job id: type Backup with an id starting 1a2b gives
        /// Backup_1a2b_InProgress, or Backup_1a2b without the suffix.
        /// </summary>
        public static string GetLogFileName(Guid jobId, string jobType, bool appendInProgressSuffix = true)
        {
            if (appendInProgressSuffix)
            {
                return jobType + "_" + jobId.ToString().Substring(0, 4) + "_InProgress";
            }
            else
            {
                return jobType + "_" + jobId.ToString().Substring(0, 4);
            }
        }

        private void SendHeartbeatProgress()
        {
            if (latestProgressUpdate != null)
            {
                OnProgressUpdate(latestProgressUpdate);
            }
        }

        protected void SendQueuedProgress()
        {
            // A percentage of -1 turns on the marquee and leaves the percentage out of the log
            // line.
            JobProgress progress = CreateJobProgress(-1, "queued", "", JobStatus.Queued);
            OnProgressUpdate(progress);
        }

        protected void SendCompleteProgress(bool isSuccess)
        {
            JobStatus jobStatus = isSuccess ? JobStatus.Success : JobStatus.Failed;

            JobProgress progressToSend = CreateJobProgress(-1, "complete", "", jobStatus);
            OnProgressUpdate(progressToSend);
        }

        protected virtual void FinaliseOperations()
        {
            heartbeatTimer.Dispose();
        }

        public ResultEntry Run()
        {
            string methodName = System.Reflection.MethodBase.GetCurrentMethod().ToString();

            StartHeatbeatTimer();
            try
            {
                PreOperations();
                MainOperations();
                PostOperations();
            }
            catch (Exception e)
            {
                // Text already set by the failing step is kept; an exception of exactly type
                // LannotoError is stored as JSON, any other, subclasses included, as its message.
                if (String.IsNullOrEmpty(resultEntry.DbErrorText))
                {
                    if (e.GetType() == typeof(LannotoError))
                        resultEntry.DbErrorText = ((LannotoError)e).ErrorInfo.ToJsonString();
                    else
                        resultEntry.DbErrorText = e.Message;
                }
                resultEntry.Result = ResultType.Failed;
                log.Error(methodName, e, this);
            }
            finally
            {
                // Runs after both success and failure, so derived classes record results and the
                // timer is disposed either way.
                FinaliseOperations();
            }

            return resultEntry;
        }

        private void StartHeatbeatTimer()
        {
            // Fires first after one timeout and then every timeout, on a thread-pool thread.
            heartbeatTimer = new Timer(SendHeartbeat, null, heartbeatTimeout, heartbeatTimeout);
        }

        private void ResetHeartbeatTimer()
        {
            // Each report pushes the next heartbeat a full interval away, so heartbeats only fill
            // gaps with no progress.
            heartbeatTimer?.Change(heartbeatTimeout, heartbeatTimeout);
        }

        private void SendHeartbeat(object stateInfo)
        {
            SendHeartbeatProgress();
        }

        protected void StartOngoingProgress(string jobCode, string message = "")
        {
            JobProgress progressToSend = CreateOngoingProgress(jobCode, message);
            OnProgressUpdate(progressToSend);
        }

        private JobProgress CreateOngoingProgress(string jobCode, string message)
        {
            // Ongoing reports always show the marquee and set no percentage.
            JobProgress progressToSend = new JobProgress()
            {
                JobOperationType = jobOperationType,
                Id = jobId.ToString(),
                JobStatus = JobStatus.InProgress,
                Progress =
                {
                    ShowMarquee = true,
                    JobCode = jobCode,
                    Message = message,
                }
            };
            return progressToSend;
        }

        private JobProgress CreateJobProgress(int percentage, string jobCode, string message, JobStatus jobStatus = JobStatus.InProgress, bool Abortable = true)
        {
            JobProgress progress = new JobProgress()
            {
                JobOperationType = jobOperationType,
                Id = jobId.ToString(),
                AllowAbort = Abortable,
                JobStatus = jobStatus
            };
            progress.Progress.JobCode = jobCode;
            progress.Progress.Message = message;
            progress.Progress.Percentage = percentage;
            if (percentage == -1)
            {
                progress.Progress.ShowMarquee = true;
            }
            return progress;
        }

        /// <summary>
        /// Handler for the agent's ProgressReport events; the agent's Abortable flag is passed on
        /// as AllowAbort.
        /// </summary>
        protected void ProgressUpdate(object sender, WindowsAgent.Contracts.Data.ProgressEventArgs args)
        {
            JobProgress progress = CreateJobProgress(args.Percentage, args.JobCode, args.Message, JobStatus.InProgress, args.Abortable);
            OnProgressUpdate(progress);
        }

        private void LogProgressUpdate(JobProgress jobProgress)
        {
            Progress progress = jobProgress.Progress; ;
            string progressReport = progress.JobCode;
            if (!String.IsNullOrEmpty(progress.Message))
            {
                progressReport += " - " + progress.Message;
            }
            // Example: code backup, message disk 0 and 40 give "backup - disk 0: 40%"; with -1 the
            // percentage part is left out.
            if (progress.Percentage >= 0)
            {
                progressReport += ": " + progress.Percentage.ToString() + "%";
            }

            log.Info(progressReport, this);
        }

        private void OnProgressUpdate(JobProgress jobProgress)
        {
            // Also reached from the heartbeat timer thread, so a resent heartbeat resets the timer
            // and is logged again.
            ResetHeartbeatTimer();
            latestProgressUpdate = jobProgress;
            LogProgressUpdate(jobProgress);
            UpdateProgressEvent?.Invoke(this, jobProgress);
        }

        /// <summary>
        /// A new factory is built on each call from the agent directory path.
        /// </summary>
        protected WindowsAgent.Factory.Providers GetWindowsAgentProviderFactory()
        {
            string agentDirectory = Directories.WinAgent.ToString();
            return new WindowsAgent.Factory.Providers(agentDirectory);
        }
    }
}
