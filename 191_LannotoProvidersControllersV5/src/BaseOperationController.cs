/*
 * Runs one job on a background call and tracks its state for callers on other threads. Start marks
 * the job pending and the controller busy, then invokes the overridable DoWork asynchronously. The
 * completion callback stores the result, attaches summaries of the collected error messages, trims
 * a temporary transfer folder, sets the controller ready, raises ReadyEvent and renames the
 * per-job log file after the outcome. Meanwhile Abort, Pause, Resume and Throttle only set fields,
 * which the work code picks up by calling CheckControllerAbort or CheckAbortPauseThrottle.
 * Progress, results and errors are handed out as clones, so readers get copies rather than the
 * objects the worker keeps changing.
 */
using Lannoto.Base;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Providers.ControllersV5.Helpers;
using Lannoto.Contracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV5
{
    /// <summary>
    /// Subclasses supply the real job by overriding DoWork. While it runs, they update
    /// ProgressObject and publish it through SetProgressObject or the helper methods, and record
    /// problems through AddErrorMessage.
    /// </summary>
    public class BaseOperationController : IOperationController
    {
        /// <summary>
        /// Per-job controller log when the factory could create one, otherwise the same object as
        /// ExternalLogger. After completion it is switched back to ExternalLogger.
        /// </summary>
        protected ILogProvider Logger;
        /// <summary>
        /// Logger passed in by the caller, or a BlankLogProvider when none was given. It stays open
        /// after the controller log is disposed and takes over as Logger.
        /// </summary>
        protected ILogProvider ExternalLogger;

        protected readonly IProviderFactory ProviderFactory;

        /// <summary>
        /// Working progress state that the worker mutates. Readers never see it directly; it only
        /// becomes visible through the clone made by SetProgressObject.
        /// </summary>
        protected BaseProgressObject ProgressObject;
        /// <summary>
        /// Snapshot of ProgressObject taken when a pause is applied, so the display can return to
        /// it on resume. It is null when no pause is outstanding.
        /// </summary>
        protected BaseProgressObject PausedProgressObject;

        /// <summary>
        /// Published progress snapshot returned to readers by GetProgress. It is replaced, not
        /// edited, each time SetProgressObject runs.
        /// </summary>
        private BaseProgressObject progressObject = new BaseProgressObject();

        public Job Job { get; private set; }

        protected readonly bool Remote;

        protected readonly string RemoteInvokerAddress = "";

        /// <summary>
        /// Start of the current active-time interval, set by StartActiveTime. It is separate from
        /// ResumeDateTime, which schedules an automatic resume.
        /// </summary>
        protected DateTime? ResumeTime = null;
        /// <summary>
        /// Running total of the intervals measured between StartActiveTime and StopActiveTime.
        /// </summary>
        protected TimeSpan ActiveTime = new TimeSpan(0);

        /// <summary>
        /// True only while Logger is the controller's own log. DoWorkCompleted uses it to decide
        /// whether to dispose and rename that log.
        /// </summary>
        bool usingInternalLogger = false;

        /// <summary>
        /// Set when AllowOperation passes on a warning.
        /// </summary>
        protected bool WarningIcon = false;

        /// <summary>
        /// Starts as NotReady, so before Start both IsBusy and IsReady report false.
        /// </summary>
        protected OperationControllerStatus ControllerStatus = OperationControllerStatus.NotReady;

        /// <summary>
        /// Messages recorded by AddErrorMessage, each a clone. Every access locks the list, because
        /// the worker adds to it while other threads read it through GetErrors.
        /// </summary>
        private readonly List<ErrorMessage> errorMessages = new List<ErrorMessage>();

        /// <summary>
        /// These flags are set by Abort, Pause and Resume on the caller's thread and read by the
        /// worker, so they are volatile and each read sees the latest write.
        /// </summary>
        protected volatile bool AbortPending = false;
        protected volatile bool PausePending = false;
        protected volatile bool ResumePending = false;
        /// <summary>
        /// Time after which CheckAbortPauseThrottle resumes a timed pause by itself. Null means the
        /// pause is indefinite or there is no pause.
        /// </summary>
        protected DateTime? ResumeDateTime = null;

        /// <summary>
        /// CurrentThrottle is the value last requested through Throttle, and PreviousThrottle is
        /// the value last passed on to a transfer provider. A difference between the two is what
        /// triggers a new ControlThrottle call.
        /// </summary>
        protected long CurrentThrottle = 0;
        protected long PreviousThrottle = 0;

        /// <summary>
        /// True if abort has been called
        /// </summary>
        public bool IsAbortPending()
        {
            return AbortPending;
        }

        /// <summary>
        /// True if pause has been called
        /// </summary>
        public bool IsPausePending()
        {
            return PausePending;
        }

        /// <summary>
        /// True if resume has been called
        /// </summary>
        public bool IsResumePending()
        {
            return ResumePending;
        }

        public bool SupportsAbort
        {
            get { return true; }
        }

        public bool SupportsProgress
        {
            get { return true; }
        }

        public bool SuportsPause
        {
            get { return true; }
        }

        public bool IsBusy
        {
            get { return ControllerStatus == OperationControllerStatus.Busy; }
        }

        public bool IsReady
        {
            get { return ControllerStatus == OperationControllerStatus.Ready; }
        }

        /// <summary>
        /// Get the throttle.
        /// </summary>
        public int GetThrottle()
        {
            // The checked cast throws OverflowException when a requested throttle exceeds
            // int.MaxValue, instead of wrapping to a negative number.
            return checked((int)CurrentThrottle);
        }

        /// <summary>
        /// This makes a thread safe copy of the passed in control and sets the provided progress object to the internal progress object
        /// Used in order to provide progress information to the UI safely.
        /// </summary>
        protected void SetProgressObject(BaseProgressObject updatedProgressObject, bool supportsSteps = false)
        {
            // Cloning means later changes the worker makes to its own ProgressObject do not show
            // up to readers until the next call here.
            progressObject = updatedProgressObject.Clone();
            if (!supportsSteps)
            {
                // Step counts are zeroed only in the published copy, so the caller's object keeps
                // its steps.
                progressObject.CurrentStep = 0;
                progressObject.TotalSteps = 0;
            }
        }

        protected void AddErrorMessage(ErrorMessage errorMessage)
        {
            // The message is mutated in place below, so the caller's object also receives the
            // filled-in job, host and VM fields.
            Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), errorMessage);

            // Each identity field is filled from the job only when the message left it empty.
            if (String.IsNullOrEmpty(errorMessage.JobId))
            {
                errorMessage.JobId = Job.ID;
            }

            if (String.IsNullOrEmpty(errorMessage.HostGuid))
            {
                errorMessage.HostGuid = Job.HostId;
            }

            if (String.IsNullOrEmpty(errorMessage.HostName))
            {
                errorMessage.HostName = Job.HostLabel;
            }

            // HostLabel is preferred. When it is also empty, the host name is tried next.
            if (String.IsNullOrEmpty(errorMessage.HostName))
            {
                errorMessage.HostName = Job.HostName; // last-ditch attempt
            }

            if (String.IsNullOrEmpty(errorMessage.VmGuid))
            {
                errorMessage.VmGuid = Job.VirtualMachineSystemId;
            }

            if (String.IsNullOrEmpty(errorMessage.VmName))
            {
                errorMessage.VmName = Job.VmName;
            }

            // Only the General operation type is replaced, with a type derived from the job type.
            // Any more specific type set by the caller is kept.
            if (errorMessage.OperationType == ErrorMessageOperationType.General)
            {
                errorMessage.OperationType = ErrorMessageHandler.ConvertJobTypeToErrorType(Job.JobType);
            }

            // Otherwise see if the operation retrospective specifies where the operation took place, and default to that if it does
            if (Job.OperationRetrospective is OperationRetrospective.BackupRetrospective)
            {
                OperationRetrospective.BackupRetrospective or = (OperationRetrospective.BackupRetrospective)Job.OperationRetrospective;

                if (!String.IsNullOrEmpty(or.Host.ID))
                {
                    errorMessage.HostGuid = or.Host.ID;
                }

                if (!String.IsNullOrEmpty(or.Host.HostName))
                {
                    errorMessage.HostName = or.Host.HostName;
                }

                if (!String.IsNullOrEmpty(or.VirtualMachine.VirtualMachineSystemId))
                {
                    errorMessage.VmGuid = or.VirtualMachine.VirtualMachineSystemId;
                }

                if (!String.IsNullOrEmpty(or.VirtualMachine.VirtualMachineName))
                {
                    errorMessage.VmName = or.VirtualMachine.VirtualMachineName;
                }
            }
            else if (Job.OperationRetrospective is OperationRetrospective.RestoreRetrospective)
            {
                // For restores, the target host and the restored VM describe where the error
                // happened, rather than the source.
                OperationRetrospective.RestoreRetrospective or = (OperationRetrospective.RestoreRetrospective)Job.OperationRetrospective;

                if (!String.IsNullOrEmpty(or.RestoreToHost.ID))
                {
                    errorMessage.HostGuid = or.RestoreToHost.ID;
                }

                if (!String.IsNullOrEmpty(or.RestoreToHost.HostName))
                {
                    errorMessage.HostName = or.RestoreToHost.HostName;
                }

                if (!String.IsNullOrEmpty(or.RestoredAsVirtualMachine.VirtualMachineSystemId))
                {
                    errorMessage.VmGuid = or.RestoredAsVirtualMachine.VirtualMachineSystemId;
                }

                if (!String.IsNullOrEmpty(or.RestoredAsVirtualMachine.VirtualMachineName))
                {
                    errorMessage.VmName = or.RestoredAsVirtualMachine.VirtualMachineName;
                }
            }
            else if (Job.OperationRetrospective is OperationRetrospective.OffsiteCopyRetrospective)
            {
                OperationRetrospective.OffsiteCopyRetrospective or = (OperationRetrospective.OffsiteCopyRetrospective)Job.OperationRetrospective;

                if (!String.IsNullOrEmpty(or.Host.ID))
                {
                    errorMessage.HostGuid = or.Host.ID;
                }

                if (!String.IsNullOrEmpty(or.Host.HostName))
                {
                    errorMessage.HostName = or.Host.HostName;
                }

                if (!String.IsNullOrEmpty(or.VirtualMachine.VirtualMachineSystemId))
                {
                    errorMessage.VmGuid = or.VirtualMachine.VirtualMachineSystemId;
                }

                if (!String.IsNullOrEmpty(or.VirtualMachine.VirtualMachineName))
                {
                    errorMessage.VmName = or.VirtualMachine.VirtualMachineName;
                }
            }
            else if (Job.OperationRetrospective is OperationRetrospective.OffsiteRestoreRetrospective)
            {
                OperationRetrospective.OffsiteRestoreRetrospective or = (OperationRetrospective.OffsiteRestoreRetrospective)Job.OperationRetrospective;

                if (!String.IsNullOrEmpty(or.RestoreToHost.ID))
                {
                    errorMessage.HostGuid = or.RestoreToHost.ID;
                }

                if (!String.IsNullOrEmpty(or.RestoreToHost.HostName))
                {
                    errorMessage.HostName = or.RestoreToHost.HostName;
                }

                if (!String.IsNullOrEmpty(or.RestoredAsVirtualMachine.VirtualMachineSystemId))
                {
                    errorMessage.VmGuid = or.RestoredAsVirtualMachine.VirtualMachineSystemId;
                }

                if (!String.IsNullOrEmpty(or.RestoredAsVirtualMachine.VirtualMachineName))
                {
                    errorMessage.VmName = or.RestoredAsVirtualMachine.VirtualMachineName;
                }
            }
            else if (Job.OperationRetrospective is OperationRetrospective.VerificationRetrospective)
            {
                // A verification retrospective carries only VM details, so the host fields keep
                // their earlier values.
                OperationRetrospective.VerificationRetrospective or = (OperationRetrospective.VerificationRetrospective)Job.OperationRetrospective;

                if (!String.IsNullOrEmpty(or.VirtualMachine.VirtualMachineSystemId))
                {
                    errorMessage.VmGuid = or.VirtualMachine.VirtualMachineSystemId;
                }

                if (!String.IsNullOrEmpty(or.VirtualMachine.VirtualMachineName))
                {
                    errorMessage.VmName = or.VirtualMachine.VirtualMachineName;
                }
            }

            // The stored and broadcast object is a clone, so later changes to the caller's message
            // do not alter the recorded list.
            ErrorMessage copiedErrorMessage = errorMessage.Clone();

            lock (errorMessages)
            {
                errorMessages.Add(copiedErrorMessage);
            }

            if (MessageEvent != null)
            {
                // Subscribers get an array holding just this one new message, not the full list.
                MessageEvent(this, new ErrorMessageEventArgs(new ErrorMessage[] { copiedErrorMessage }));
            }
        }

        /// <summary>
        /// Shortcut to log messages
        /// </summary>
        protected void Log(string methodName, string message, Exception ex = null)
        {
            if (ex == null)
            {
                Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), message);
            }
            else
            {
                Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), message, ex);
            }
        }

        /// <summary>
        /// Overload for callers that do not need the last successful backup time; it discards that
        /// out value.
        /// </summary>
        protected bool AllowOperation(Host host, VirtualMachine virtualMachine, BackupLocation primaryBackupLocation, BackupLocation secondaryBackupLocation, string vmBackupFolderPath, out ErrorMessage mainErrorMessage)
        {
            DateTime lastSuccessfulBackupForTimezone;
            return AllowOperation(host, virtualMachine, primaryBackupLocation, secondaryBackupLocation, vmBackupFolderPath, out mainErrorMessage, out lastSuccessfulBackupForTimezone);
        }

        /// <summary>
        /// Asks the allowed-operation provider whether the job may run. It returns false on the
        /// first Error-severity message and hands that message back in mainErrorMessage. That error
        /// is not recorded here; warnings are.
        /// </summary>
        protected bool AllowOperation(Host host, VirtualMachine virtualMachine, BackupLocation primaryBackupLocation, BackupLocation secondaryBackupLocation, string vmBackupFolderPath, out ErrorMessage mainErrorMessage, out DateTime lastSuccesfulBackupForTimezone)
        {
            mainErrorMessage = null;
            IAllowedOperationProvider allowedOperationProvider = ProviderFactory.GetAllowedOperationProviderInstance(Logger);

            List<ErrorMessage> errorMessages = null;

            allowedOperationProvider.AllowOperation(
                true,
                Job,
                host,
                virtualMachine,
                primaryBackupLocation,
                secondaryBackupLocation,
                vmBackupFolderPath,
                out errorMessages,
                out lastSuccesfulBackupForTimezone);

            if (errorMessages != null && errorMessages.Count > 0)
            {
                bool hasError = false;
                // Order matters. For messages [Warning A, Error B, Warning C], A is recorded and
                // WarningIcon is set, B is returned with false, and C is never looked at.
                foreach (ErrorMessage errorMessage in errorMessages)
                {
                    if (errorMessage.Severity == ErrorMessageSeverity.Error)
                    {
                        mainErrorMessage = errorMessage;
                        hasError = true;
                        break; // Save for the last and limit to 1....
                    }
                    else if (errorMessage.Severity == ErrorMessageSeverity.Warning)
                    {
                        AddErrorMessage(errorMessage); // We need to add each warning to the list here or they wont show up.
                        WarningIcon = true;
                    }
                }

                if (hasError)
                {
                    return false; // If we have an error return false so we do not continue the JOB
                }
            }

            return true;
        }

        // This injects a method indicating when the provider is started
        public event EventHandler<JobEventArgs> StartedEvent;
        // This injects a method indicating when the provider is complete
        public event EventHandler<JobEventArgs> ReadyEvent;
        public event EventHandler<ErrorMessageEventArgs> MessageEvent;

        /// <summary>
        /// The controller log is named from the job's operation time. DateTime.MinValue is taken to
        /// mean the time is unset, and the current local time is used instead.
        /// </summary>
        public BaseOperationController(Job job, IProviderFactory providerFactory, ILogProvider logger, bool remote, string remoteInvokerAddress="")
        {
            Job = job;

            ExternalLogger = logger == null
                ? new BlankLogProvider()
                : logger;

            usingInternalLogger = false;
            try
            {
                // Create Local Logger
                Logger = providerFactory.GetControllerLogger(job, job.OperationTime == DateTime.MinValue
                    ? DateTime.Now
                    : job.OperationTime);
                usingInternalLogger = true;
            }
            catch (Exception ex)
            {
                // When the controller log cannot be created, the caller's logger is used for the
                // whole run, and no log is renamed at completion.
                Logger = ExternalLogger;
                usingInternalLogger = false;
                Log(MethodBase.GetCurrentMethod().Name, "Could not open Controller Logger!", ex);
            }

            DateTime utcNow = DateTime.UtcNow;
            // The timestamp is padded to 50 characters so the closing ** lines up with the banner.
            // A longer string is not cut.
            string longDateUtc = (utcNow.ToLongDateString() + ' ' + utcNow.ToLongTimeString()).PadRight(50, ' ');

            Log(MethodBase.GetCurrentMethod().Name, "*****************************************************************************");
            Log(MethodBase.GetCurrentMethod().Name, "*****************************************************************************");
            Log(MethodBase.GetCurrentMethod().Name, "**                                                                         **");
            Log(MethodBase.GetCurrentMethod().Name, "** Current time in UTC: " + longDateUtc + " **");
            Log(MethodBase.GetCurrentMethod().Name, "**                                                                         **");
            Log(MethodBase.GetCurrentMethod().Name, "*****************************************************************************");
            Log(MethodBase.GetCurrentMethod().Name, "*****************************************************************************");

            Log(MethodBase.GetCurrentMethod().Name, "ProductVersion: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);

            // ProviderFactory is assigned only here, after the banner is logged. Only the
            // providerFactory parameter may be used before this line.
            this.ProviderFactory = providerFactory;
            this.Remote = remote;
            this.RemoteInvokerAddress = remoteInvokerAddress;

        }

        /// <summary>
        /// Must be called on a job whose OperationResult is not null, because the result's status
        /// is set to Pending before any work starts.
        /// </summary>
        public void Start()
        {
            Job.OperationTime = DateTime.Now;
            Job.OperationResult.JobResult = BaseResult.Pending;

            // A cancelled job does not mark the controller Busy, but DoWork is still invoked
            // below, and its completion sets the status to Ready.
            if (!Job.Cancelled)
            {
                ControllerStatus = OperationControllerStatus.Busy;
            }

            // Now start a new thread for the DoWork (actual job) and calls the DoWorkCompleted upon completion
            DoWorkDelegate dwd = DoWork;
            // BeginInvoke runs DoWork asynchronously and returns at once. The delegate itself is
            // passed as the state so the callback can call EndInvoke on it.
            dwd.BeginInvoke(DoWorkCompleted, dwd);


            // StartedEvent fires on the calling thread right after the work is queued, so it may
            // arrive after DoWork has already begun.
            if (StartedEvent != null)
            {
                StartedEvent(this, new JobEventArgs(Job));
            }


        }

        private delegate BaseOperationResult DoWorkDelegate();

        /// <summary>
        /// Default implementation does nothing and returns an empty result. Derived controllers
        /// override it with the actual job.
        /// </summary>
        protected virtual BaseOperationResult DoWork()
        {
            return new BaseOperationResult();
        }

        /// <summary>
        /// Runs on the worker when DoWork ends. EndInvoke rethrows any exception that escaped
        /// DoWork, including the OperationCanceledException from CheckControllerAbort. Such a
        /// failure becomes a Fail result whose start and end are both set to the current time.
        /// </summary>
        private void DoWorkCompleted(IAsyncResult ar)
        {
            try
            {
                DoWorkDelegate dwd = (DoWorkDelegate)ar.AsyncState;
                BaseOperationResult result = dwd.EndInvoke(ar);
                DoWorkCompleted(result, null);
            }
            catch (Exception ex)
            {
                BaseOperationResult opResult = new BaseOperationResult
                {
                    JobResult = BaseResult.Fail,
                    TimeStarted = DateTime.Now,
                    TimeEnded = DateTime.Now,
                };
                DoWorkCompleted(opResult, ex);
            }
        }

        private void DoWorkCompleted(BaseOperationResult result, Exception error)
        {
            // Replaces whatever result Start prepared. A null result from DoWork leaves the job
            // with no result, and GetResults then returns null.
            Job.OperationResult = result;
            if (Job.OperationResult != null)
            {
                // Reads the shared message list without taking its lock.
                Job.OperationResult.TopLevelErrorMessageBriefs = ErrorMessageBriefs.Map(errorMessages);
            }

            try
            {
                // Clean DataTransferTemp on the I/O drive
                string dataTransferProviderFolderOverride = Paths.Combine(this.ProviderFactory.ProfileFolderProvider.ProfileFolderParent, FileAndFolderNames.DataTransferTemp);
                string overrideTempFolder = this.ProviderFactory.ProfileFolderProvider.TempFolderOverride;
                if (!string.IsNullOrEmpty(overrideTempFolder))
                {
                    dataTransferProviderFolderOverride = Paths.Combine(overrideTempFolder, FileAndFolderNames.DataTransferTemp);
                }
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Clearing DataTransferTemp folder.  Path: " + dataTransferProviderFolderOverride);
                if (FolderOp.Exists(dataTransferProviderFolderOverride))
                {
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "DataTransferTemp folder Exists.  Path: " + dataTransferProviderFolderOverride);
                    long diskFreeBytes;
                    // Free space is measured on the drive holding the profile folder's parent,
                    // even when the temp folder is overridden to another location. Only the first
                    // value returned, held in diskAvailableBytes, is passed to the trim call.
                    long diskAvailableBytes = this.ProviderFactory.DriveProvider.GetFreeSpace(this.ProviderFactory.ProfileFolderProvider.ProfileFolderParent, out diskFreeBytes);
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "Calculated free space on system drive as: " + diskAvailableBytes);
                    this.ProviderFactory.GetIRotationManager().TrimTempDataBySize(dataTransferProviderFolderOverride, 5 * 1024, Logger, diskAvailableBytes);
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "DataTransferTemp folder trim check completed.  Path: " + dataTransferProviderFolderOverride);
                }
            }
            catch (Exception ex)
            {
                // We dont want any errors trimming this folder to fail the run.
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Clearing DataTransferTemp folder.  ERROR: ", ex);
            }

            // Ready is set before ReadyEvent is raised, so handlers see IsReady as true.
            ControllerStatus = OperationControllerStatus.Ready;

            if (ReadyEvent != null)
            {
                ReadyEvent(this, new JobEventArgs(Job));
            }

            if (usingInternalLogger)
            {
                try
                {
                    // The file name is read before Dispose so that the closed file can be moved
                    // afterwards.
                    string fn = Logger.GetFileName();
                    Logger.Dispose();
                    string resultText = String.Empty;
                    if (result == null)
                    {
                        resultText = "failed";
                    }
                    else
                    {
                        // The enum name becomes part of the file name, so a Fail result renames a
                        // file containing inProgress to one containing Fail.
                        resultText = result.JobResult.ToString();
                        if (result.JobResult == BaseResult.Warning)
                        {
                            // For a Warning result, a warning message with exactly one item
                            // carrying this specific error code makes the name SuccessDiskIssues,
                            // and the search stops. Otherwise the name stays Warning.
                            foreach (ErrorMessage em in GetErrors())
                            {
                                if (em.Severity == ErrorMessageSeverity.Warning)
                                {
                                    resultText = "Warning";
                                    if (em.Items?.Count == 1 && em.Items[0].ErrorCode == "ALTERR_BASEBACKUPCONTROLLER_033")
                                    {
                                        resultText = "SuccessDiskIssues";
                                        break;
                                    }
                                }
                            }
                           
                        }
                    }
                    // Only the text inProgress in the path is replaced. A log name without it is
                    // moved onto itself.
                    Lannoto.Base.IO.FileOp.SafeMove(fn, fn.Replace("inProgress", resultText));
                }
                catch (Exception ex)
                {
                    if (ExternalLogger != null)
                    {
                        ExternalLogger.Trace(ExternalLogger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "FAILED TO CLOSE OR RENAME CONTROLLER LOG FILE", ex);
                    }
                }
                finally
                {
                    // Runs even when the rename fails, so no later Log call writes to the disposed
                    // controller log.
                    Logger = ExternalLogger;
                }
            }
        }

        /// <summary>
        /// Only sets a flag. Nothing stops until the work calls CheckControllerAbort or
        /// CheckAbortPauseThrottle.
        /// </summary>
        public void Abort()
        {
            AbortPending = true;
        }

        /// <summary>
        /// Stored only. It reaches a transfer provider on the next CheckAbortPauseThrottle call in
        /// which it differs from the value last sent.
        /// </summary>
        public void Throttle(long bytesPerSecond)
        {
            CurrentThrottle = bytesPerSecond;
        }

        /// <param name="seconds">Pass in 0 for indefinite</param>
        public void Pause(int seconds = 0)
        {
            // A non-zero value schedules an automatic resume. A negative value gives a time
            // already past, so the resume happens on the next check.
            if (seconds != 0)
            {
                ResumeDateTime = DateTime.Now.AddSeconds(seconds);
            }
            else
            {
                ResumeDateTime = null;
            }
            // A Resume that is still pending is cancelled, so it cannot undo this pause.
            ResumePending = false;
            PausePending = true;
        }
        public void Resume()
        {
            // An explicit resume also drops any scheduled timed resume and any pause not yet
            // applied.
            ResumeDateTime = null;
            PausePending = false;
            ResumePending = true;
        }

        protected void StartActiveTime()
        {
            ResumeTime = DateTime.Now;

        }

        protected void StopActiveTime()
        {
            // Without a prior StartActiveTime the interval starts now, so almost nothing is added.
            if (ResumeTime == null)
                ResumeTime = DateTime.Now;

            // ResumeTime is not cleared, so each call adds the whole time since the last
            // StartActiveTime.
            TimeSpan t =DateTime.Now.Subtract(ResumeTime.Value);
            ActiveTime += t;


        }

        public OperationControllerStatus GetOperationStatus()
        {
            return ControllerStatus;
        }

        public BaseProgressObject GetProgress()
        {
            // The lock is taken on the snapshot object itself, and a new copy is returned, so
            // callers can keep or change it freely.
            lock (progressObject)
            {
                return progressObject.Clone();
            }
        }

        public BaseOperationResult GetResults()
        {
            // Null until a result exists. The lock is taken on the result object, so writers that
            // lock it cannot change it mid-clone.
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

        public List<ErrorMessage> GetErrors()
        {
            lock (errorMessages)
            {
                // A cloned list of clones, so callers cannot alter the recorded messages.
                return errorMessages.Select(errorMessage => errorMessage.Clone()).ToList();
            }
        }

        #region Helpers

        /// <summary>
        /// Maps a transfer progress report onto ProgressObject and publishes it with steps kept.
        /// During Initializing the bar is a marquee with abort disabled and no byte counts.
        /// </summary>
        protected void CommonDtProgressHandler(DataTransferProgress progress)
        {
            ProgressObject.CurrentSubOperationCode = "";
            ProgressObject.ShowMarquee = (progress.PhaseType == DataTransferPhaseType.Initializing);
            ProgressObject.AllowAbort = !ProgressObject.ShowMarquee;
            ProgressObject.ShowingCurrentInBytes = (progress.PhaseType != DataTransferPhaseType.Initializing);
            switch (progress.PhaseType)
            {
                case DataTransferPhaseType.Preparing:
                    ProgressObject.CurrentStep = 1;
                    ProgressObject.TotalSteps = 2;
                    break;
                case DataTransferPhaseType.Transferring:
                    ProgressObject.CurrentStep = 2;
                    ProgressObject.TotalSteps = 2;
                    break;
                default:
                    ProgressObject.CurrentStep = 0;
                    ProgressObject.TotalSteps = 0;
                    break;
            }
            // The code was cleared above, so it ends up holding only the phase name.
            ProgressObject.CurrentSubOperationCode += progress.Phase.ToString();
            // Totals of zero, and the Initializing phase, leave the previous byte counts in place.
            // Current is capped at Total, so a report of 120 out of 100 shows 100.
            if (progress.PhaseType != DataTransferPhaseType.Initializing && progress.Total != 0)
            {
                ProgressObject.Total = progress.Total;
                ProgressObject.Current = Math.Min(progress.Current, progress.Total);
            }
            SetProgressObject(ProgressObject, true);
        }

        //When abort OP is requested on any operation, check if controller is aborting. This way we know whether it was a user request or some internal failure 
        protected void CheckControllerAbort()
        {
            // When an abort has been requested, the display shows ABORTING and the
            // OperationCanceledException ends DoWork, unless DoWork catches it.
            if (AbortPending)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Operation has been aborted");
                ProgressObject.CurrentSubOperationCode = "ABORTING";
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                this.SetProgressObject(ProgressObject);
                throw new OperationCanceledException("ABORTED");
            }
        }

        //if abort OP is requested on data transfer, set operation status to aborting instead of "Waiting for VSS"(default), whichever is later called when aborting in case VSS needs to abort
        protected void DataTransferProgressEvent(object sender, Contracts.Data.DataTransfer.Dedup.Operations.ControlEventArgs e)
        {
            // The display changes only when the provider's abort matches a request made through
            // this controller. An abort that starts elsewhere leaves the display as it is.
            if (e.NewState == Contracts.Data.DataTransfer.Dedup.Operations.ControlEventArgs.State.Abort && AbortPending)
            {
                ProgressObject.CurrentSubOperationCode = "ABORTING";
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                this.SetProgressObject(ProgressObject);
            }
        }

        /// <summary>
        /// Checks how a data transfer provider under this controllers management wants to proceed with an operation and control it within its capabilities
        /// </summary>
        protected void CheckAbortPauseThrottle(IDataTransferProvider dtProvider)
        {
            #region Abort

            // AbortPending is never cleared, so once abort is requested, ControlAbort is called on
            // every later check.
            if (this.AbortPending)
            {
                ProgressObject.CurrentSubOperationCode = "ABORTING";
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                this.SetProgressObject(ProgressObject); // Fix for showing 'x' on the progress obj, in order to indicate abort state.
                dtProvider.ControlAbort();
            }

            #endregion

            #region Pause

            // The flag is cleared once the pause is applied, so the provider is paused only once.
            // The snapshot is taken before the display is switched to PAUSED.
            if (this.PausePending)
            {
                this.PausePending = false;
                this.PausedProgressObject = ProgressObject.Clone();
                ProgressObject.CurrentSubOperationCode = "PAUSED";
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                this.SetProgressObject(ProgressObject); // Fix for showing 'x' on the progress obj, in order to indicate pause state.
                dtProvider.ControlPauseResume(true);
            }

            #endregion

            #region Resume

            if (this.ResumePending)
            {
                this.ResumePending = false;
                // The pre-pause display is restored only when a pause was actually applied. The
                // provider is told to resume either way.
                if (this.PausedProgressObject != null)
                {
                    this.ProgressObject = this.PausedProgressObject;
                    this.SetProgressObject(ProgressObject);
                    this.PausedProgressObject = null; // Null after use....    
                }
                dtProvider.ControlPauseResume(false);
            }

            #endregion

            #region Timed Resume

            // A timed pause ends here once its time has passed, using the same restore steps as an
            // explicit resume.
            if (this.ResumeDateTime != null && DateTime.Now > this.ResumeDateTime)
            {
                this.ResumeDateTime = null;
                if (this.PausedProgressObject != null)
                {
                    this.ProgressObject = this.PausedProgressObject;
                    this.SetProgressObject(ProgressObject);
                    this.PausedProgressObject = null; // Null after use....    
                }
                dtProvider.ControlPauseResume(false);
            }

            #endregion

            #region Throttle

            // Because PreviousThrottle starts at 0, a throttle of 0 is never sent until some other
            // value has been sent first.
            if (this.CurrentThrottle != this.PreviousThrottle)
            {
                this.PreviousThrottle = this.CurrentThrottle;
                dtProvider.ControlThrottle((int)this.CurrentThrottle);
            }

            #endregion
        }

        #endregion
    }
}
