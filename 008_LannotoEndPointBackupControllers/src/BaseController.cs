/*
 * Runs a job through fixed phases and collects its outcome and progress for the concrete
 * controller types that derive from it. The constructor picks the result entry type from the
 * runtime controller type, marks it as failed in advance and ties cancellation to OnAbort. Run
 * calls PreOperations, MainOperations and PostOperations in that order, then FinaliseOperations in
 * every case. It records exceptions from either stage in the result entry instead of letting them
 * escape. The progress helpers build JobProgress objects stamped with the job id and operation
 * type and pass them to the one event handler given at construction.
 */
using System;
using System.Reflection;

using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Factory;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Common = Lannoto.EndPointBackup.Common;
using Paths = Lannoto.EndPointBackup.Common.Paths;
using System.Threading;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Resources.Strings;
using JobCodes = Lannoto.EndPointBackup.Contracts.Data.Api.JobCodes;
using JobStatus = Lannoto.EndPointBackup.Contracts.Data.Api.JobStatus;

namespace Lannoto.EndPointBackup.Controllers
{
    public abstract class BaseController
    {
        protected readonly Guid jobId;
        protected readonly ITraceSource log;

        protected readonly IResultStore resultStore;
        protected readonly JobOperationTypes jobOperationType;
        protected readonly CancellationToken cancellationToken;

        /// <summary>
        /// Run returns this entry, and derived phases fill it in; Result stays err_Error unless one
        /// of them changes it.
        /// </summary>
        protected ResultEntry resultEntry;

        protected event EventHandler<JobProgress> UpdateProgressEvent;

        public BaseController(Guid jobId, IResultStore resultStore, ITraceSource logger, EventHandler<JobProgress> updateProgressEvent, CancellationToken cancellationToken, JobOperationTypes jobOperationType)
        {
            this.jobId = jobId;
            this.resultStore = resultStore;
            this.jobOperationType = jobOperationType;
            log = logger;
            UpdateProgressEvent = updateProgressEvent;

            Type thisControllerType = this.GetType();
            // The comparison is on the exact type, so a class derived from BackupController or
            // RestoreController would fall through to a plain ResultEntry.
            if (thisControllerType == typeof(BackupController) || thisControllerType == typeof(DummyBackupController))
            {
                resultEntry = new BackupResultEntry();
            }
            else if (thisControllerType == typeof(RestoreController))
            {
                resultEntry = new FlrResultEntry();
            }
            else
            {
                resultEntry = new ResultEntry();
            }

            resultEntry.JobId = jobId;
            // Starting as an error means an entry returned before any phase sets a result still
            // reads as failed.
            resultEntry.Result = ResultType.err_Error;
            resultEntry.OperationTimeStamp = DateTime.UtcNow;
            resultEntry.MachineName = Common.Utilities.GetMachineName();


            this.cancellationToken = cancellationToken;
            // If the token is already cancelled, Register runs the callback at once, inside this
            // base constructor and before a derived constructor body has run. Otherwise it runs on
            // whichever thread cancels, possibly while Run is still executing.
            this.cancellationToken.Register(() =>
            {
                OnAbort();
            });

        }

        protected abstract void PreOperations();

        protected void SendQueuedProgress()
        {
            // A percentage of -1 makes CreateJobProgress turn on the marquee instead of showing a
            // number.
            JobProgress jobProgress = CreateJobProgress(-1, JobCodes.BACKUP_PROCESS_QUEUED.ToString(), "", JobStatus.queued);
            OnProgressUpdate(jobProgress);
        }

        protected abstract void MainOperations();

        protected abstract void PostOperations();

        protected abstract void OnAbort();

        protected virtual void FinaliseOperations()
        {
        }

