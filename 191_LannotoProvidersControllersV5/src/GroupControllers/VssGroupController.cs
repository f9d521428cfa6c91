/*
 * Runs a job group's shadow copy on its own as a group controller, on a background thread. Start
 * marks the controller Initializing and invokes Processing asynchronously. Processing skips the
 * snapshot when all jobs are cancelled; otherwise it takes the snapshot through
 * HyperVVssControllerCommon.PeformVss and records any failure on each job's BackupParameters. When
 * Processing finishes, the callback passes through ProcessingReady, which raises MessageEvent,
 * sets the status to Complete and raises ReadyEvent. The abort methods only set a flag, which
 * IsAborting reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Base.Errors;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.ControllersV5.Helpers;

namespace Lannoto.Providers.ControllersV5.GroupControllers
{
    public class VssGroupController : IGroupOperationController
    {
        /// <summary>
        /// Set by each abort method and read by IsAborting.
        /// </summary>
        private bool aborting;
        /// <summary>
        /// Goes from Initializing in Start to Complete in ProcessingReady, which runs on the
        /// background thread; GetOperationStatus returns it.
        /// </summary>
        private OperationControllerStatus controllerStatus;

        protected readonly ILogProvider Logger;
        protected readonly IProviderFactory ProviderFactory;
        
        public JobGroup JobGroup { get; private set; }
        public bool SupportsAbort { get; private set; }
        public bool SupportsProgress { get; private set; }
        public bool SuportsPause { get; private set; }
        public bool IsBusy { get; private set; }
        public bool IsReady { get; private set; }


        private string type = typeof(VssGroupController) + ": " + MethodBase.GetCurrentMethod().Name;

        public event EventHandler<JobEventArgs> JobStartedEvent;

        public event EventHandler<JobEventArgs> JobReadyEvent;

        public event EventHandler<JobGroupEventArgs> ReadyEvent;
        public event EventHandler<ErrorMessageEventArgs> MessageEvent;


        /// <summary>
        /// Handed to MessageEvent subscribers when processing finishes.
        /// </summary>
        private readonly List<ErrorMessage> errorMessages = new List<ErrorMessage>();

        public VssGroupController(JobGroup jobGroup, IProviderFactory providerFactory, ILogProvider logger)
        {
            JobGroup = jobGroup;
            Logger = logger;
            ProviderFactory = providerFactory;
        }

        #region IGroupOperationController implementation

        public bool CanStartNow()
        {
            throw new NotImplementedException();
        }

        public void Start()
        {
            

            // Set before the asynchronous start, so a caller polling GetOperationStatus right
            // after Start sees Initializing.
            controllerStatus = OperationControllerStatus.Initializing;
            Action start = Processing;
            // The delegate is passed as the async state so the callback can get it back and call
            // EndInvoke on it.
            start.BeginInvoke(ProcessingReady, start);
        }

        protected virtual void Processing()
        {
            Logger.Trace(type, string.Format("Starting Processing"));

            var atLeastOneJobNotCancelled = false;

            // The lock guards the scan against job changes on other threads; an empty list also
            // counts as all cancelled.
            lock (JobGroup.JobList)
            {
                if (JobGroup.JobList.Any(job => job.Cancelled == false))
                {
                    atLeastOneJobNotCancelled = true;
                }
            }

            // On this early return no snapshot is taken, but the completion callback still runs,
            // so the status still reaches Complete.
            if (atLeastOneJobNotCancelled == false)
            {
                Logger.Trace(type, string.Format("No need to run shadow copy for this group as it no longer valid (all its jobs have been cancelled)"));
                return;
            }

            try
            {
                // An identifier already on the group means a snapshot exists; throwing sends
                // control to the catch, which marks every job failed.
                if (!string.IsNullOrEmpty(JobGroup.EarlySnapshotDetails?.SnapshotIdentifier))
                {
                    Logger.Trace(type, string.Format("The VssBackupProvider has already been instantiated.  This means that a ShadowCopy was already taken.  Fail."));
                    throw new Exception("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_001");
                }

                HyperVVssControllerCommon.PeformVss(ProviderFactory, JobGroup, Logger, this);
            }
            catch (Exception ex)
            {
                lock (JobGroup.JobList)
                {
                    // Failures are recorded per job rather than rethrown; if a job's parameters
                    // are not BackupParameters, the cast exception leaves Processing and reaches
                    // EndInvoke.
                    foreach (var job in JobGroup.JobList)
                    {
                        var operationParameters = (BackupParameters)job.OperationParameters;
                        operationParameters.SnapshotResult = SnapshotResult.Failed;
                        operationParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, ex, job.ID, ErrorMessageOperationType.Backup, ErrorMessageSeverity.Error, false);
                    }
                }
            }

            Logger.Trace(type, string.Format("Ending Processing"));
        }

        private void ProcessingReady(IAsyncResult ar)
        {
            try
            {
                var action = (Action)ar.AsyncState;
                // EndInvoke rethrows any exception that escaped Processing, so it is caught here
                // and passed on instead of being lost on the background thread.
                action.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                ProcessingReady(ex);
                return;
            }

            ProcessingReady((Exception) null);
        }

        /// <summary>
        /// Rethrowing a passed-in error lets one catch block trace both processing failures and
        /// subscriber failures; the finally then marks the controller Complete and raises
        /// ReadyEvent either way.
        /// </summary>
        private void ProcessingReady(Exception error = null)
        {
            try
            {
                if (error != null)
                {
                    throw error;
                }

                Logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Starting ProcessingReady"));
                if (MessageEvent != null)
                {
                    MessageEvent(this, new ErrorMessageEventArgs(errorMessages));
                }

            }
            catch (Exception ex)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("ProcessingReady Error"), ex);
            }
            finally
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, string.Format("ProcessingReady Completed"));
                controllerStatus = OperationControllerStatus.Complete;
                if (ReadyEvent != null)
                {
                    ReadyEvent(this, new JobGroupEventArgs(JobGroup, GetJobListWithStatus()));
                }

            }
        }

        public void AbortCurrent()
        {
            aborting = true;
        }

        /// <summary>
        /// Sets the group-wide flag whatever the job id, and always reports success.
        /// </summary>
        public bool AbortJob(string jobId)
        {
            aborting = true;
            return true;
        }

        public void AbortAll()
        {
            aborting = true;
        }

        public bool IsAborting()
        {
            return aborting;
        }

        public void CancelAbort()
        {
        }

        public void ThrottleAll(long bytesPerSecond)
        {
            throw new NotImplementedException();
        }

        public void ThrottleJob(string jobId, long bytesPerSecond)
        {
            throw new NotImplementedException();
        }

        public void Pause()
        {
            throw new NotImplementedException();
        }

        public void Resume()
        {
            throw new NotImplementedException();
        }

        public SortedList<Job, BaseProgressObject> GetProgress()
        {
            throw new NotImplementedException();
        }

        public SortedList<Job, BaseOperationResult> GetResults()
        {
            throw new NotImplementedException();
        }

        public OperationControllerStatus GetOperationStatus()
        {
            return controllerStatus;
        }

        public SortedList<Job, List<ErrorMessage>> GetErrors()
        {
            throw new NotImplementedException();
        }

        public List<ErrorMessage> GetGlobalGroupErrors()
        {
            // Returns a new empty list on every call.
            return new List<ErrorMessage>();
        }

        public SortedList<Job, OperationControllerStatus> GetJobListWithStatus()
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
