/*
 * Runs one offsite-server job as a controller and gives its callers a fixed lifecycle. Start runs
 * the subclass's StartDoWork, ProcessInstruction runs ProcessInstructionDoWork, and End runs
 * EndDoWork, each either inline or on a delegate thread whose callback collects the outcome.
 * EndDoWorkCompleted is the single teardown path: it stores the result, attaches error briefs,
 * disposes the options and cancellation source, trims the transfer temp folder, raises ReadyEvent
 * and closes the per-operation trace log. Abort, Pause, Resume and Throttle only set fields that
 * running work reads. Errors, progress and results are handed out as clones, and the error list is
 * guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.IO;
using System.Diagnostics;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Providers.OptionSupport;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using ErrorMessage = Lannoto.Contracts.Data.Messages.ErrorMessage;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Resources.Strings;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;

namespace Lannoto.Services.OffsiteServer.Library.Controllers
{
    public class BaseOperationController : IOffsiteServerOperationController
    {
        /// <summary>
        /// Each work step has a typed delegate so that BeginInvoke can pass the delegate itself as
        /// AsyncState, and the matching callback can cast it back and call EndInvoke.
        /// </summary>
        private delegate void StartDoWorkDelegate();

        private delegate InstructionResponse ProcessInstructionDoWorkDelegate(string instructionType, string instructionJsonPayload);

        private delegate BaseOperationResult EndDoWorkDelegate();

        /// <summary>
        /// Every error recorded through AddErrorMessage, stored as a clone; reads and writes take a
        /// lock on this list, and GetErrors and the final result briefs are built from it.
        /// </summary>
        private readonly List<ErrorMessage> errorMessages = new List<ErrorMessage>();

        protected readonly IOffsiteServerProviderFactory ProviderFactory;
        protected ILogProvider ExternalLogger;
        protected ILogProvider Logger;

        protected readonly Guid JobId;
        protected readonly OptionsManager optionsManager;
        protected TimeSpan ActiveTime = new TimeSpan(0);
        protected BaseProgressObject PausedProgressObject;
        protected bool WarningIcon;

        protected OperationControllerStatus ControllerStatus;

        protected bool AbortPending;
        protected bool PausePending;
        protected bool ResumePending;
        protected DateTime? ResumeDateTime;

        /// <summary>
        /// Set to null once EndDoWorkCompleted disposes it, so Cancel() turns into a no-op after
        /// the operation ends.
        /// </summary>
        private CancellationTokenSource ctsOperation = new CancellationTokenSource();

        /// <summary>
        /// Snapshot returned by GetProgress; replaced only through SetProgressObject, while the
        /// protected ProgressObject below is the working copy subclasses edit before pushing it.
        /// </summary>
        private BaseProgressObject progressObject = new BaseProgressObject();
        protected BaseProgressObject ProgressObject;
        protected ProgressObjectTraceHelper progressTracer = new ProgressObjectTraceHelper();

        private ITraceSource opTracer;
        /// <summary>
        /// Null whenever active time is not being measured; StartActiveTime and StopActiveTime use
        /// the null check as their state.
        /// </summary>
        private Stopwatch activeWatch;

        protected IKeepAliveOperationController KeepAliveOperationController;

        protected long CurrentThrottle;
        protected long PreviousThrottle;

        public Job Job { get; private set; }
        protected CancellationToken Cancellation
        {
            get { return ctsOperation.Token; }
        }

        public bool SupportsAbort => true;
        public bool SupportsProgress => true;
        public bool SuportsPause => true;
        /// <summary>
        /// ControllerStatus becomes Busy in Start(bool) and Ready near the end of
        /// EndDoWorkCompleted, so these two flags follow the lifecycle.
        /// </summary>
        public bool IsBusy => ControllerStatus == OperationControllerStatus.Busy;
        public bool IsReady => ControllerStatus == OperationControllerStatus.Ready;

        /// <summary>
        /// Stores a clone, so later changes the caller makes to its own object are not seen by
        /// GetProgress until the next call. Unless supportsSteps is true, step counts are zeroed;
        /// for example, CurrentStep 2 of TotalSteps 5 is reported as 0 of 0.
        /// </summary>
        protected void SetProgressObject(BaseProgressObject updatedProgressObject, bool supportsSteps = false)
        {
            progressObject = updatedProgressObject.Clone();
            if (!supportsSteps)
            {
                progressObject.CurrentStep = 0;
                progressObject.TotalSteps = 0;
            }
            progressTracer.TraceProgress(progressObject, this);
        }

        /// <summary>
        /// Fills the message's blank identifying fields from the Job and then lets the job's
        /// retrospective override them. The clone is stored and also sent alone through
        /// MessageEvent.
        /// </summary>
        protected void AddErrorMessage(ErrorMessage errorMessage)
        {
            Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                errorMessage);

            if (string.IsNullOrEmpty(errorMessage.JobId))
            {
                errorMessage.JobId = Job.ID;
            }

            if (string.IsNullOrEmpty(errorMessage.HostGuid))
            {
                errorMessage.HostGuid = Job.HostId;
            }

            if (string.IsNullOrEmpty(errorMessage.HostName))
            {
                errorMessage.HostName = Job.HostLabel;
            }

            // Runs after the HostLabel fallback, so HostName is taken from Job.HostName only when
            // both the message and HostLabel left it empty.
            if (string.IsNullOrEmpty(errorMessage.HostName))
            {
                errorMessage.HostName = Job.HostName;
            }

            if (string.IsNullOrEmpty(errorMessage.VmGuid))
            {
                errorMessage.VmGuid = Job.VirtualMachineSystemId;
            }

            if (string.IsNullOrEmpty(errorMessage.VmName))
            {
                errorMessage.VmName = Job.VmName;
            }

            if (errorMessage.OperationType == ErrorMessageOperationType.Unknown)
            {
                errorMessage.OperationType = Base.Errors.ErrorMessageHandler.ConvertJobTypeToErrorType(Job.JobType);
            }

            // Unlike the checks above, these cases overwrite any value that is non-empty in the
            // retrospective, including one the caller supplied. For example, a message with
            // HostName "A" under a BackupRetrospective whose Host.HostName is "B" ends up with
            // "B". A retrospective of any other type, or null, matches no case and changes
            // nothing.
            switch (Job.OperationRetrospective)
            {
                case Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective.BackupRetrospective backupRetrospective:
                    if (!string.IsNullOrEmpty(backupRetrospective.Host.ID))
                    {
                        errorMessage.HostGuid = backupRetrospective.Host.ID;
                    }

                    if (!string.IsNullOrEmpty(backupRetrospective.Host.HostName))
                    {
                        errorMessage.HostName = backupRetrospective.Host.HostName;
                    }

                    if (!string.IsNullOrEmpty(backupRetrospective.VirtualMachine.VirtualMachineSystemId))
                    {
                        errorMessage.VmGuid = backupRetrospective.VirtualMachine.VirtualMachineSystemId;
                    }

                    if (!string.IsNullOrEmpty(backupRetrospective.VirtualMachine.VirtualMachineName))
                    {
                        errorMessage.VmName = backupRetrospective.VirtualMachine.VirtualMachineName;
                    }

                    break;
                case Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective.RestoreRetrospective restoreRetrospective:
                    if (!string.IsNullOrEmpty(restoreRetrospective.RestoreToHost.ID))
                    {
                        errorMessage.HostGuid = restoreRetrospective.RestoreToHost.ID;
                    }

                    if (!string.IsNullOrEmpty(restoreRetrospective.RestoreToHost.HostName))
                    {
                        errorMessage.HostName = restoreRetrospective.RestoreToHost.HostName;
                    }

                    if (!string.IsNullOrEmpty(restoreRetrospective.RestoredAsVirtualMachine.VirtualMachineSystemId))
                    {
                        errorMessage.VmGuid = restoreRetrospective.RestoredAsVirtualMachine.VirtualMachineSystemId;
                    }

                    if (!string.IsNullOrEmpty(restoreRetrospective.RestoredAsVirtualMachine.VirtualMachineName))
                    {
                        errorMessage.VmName = restoreRetrospective.RestoredAsVirtualMachine.VirtualMachineName;
                    }

                    break;
                case Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective.OffsiteCopyRetrospective offsiteCopyRetrospective:
                    if (!string.IsNullOrEmpty(offsiteCopyRetrospective.Host.ID))
                    {
                        errorMessage.HostGuid = offsiteCopyRetrospective.Host.ID;
                    }

                    if (!string.IsNullOrEmpty(offsiteCopyRetrospective.Host.HostName))
                    {
                        errorMessage.HostName = offsiteCopyRetrospective.Host.HostName;
                    }

                    if (!string.IsNullOrEmpty(offsiteCopyRetrospective.VirtualMachine.VirtualMachineSystemId))
                    {
                        errorMessage.VmGuid = offsiteCopyRetrospective.VirtualMachine.VirtualMachineSystemId;
                    }

                    if (!string.IsNullOrEmpty(offsiteCopyRetrospective.VirtualMachine.VirtualMachineName))
                    {
                        errorMessage.VmName = offsiteCopyRetrospective.VirtualMachine.VirtualMachineName;
                    }
                    break;
                case Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective.OffsiteRestoreRetrospective offsiteRestoreRetrospective:
                    if (!string.IsNullOrEmpty(offsiteRestoreRetrospective.RestoreToHost.ID))
                    {
                        errorMessage.HostGuid = offsiteRestoreRetrospective.RestoreToHost.ID;
                    }

                    if (!string.IsNullOrEmpty(offsiteRestoreRetrospective.RestoreToHost.HostName))
                    {
                        errorMessage.HostName = offsiteRestoreRetrospective.RestoreToHost.HostName;
                    }

                    if (!string.IsNullOrEmpty(offsiteRestoreRetrospective.RestoredAsVirtualMachine.VirtualMachineSystemId))
                    {
                        errorMessage.VmGuid = offsiteRestoreRetrospective.RestoredAsVirtualMachine.VirtualMachineSystemId;
                    }

                    if (!string.IsNullOrEmpty(offsiteRestoreRetrospective.RestoredAsVirtualMachine.VirtualMachineName))
                    {
                        errorMessage.VmName = offsiteRestoreRetrospective.RestoredAsVirtualMachine.VirtualMachineName;
                    }
                    break;
                // Verification only carries a virtual machine, so host fields keep whatever the
                // steps above set.
                case Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective.VerificationRetrospective verificationRetrospective:
                    if (!string.IsNullOrEmpty(verificationRetrospective.VirtualMachine.VirtualMachineSystemId))
                    {
                         errorMessage.VmGuid = verificationRetrospective.VirtualMachine.VirtualMachineSystemId;
                    }

                    if (!string.IsNullOrEmpty(verificationRetrospective.VirtualMachine.VirtualMachineName))
                    {
                        errorMessage.VmName = verificationRetrospective.VirtualMachine.VirtualMachineName;
                    }
                    break;
            }

            // The stored copy and the event copy are the same clone, so later edits by the caller
            // to errorMessage do not reach either.
            var clonedErrorMessage = errorMessage.Clone();

            lock (errorMessages)
            {
                errorMessages.Add(clonedErrorMessage);
            }

            if (MessageEvent != null)
            {
                MessageEvent.ErrorMessages = new List<ErrorMessage> { clonedErrorMessage };
                MessageEvent.Trigger();
            }
        }

        /// <summary>
        /// Chooses the Trace overload by whether an exception was given, labelled with the runtime
        /// type and the given method name.
        /// </summary>
        protected void Log(string methodName, string message, Exception ex = null)
        {
            if (ex == null)
                Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), message);
            else
                Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), message, ex);
        }

        /// <summary>
        /// Walks the list in order. Info messages are recorded and turn on WarningIcon. The first
        /// Error becomes mainErrorMessage and stops the walk with false, so later messages are not
        /// recorded. Other severities are skipped. For example, [Info, Error, Info] records only
        /// the first Info and returns false. A null or empty list returns true with
        /// mainErrorMessage null.
        /// </summary>
        protected bool HandleAllowedOperationMessages(out ErrorMessage mainErrorMessage, List<ErrorMessage> errorMessageList)
        {
            mainErrorMessage = null;

            if (errorMessageList != null && errorMessageList.Count > 0)
            {
                foreach (var message in errorMessageList)
                {
                    switch(message.Severity)
                    {
                        case ErrorMessageSeverity.Info:
                            AddErrorMessage(message);
                            WarningIcon = true;
                            break;
                        case ErrorMessageSeverity.Error:
                            mainErrorMessage = message;
                            return false;
                    }
                }
            }

            return true;
        }

        public BaseOperationController(Job job, IOffsiteServerProviderFactory providerFactory, ILogProvider logger)
        {
            Job = job;
            // Guid.Parse throws FormatException when Job.ID is not a GUID, so construction fails
            // for such a job.
            JobId = Guid.Parse(Job.ID);

            StartedEvent = new JobEventTrigger();
            ReadyEvent = new JobEventTrigger();
            MessageEvent = new MessageEventTrigger();

            // Kept non-null so that the catch below and the end of EndDoWorkCompleted can always
            // fall back to it.
            ExternalLogger = logger ?? new BlankLogProvider();

            try
            {
                opTracer = ControllerTraceManager.CreateOperationControllerTraceSource(
                    this, Job, ControllerTraceManager.TracerTypes.BackupAndOperation);

                opTracer.AlsoDispose(new ScopedTraceSource(opTracer));
                // Provide the trace source to the external controller, so it will add its messages to the same source.
                Logger = new TraceLogProvider(opTracer, true);
            }
            catch (Exception ex)
            {
                // Once this catch has run, opTracer stays null, so the operation info trace below
                // and the log disposal at the end of EndDoWorkCompleted are both skipped.
                Logger = ExternalLogger;
                Log(MethodBase.GetCurrentMethod().Name, "Could not open Controller Logger!", ex);
            }

            ProviderFactory = providerFactory;

            // Disposed in EndDoWorkCompleted, so it lives exactly as long as the operation.
            optionsManager = new OptionsManager(SblStoreHelper.GetInception());

            // This is skipped when the try block above failed and left opTracer null.
            if (opTracer != null)
            {
                ControllerTraceManager.TraceOperationInfo(opTracer, Job, this);
                opTracer.Info(
                    $"Installation ID: {providerFactory.StoreServiceProvider.GetStoreServiceDetails().InstallationId}");
            }
        }

        public bool CanStartNow()
        {
            return true;
        }

        public void Start()
        {
            Start(true);
        }

        /// <summary>
        /// The Action is wrapped as a StartDoWorkDelegate and passed as its own state, because
        /// StartDoWorkCompletedCallback casts AsyncState to that type to call EndInvoke.
        /// </summary>
        private static void InvokeAsync(Action call, AsyncCallback callComplete)
        {
            StartDoWorkDelegate dw = call.Invoke;

            dw.BeginInvoke(callComplete, dw);
        }

        /// <summary>
        /// Stamps the operation time and presets JobResult to Abort, so a run whose End never
        /// replaces the result reads as aborted. Exceptions from StartDoWork are caught in both
        /// modes and passed to StartDoWorkCompleted. In async mode StartedEvent fires right after
        /// the work is queued, possibly before it runs. In sync mode it fires only after
        /// StartDoWork returns.
        /// </summary>
        public void Start(bool async)
        {
            Job.OperationTime = DateTime.Now;
            Job.OperationResult.JobResult = BaseResult.Abort;
            ControllerStatus = OperationControllerStatus.Busy;

            if (async)
            {
                InvokeAsync(StartDoWork, StartDoWorkCompletedCallback);
            }
            else
            {
                try
                {
                    StartDoWork();
                    StartDoWorkCompleted(null);
                }
                catch (Exception ex)
                {
                    StartDoWorkCompleted(ex);
                }
            }

            StartedEvent.Job = Job;
            StartedEvent.Trigger();
        }

        /// <summary>
        /// In async mode the caller gets only a placeholder response of type Async, and the real
        /// response goes to ProcessInstructionDoWorkCompleted. In sync mode nothing is caught, so
        /// an exception from ProcessInstructionDoWork reaches the caller and
        /// ProcessInstructionDoWorkCompleted is not called.
        /// </summary>
        public InstructionResponse ProcessInstruction(string instructionType, string instructionJsonPayload, bool async)
        {
            if (async)
            {
                var result = new InstructionResponse()
                {
                    InstructionResponseType = InstructionType.Async
                };

                ProcessInstructionDoWorkDelegate dw = ProcessInstructionDoWork;
                dw.BeginInvoke(instructionType, instructionJsonPayload, ProcessInstructionDoWorkCompletedCallback, dw);
                return result;
            }
            else
            {
                var result = ProcessInstructionDoWork(instructionType, instructionJsonPayload);
                ProcessInstructionDoWorkCompleted(result, null);
                return result;
            }
        }

        /// <summary>
        /// Async mode returns null at once; the result is then read through GetResults after
        /// ReadyEvent fires. Sync mode returns EndDoWork's result, or an Error result if it threw.
        /// </summary>
        public BaseOperationResult End(bool async = false)
        {
            if (async)
            {
                EndDoWorkDelegate dw = EndDoWork;
                dw.BeginInvoke(EndDoWorkCompletedCallback, dw);

                return null;
            }
            else
            {
                try
                {
                    var result = EndDoWork();
                    EndDoWorkCompleted(result, null);

                    return result;
                }
                catch (Exception ex)
                {
                    // In sync mode an exception is logged and turned into an Error result, which is
                    // still completed, so cleanup and ReadyEvent happen.
                    Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "EndDoWorkCompleted Failed", ex);
                    var result = new BaseOperationResult()
                    {
                        JobResult = BaseResult.Error,
                        TimeStarted = DateTime.Now,
                        TimeEnded = DateTime.Now
                    };
                    EndDoWorkCompleted(result, ex);
                    return result;
                }
            }
        }

        /// <summary>
        /// Subclasses override this to do the operation's work; the base version throws, and that
        /// exception reaches StartDoWorkCompleted like any other.
        /// </summary>
        protected virtual void StartDoWork()
        {
            throw new NotSupportedException();
        }

        #region End Callbacks

        private void StartDoWorkCompletedCallback(IAsyncResult ar)
        {
            try
            {
                var dw = (StartDoWorkDelegate)ar.AsyncState;

                dw.EndInvoke(ar);

                StartDoWorkCompleted(null);
            }
            catch (Exception ex)
            {
                StartDoWorkCompleted(ex);
            }
        }

        /// <summary>
        /// Receives the outcome of StartDoWork from both the sync path and the async callback, and
        /// takes no action on it.
        /// </summary>
        private void StartDoWorkCompleted(Exception error)
        {
        }

        #endregion

        protected virtual InstructionResponse ProcessInstructionDoWork(string instructionType, string instructionJsonPayload)
        {
            throw new NotSupportedException();
        }

        private void ProcessInstructionDoWorkCompletedCallback(IAsyncResult ar)
        {
            try
            {
                var dw = (ProcessInstructionDoWorkDelegate)ar.AsyncState;
                // evaluate the delegate
                var result = dw.EndInvoke(ar);

                ProcessInstructionDoWorkCompleted(result, null);
            }
            catch (Exception ex)
            {
                ProcessInstructionDoWorkCompleted(null, ex);
            }
        }

        private void ProcessInstructionDoWorkCompleted(InstructionResponse result, Exception error)
        {
            // This method currently does nothing.
        }

        /// <summary>
        /// Subclasses override this to finish the operation and build its result; its return value
        /// replaces Job.OperationResult in EndDoWorkCompleted.
        /// </summary>
        protected virtual BaseOperationResult EndDoWork()
        {
            throw new NotSupportedException();
        }

        private void EndDoWorkCompletedCallback(IAsyncResult ar)
        {
            try
            {
                var dw = (EndDoWorkDelegate)ar.AsyncState;

                var result = dw.EndInvoke(ar);

                EndDoWorkCompleted(result, null);
            }
            catch (Exception ex)
            {
                // A failed EndDoWork is turned into an Error result stamped with the current time,
                // so teardown and ReadyEvent still happen in async mode too.
                var result = new BaseOperationResult() { JobResult = BaseResult.Error, TimeStarted = DateTime.Now, TimeEnded = DateTime.Now };
                EndDoWorkCompleted(result, ex);
            }
        }

        private void SafeDisposeCancellationTokenSource()
        {
            try
            {
                ctsOperation.Dispose();
                ctsOperation = null;
            }
            catch (Exception ex)
            {
                opTracer.Warn("Error while disposing cancellation token source", ex);
            }
        }

        /// <summary>
        /// Teardown runs in a fixed order. The result and error briefs are stored first, so a
        /// ReadyEvent listener sees them, and resources are released before the status turns Ready.
        /// The log is closed only after ReadyEvent, and it receives GetErrors so the final error
        /// list goes with it.
        /// </summary>
        private void EndDoWorkCompleted(BaseOperationResult result, Exception error)
        {
            Job.OperationResult.TimeEnded = DateTime.Now;
            // Replaces the object stamped on the line above; if result is null,
            // Job.OperationResult becomes null and the briefs step is skipped.
            Job.OperationResult = result;

            if (Job.OperationResult != null)
            {
                Job.OperationResult.TopLevelErrorMessageBriefs = ErrorMessageBriefs.Map(errorMessages);
            }

            optionsManager.Dispose();

            SafeDisposeCancellationTokenSource();

            try
            {
                // Defaults to DataTransferTemp under the profile folder parent; a non-empty
                // TempFolderOverride moves it under the override instead.
                string dataTransferTemp = Paths.Combine(
                    ProviderFactory.ProfileFolderProvider.ProfileFolderParent, FileAndFolderNames.DataTransferTemp);
                string tempFolderOverride = ProviderFactory.ProfileFolderProvider.TempFolderOverride;
                if (!string.IsNullOrEmpty(tempFolderOverride))
                {
                    dataTransferTemp = Paths.Combine(tempFolderOverride, FileAndFolderNames.DataTransferTemp);
                }

                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Clearing DataTransferTemp folder.  Path: " + dataTransferTemp);
                if (FolderOp.Exists(dataTransferTemp))
                {
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "DataTransferTemp folder Exists.  Path: " + dataTransferTemp);
                    long totalNumBytes;
                    // Free space is measured on the drive of the profile folder parent, even when
                    // the temp folder was moved by an override.
                    long systemDriveFreeSpace = ProviderFactory.DriveProvider.GetFreeSpace(ProviderFactory.ProfileFolderProvider.ProfileFolderParent, out totalNumBytes);
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "Calculated free space on system drive as: " + systemDriveFreeSpace);
                    ProviderFactory.DtTempRotationProvider.TrimTempDataBySize(
                        dataTransferTemp, 5120,
                        Logger, systemDriveFreeSpace, 3, null, 3);
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "DataTransferTemp folder trim check completed.  Path: " + dataTransferTemp);
                }
            }
            catch (Exception ex)
            {
                // Swallow the exception as this TRIM operation should not break normal process execution.
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Clearing DataTransferTemp folder.  ERROR: ", ex);
            }

            // Set only after cleanup, so a caller that sees IsReady or handles ReadyEvent finds
            // the cancellation source and options already disposed.
            ControllerStatus = OperationControllerStatus.Ready;
            ReadyEvent.Job = Job;
            ReadyEvent.Trigger();

            if (opTracer != null)
            {
                try
                {
                    ((IDisposable)Logger).Dispose();
                    ControllerTraceManager.DisposeOperationControllerTraceSource(
                        opTracer, GetErrors());
                }
                catch (Exception ex)
                {
                    ExternalLogger?.Trace(this,
                        MethodBase.GetCurrentMethod(),
                        "FAILED\u00A0TO\u00A0CLOSE\u00A0OR\u00A0RENAME\u00A0CONTROLLER\u00A0LOG\u00A0FILE", ex);
                }
                finally
                {
                    // Runs whether or not closing succeeded, so later logging goes to the external
                    // logger and OperationTracer falls back to the current trace context.
                    Logger = ExternalLogger;
                    opTracer = null;
                }
            }
        }

        /// <summary>
        /// Signals the Cancellation token that running work can observe; it has no effect once the
        /// source has been disposed and nulled.
        /// </summary>
        protected void Cancel()
        {
            ctsOperation?.Cancel();
        }

        #region Controller Interface

        /// <summary>
        /// Stopping is cooperative: work ends only where it checks the Cancellation token or calls
        /// CheckControllerAbort.
        /// </summary>
        public virtual void Abort()
        {
            Tracer.Warn("Abort Called");
            AbortPending = true;
            Cancel();
        }

        public void Throttle(long bytesPerSecond)
        {
            CurrentThrottle = bytesPerSecond;
        }

        /// <summary>
        /// Zero means pause with no automatic resume time; otherwise the resume time is now plus
        /// seconds, for example Pause(30) at 10:00:00 gives 10:00:30. Clearing ResumePending keeps
        /// the two flags from being set together.
        /// </summary>
        public void Pause(int seconds = 0)
        {
            if (seconds == 0)
            {
                ResumeDateTime = null;
            }
            else
            {
                ResumeDateTime = DateTime.Now.AddSeconds(seconds);
            }
            ResumePending = false;
            PausePending = true;
        }

        /// <summary>
        /// Clears any scheduled resume time and swaps the pending flags; nothing is resumed here
        /// directly.
        /// </summary>
        public void Resume()
        {
            ResumeDateTime = null;
            PausePending = false;
            ResumePending = true;
        }

        public bool IsAbortPending()
        {
            return AbortPending;
        }

        public bool IsPausePending()
        {
            return PausePending;
        }

        public bool IsResumePending()
        {
            return ResumePending;
        }

        public int GetThrottle()
        {
            // The checked cast throws OverflowException when the stored throttle is above
            // int.MaxValue, for example 3,000,000,000 bytes per second.
            return checked((int)CurrentThrottle);
        }

        /// <summary>
        /// Throws if a measurement is already running, so each start must be paired with
        /// StopActiveTime before the next.
        /// </summary>
        protected void StartActiveTime()
        {
            if (activeWatch != null)
                throw new InvalidOperationException("StartActiveTime called multiple times");

            activeWatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Adds the elapsed span to ActiveTime, so several start and stop pairs accumulate; 5 s and
        /// then 3 s give 8 s. A stop without a start does nothing.
        /// </summary>
        protected void StopActiveTime()
        {
            if (activeWatch != null)
            {
                activeWatch.Stop();
                ActiveTime += activeWatch.Elapsed;
                activeWatch = null;
            }
        }

        public OperationControllerStatus GetOperationStatus()
        {
            return ControllerStatus;
        }

        /// <summary>
        /// Returns a clone so callers cannot change the controller's snapshot.
        /// </summary>
        public BaseProgressObject GetProgress()
        {
            lock (progressObject)
            {
                return progressObject.Clone();
            }
        }

        /// <summary>
        /// Reads the field once so the null check and the lock use the same object, even if
        /// EndDoWorkCompleted replaces the result in between.
        /// </summary>
        public BaseOperationResult GetResults()
        {
            // OperationResult is null, for example, after End when EndDoWork returned null.
            BaseOperationResult operationResult = Job.OperationResult;
            if (operationResult == null)
            {
                return null;
            }
            lock (operationResult)
            {
                return operationResult.Clone();
            }
        }

        /// <summary>
        /// Each message is cloned under the lock, so the returned list is independent of later
        /// additions and edits.
        /// </summary>
        public List<ErrorMessage> GetErrors()
        {
            lock (errorMessages)
            {
                return errorMessages.Select(errorMessage => errorMessage.Clone()).ToList();
            }
        }

        #endregion Controller Interface

        #region Async Support

        public JobEventTrigger StartedEvent { get; set; }
        public JobEventTrigger ReadyEvent { get; set; }
        public MessageEventTrigger MessageEvent { get; set; }

        /// <summary>
        /// Falls back to the ambient trace source when the per-operation tracer was never opened or
        /// has already been closed by EndDoWorkCompleted.
        /// </summary>
        public ITraceSource OperationTracer => opTracer ?? TraceContext.Current.Source;

        #endregion Async Support

        /// <summary>
        /// Marks the progress as aborting, with a marquee and abort disabled, and pushes it through
        /// SetProgressObject, which also zeroes the step counts. It then throws
        /// OperationCanceledException so that the caller's work unwinds.
        /// </summary>
        protected virtual void CheckControllerAbort()
        {
            if (AbortPending)
            {
                opTracer.Info("Operation has been aborted");
                ProgressObject.CurrentSubOperationCode = "ABORTING";
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                SetProgressObject(ProgressObject);

                throw new OperationCanceledException("ABORTED");
            }
        }

        public virtual IBusTransferOperationController GetBusTransferOperation()
        {
            throw new NotSupportedException();
        }

        public virtual IInstructionOperationController GetInstructionOperationController()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creates one default keep-alive controller on first use with double-checked locking on
        /// this instance; a subclass that assigns the field first gets its own instance back
        /// instead.
        /// </summary>
        public virtual IKeepAliveOperationController GetKeepAliveOperationController()
        {
            if (KeepAliveOperationController == null)
            {
                lock (this)
                {
                    if (KeepAliveOperationController == null)
                    {
                        KeepAliveOperationController = new DefaultKeepAliveOperationController(Logger);
                    }
                }
            }

            return KeepAliveOperationController;
        }
    }

}
