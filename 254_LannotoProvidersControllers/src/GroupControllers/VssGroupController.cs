/*
 * Implements IGroupOperationController as a standalone controller that takes a group's shadow copy
 * on a background thread. Start sets the status to Running and runs Processing through delegate
 * BeginInvoke. The callback ProcessingReady(IAsyncResult) ends that call and passes on to
 * ProcessingReady(Exception), which raises MessageEvent and then, in finally, sets the status to
 * Completed and raises ReadyEvent. Processing repeats the cancelled-group and double-start checks
 * used by the Hyper-V group controller and records snapshot failures on each job's
 * BackupParameters. The abort methods only set a flag, and several interface members throw
 * NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Base.Errors;
using Lannoto.Base.Extensions;
using Lannoto.Providers.Controllers.Helpers;

namespace Lannoto.Providers.Controllers.GroupControllers
{
    public class VssGroupController : IGroupOperationController
    {
        public JobGroup JobGroup { get; private set; }
        /// <summary>
        /// These capability and state properties have private setters that nothing here assigns, so
        /// they keep their default false.
        /// </summary>
        public bool SupportsAbort { get; private set; }
        public bool SupportsProgress { get; private set; }
        public bool SuportsPause { get; private set; }
        public bool IsBusy { get; private set; }
        public bool IsReady { get; private set; }

        /// <summary>
        /// Written by the abort methods and read only by IsAborting; Processing does not consult
        /// it.
        /// </summary>
        private bool aborting;

        /// <summary>
        /// The method part is evaluated in the field initializer, so it holds the constructor's
        /// name, not the name of the method that logs.
        /// </summary>
        private string type = typeof(VssGroupController) + ": " + System.Reflection.MethodBase.GetCurrentMethod().Name;

        /// <summary>
        /// Handed unchanged to MessageEvent subscribers; this class itself adds no entries.
        /// </summary>
        readonly List<ErrorMessage> errorMessages = new List<ErrorMessage>();

        protected readonly ILogProvider Logger;
        protected readonly IProviderFactory ProviderFactory;

        /// <summary>
        /// Set to Running by Start and to Completed in ProcessingReady's finally, and returned by
        /// GetOperationStatus.
        /// </summary>
        private OperationControllerStatus controllerStatus;

        public event EventHandler<JobEventArgs> JobStartedEvent;
        public event EventHandler<JobEventArgs> JobReadyEvent;
        public event EventHandler<JobGroupEventArgs> ReadyEvent;
        public event EventHandler<ErrorMessageEventArgs> MessageEvent;

        #region Constructors

        /// <summary>
        /// Only stores the dependencies; no work begins until Start.
        /// </summary>
        public VssGroupController(JobGroup jobGroup, IProviderFactory providerFactory,
            ILogProvider logger)
        {
            JobGroup = jobGroup;
            Logger = logger;
            ProviderFactory = providerFactory;
        }

        #endregion
        public bool CanStartNow()
        {
            throw new NotImplementedException();
        }

        public void Start()
        {
            // Set before the worker is queued so that GetOperationStatus reports Running as soon
            // as Start returns.
            controllerStatus = OperationControllerStatus.Running;

            var worker = new Action(Processing);
            // The delegate itself is the async state, so the callback can call EndInvoke on the
            // same instance that BeginInvoke was called on.
            worker.BeginInvoke(ProcessingReady, worker);
        }

        protected virtual void Processing()
        {
            Logger.Trace(type, string.Format("Starting Processing"));

            // Check that the group is still valid for backups
            var jobGroupIsValid = false;
            // This check sits outside the try: when every job is cancelled the method returns
            // without marking any job Fail and without logging its end.
            lock (JobGroup.JobList)
            {
                if (JobGroup.JobList.Any(job => !job.Cancelled))
                {
                    jobGroupIsValid = true;
                }
            }
            if (!jobGroupIsValid)
            {
                Logger.Trace(type,
                    string.Format(
                        "No need to run shadow copy for this group as it no longer valid (all its jobs have been cancelled)"));
                return;
            }

            try
            {
                // Before taking the shadowcopy, we need to make sure that it hasn't been taken already.
                // Don't allow double-starts on group controllers
                if (!string.IsNullOrEmpty(JobGroup.SnapshotIdentifier))
                {
                    Logger.Trace(type,
                        string.Format(
                            "The VssBackupProvider has already been instantiated.  This means that a ShadowCopy was already taken.  Fail."));
                    // Caught just below, turning a repeated start into a Fail result with this
                    // code on each job.
                    throw new Exception("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_001");
                }
                
                // Create the Shadowset
                HyperVVssControllerCommon.PeformVss(ProviderFactory, JobGroup, Logger, this);
            }
            catch(Exception ex)
            {
                // Locks the same JobGroup.JobList object as the validity check above; each job's
                // BackupParameters gets SnapshotResult.Fail and an error message built from the
                // exception with the current local time and the job ID.
                lock (JobGroup.JobList)
                {
                    foreach (var job in JobGroup.JobList)
                    {
                        var backupParameters = (BackupParameters) job.OperationParameters;
                        backupParameters.SnapshotResult = SnapshotResult.Fail;

                        backupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(
                            DateTime.Now, ex, job.ID, ErrorMessageOperationType.Unknown,
                            ErrorMessageSeverity.Error, false);
                    }
                }
            }

            Logger.Trace(type, string.Format("Ending Processing"));
        }

        /// <summary>
        /// Runs as the BeginInvoke completion callback; EndInvoke rethrows any exception that
        /// escaped Processing, and that exception is passed on as the error.
        /// </summary>
        private void ProcessingReady(IAsyncResult ar)
        {
            try
            {
                var worker = (Action)ar.AsyncState;
                worker.EndInvoke(ar);
            }
            catch (Exception e)
            {
                ProcessingReady(e);
            }
            ProcessingReady((Exception)null);
        }

        /// <summary>
        /// A non-null error is rethrown so that it goes through the same catch-and-log path as
        /// failures of MessageEvent handlers.
        /// </summary>
        private void ProcessingReady(Exception error = null)
        {
            try
            {
                if (error != null)
                    throw error;


                Logger.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    string.Format("Starting ProcessingReady"));
                if (MessageEvent != null)
                    MessageEvent.Invoke(this, new ErrorMessageEventArgs(errorMessages));
                
            }
            catch (Exception e)
            {
                Logger.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    string.Format("ProcessingReady Error"), e);
            }
            finally
            {
                Logger.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    string.Format("ProcessingReady Completed"));
                // Completed is set whether or not an error occurred; per-job snapshot failures are
                // reported only through BackupParameters.
                controllerStatus = OperationControllerStatus.Completed;
                if (ReadyEvent != null)
                    ReadyEvent.Invoke(this, new JobGroupEventArgs(JobGroup, GetJobListWithStatus()));
            }
        }

        /// <summary>
        /// Every abort entry point just raises the flag: AbortJob ignores jobId and always returns
        /// true, and CancelAbort leaves the flag set.
        /// </summary>
        public void AbortCurrent()
        {
            aborting = true;
        }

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

        /// <summary>
        /// What is the end result of the operation?
        /// </summary>
        public SortedList<Job, BaseOperationResult> GetResults()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Tells us the overall operation status
        /// </summary>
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
            // Returns a new empty list on every call, not the errorMessages field.
            return new List<ErrorMessage>();
        }

        /// <summary>
        /// A list of Jobs /w skip status for a Job
        /// </summary>
        public SortedList<Job, OperationControllerStatus> GetJobListWithStatus()
        {
            throw new NotImplementedException();
        }
    }
}