        public ResultEntry Run()
        {
            // This name is used as the log message for both catch blocks below.
            string methodFullName = MethodBase.GetCurrentMethod().ToString();

            try
            {
                PreOperations();

                MainOperations();

                PostOperations();
            }
            catch (Exception ex)
            {
                // Text already set, either by a derived phase or by an earlier failure, is kept,
                // so the first recorded error wins.
                if (string.IsNullOrEmpty(resultEntry.DbErrorText))
                {
                    // Only the exact LannotoError type gets JSON error info; derived exceptions
                    // fall back to Message.
                    if (ex.GetType() == typeof(LannotoError))
                    {
                        LannotoError lannotoEx = (LannotoError)ex;
                        resultEntry.DbErrorText = Lannoto.WindowsAgent.Contracts.JsonErrorInfoMappers.ToJsonString(lannotoEx.ErrorInfo);
                    }
                    else
                    {
                        resultEntry.DbErrorText = ex.Message;
                    }
                }

                // This overwrites any success value a phase set before the exception was thrown.
                resultEntry.Result = ResultType.err_Error;
                log.Error((methodFullName), ex, this, null);
            }
            finally
            {
                try
                {
                    // FinaliseOperations runs after success and after failure alike. Its exception
                    // is recorded the same way, but its text only replaces an empty DbErrorText.
                    FinaliseOperations();
                }
                catch (Exception ex)
                {
                    if (string.IsNullOrEmpty(resultEntry.DbErrorText))
                    {
                        if (ex.GetType() == typeof(LannotoError))
                        {
                            LannotoError lannotoEx = (LannotoError)ex;
                            resultEntry.DbErrorText = Lannoto.WindowsAgent.Contracts.JsonErrorInfoMappers.ToJsonString(lannotoEx.ErrorInfo);
                        }
                        else
                        {
                            resultEntry.DbErrorText = ex.Message;
                        }
                    }

                    resultEntry.Result = ResultType.err_Error;
                    log.Error((methodFullName), ex, this, null);
                }
            }

            // Failures never propagate from here; callers must inspect Result and DbErrorText.
            return resultEntry;
        }

        protected void StartOngoingProgress(string jobCode, string message = "")
        {
            var jobProgress = CreateOngoingProgress(jobCode, message);
            OnProgressUpdate(jobProgress);
        }

        /// <summary>
        /// Unlike CreateJobProgress, this leaves Percentage and AllowAbort at their JobProgress
        /// defaults and always shows the marquee.
        /// </summary>
        private JobProgress CreateOngoingProgress(string jobCode, string message)
        {
            return new JobProgress()
            {
                Id = jobId.ToString(),
                JobStatus = JobStatus.inProgress,
                JobOperationType = jobOperationType,
                Progress =
                {
                    JobCode = jobCode,
                    Message = message,
                    ShowMarquee = true
                }

            };
        }
        private JobProgress CreateJobProgress(int percentage, string jobCode, string message, JobStatus jobStatus = JobStatus.inProgress, bool Abortable = true)
        {
            var jobProgress = new JobProgress()
            {
                Id = jobId.ToString(),
                JobStatus = jobStatus,
                JobOperationType = this.jobOperationType,
                AllowAbort = Abortable,
                Progress =
                {
                    JobCode = jobCode,
                    Message = message,
                    Percentage = percentage
                }
            };

            // For example, SendQueuedProgress passes -1, so queued progress is shown as a marquee
            // with no percentage.
            if (percentage == -1)
            {
                jobProgress.Progress.ShowMarquee = true;
            }

            return jobProgress;
        }

        /// <summary>
        /// The (object, ProgressEventArgs) signature lets this method be attached as a progress
        /// handler, forwarding each report as an in-progress JobProgress.
        /// </summary>
        protected void ProgressUpdate(object sender, ProgressEventArgs args)
        {
            JobProgress jobProgress = CreateJobProgress(args.Percentage, args.JobCode, args.Message, JobStatus.inProgress, args.Abortable);
            OnProgressUpdate(jobProgress);
        }

        private void OnProgressUpdate(JobProgress jobProgress)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a NullReferenceException.
            var eventTemp = UpdateProgressEvent;
            if (eventTemp == null)
                return;

            try
            {
                eventTemp(this, jobProgress);
            }
            catch (Exception ex)
            {
                // A failing handler is only logged, so a progress problem does not abort the job
                // or reach Run's error handling.
                log.Error("Failed to update progress.", ex, this, null);
            }
        }

        protected delegate void ProgressEventHandler(object sender, JobProgress progress);

        protected Lannoto.WindowsAgent.Factory.Providers GetWindowsAgentProviderFactory()
        {
            // A new factory is created on each call, keyed by the current profile name at that
            // moment.
            return new Lannoto.WindowsAgent.Factory.Providers(Paths.CurrentProfileName);
        }

    }
}
