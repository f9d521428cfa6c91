/*
 * Runs one job's work on a background delegate and reports its status, progress, errors and result
 * to callers that either poll or subscribe to the trigger events. Start marks the controller
 * Processing and launches DoWork asynchronously. When DoWork ends, DoWorkCompleted stores the
 * result on the job, attaches error briefs, trims the temp transfer folder, sets Processed and
 * fires ReadyEvent, then disposes the options manager and the per-operation trace logger. Abort,
 * Pause and Resume only set volatile flags (Abort also cancels the token source), which the
 * running work reads through CheckControllerAbort and the IsXPending methods. A one-shot timer
 * built from the job's MaxDurationTimestamp plus ten minutes calls Abort when it fires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Constants;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using IProviderFactory = Lannoto.Contracts.Interfaces.IProviderFactory;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.OptionSupport;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Store.Contracts;
using Lannoto.Base;
using Lannoto.Resources.Strings;
using Lannoto.Store.Utils;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using Timer = System.Timers.Timer;

namespace Lannoto.Providers.Controllers
{
	/// <summary>
	/// Derived controllers override DoWork and the two completion hooks. This base supplies the
	/// shared state, the error enrichment and the completion sequence around them.
	/// </summary>
	public class BaseOperationController : IOperationController
	{
		/// <summary>
		/// The same Job instance is changed in place. OperationTime is stamped at construction and
		/// OperationResult is replaced when the work completes.
		/// </summary>
		public Lannoto.Vmb.SharedContracts.Data.Jobs.Job Job { get; }
		public bool SupportsAbort => true;
		public bool SupportsProgress => true;
		public bool SuportsPause => true;
		/// <summary>
		/// Start sets Processing unless the job is cancelled, and DoWorkCompleted sets Processed,
		/// so IsBusy and IsReady cannot both be true.
		/// </summary>
		public bool IsBusy => ControllerStatus == OperationControllerStatus.Processing;
		public bool IsReady => ControllerStatus == OperationControllerStatus.Processed;

		protected readonly IProviderFactory ProviderFactory;
		/// <summary>
		/// This is the working copy that derived code and the abort paths edit. It is not assigned
		/// here, so it must be set before CheckControllerAbort or DataTransferProgressEvent touch
		/// it.
		/// </summary>
		protected BaseProgressObject ProgressObject;
		protected BaseProgressObject PausedProgressObject;
		/// <summary>
		/// Marks the start of the current active span; StopActiveTime measures from here.
		/// </summary>
		protected DateTime? ResumeTime;
		private ITraceSource opTracer;

		protected readonly Guid JobId;
		protected readonly OptionsManager optionsManager;
		protected bool WarningIcon;
		/// <summary>
		/// Read by GetThrottle through a checked narrowing cast.
		/// </summary>
		protected long CurrentThrottle;
		protected long PreviousThrottle;
		/// <summary>
		/// Starts as the trace-source logger, falls back to ExternalLogger if that cannot be
		/// created, and is reset to ExternalLogger once the work has finished.
		/// </summary>
		protected ILogProvider Logger;
		protected ILogProvider ExternalLogger;
		protected OperationControllerStatus ControllerStatus;
		/// <summary>
		/// These flags are written from caller or timer threads and read by the worker, so they are
		/// volatile.
		/// </summary>
		protected volatile bool AbortPending;
		protected volatile bool PausePending;
		protected volatile bool ResumePending;
		protected DateTime? ResumeDateTime;
		protected TimeSpan ActiveTime = new TimeSpan(0);
		private Timer selfAbortTimer;
		/// <summary>
		/// Abort cancels this source. Completion disposes it and sets the field to null, after
		/// which Abort's null-conditional call does nothing.
		/// </summary>
		protected CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
		protected ProgressObjectTraceHelper progressTracer = new ProgressObjectTraceHelper();

		/// <summary>
		/// Private snapshot that is replaced only by SetProgressObject and handed out only as a
		/// clone by GetProgress.
		/// </summary>
		private BaseProgressObject progressObject = new BaseProgressObject();
		/// <summary>
		/// Guarded by locking the list itself. It holds clones, so outside code never holds a
		/// reference to a stored entry.
		/// </summary>
		private readonly List<ErrorMessage> errorMessages = new List<ErrorMessage>();
		/// <summary>
		/// Job.ID must parse as a Guid, otherwise Guid.Parse throws before any other setup is done.
		/// </summary>
		public BaseOperationController(Job job, IProviderFactory providerFactory, ILogProvider logger)
		{
			this.Job = job;
			this.JobId = Guid.Parse(this.Job.ID);

			this.Job.OperationTime = DateTime.Now;

			this.StartedEvent = new JobEventTrigger();
			this.ReadyEvent = new JobEventTrigger();
			this.MessageEvent = new MessageEventTrigger();

			// A null logger is replaced with a BlankLogProvider, so ExternalLogger is non-null
			// from here on and can serve as the fallback.
			this.ExternalLogger = logger ?? new BlankLogProvider();

			// If the trace source cannot be created, construction still continues. Logger is
			// switched to the external one before Log is called, so the failure itself gets
			// logged.
			try
			{
				this.opTracer = ControllerTraceManager.CreateOperationControllerTraceSource(this, this.Job);
				this.opTracer.AlsoDispose(new ScopedTraceSource(opTracer));
				this.Logger = new TraceLogProvider(this.opTracer);
			}
			catch (Exception ex)
			{
				this.Logger = this.ExternalLogger;
				this.Log(MethodBase.GetCurrentMethod().Name, "Could not open Controller Logger!", ex);
			}

			this.ProviderFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
			// opTracer stays null when the try block above failed.
			if (this.opTracer != null)
			{
				ControllerTraceManager.TraceOperationInfo(this.opTracer, this.Job, this);
			}

			// The deadline is counted from construction, not from Start. If the deadline has
			// already passed, Abort is called before Start runs.
			this.StartSelfAbortTimer();
			// Disposed in the finally block of DoWorkCompleted.
			this.optionsManager = new OptionsManager(SblStoreHelper.GetInception());
		}
		/// <summary>
		/// The result is marked InProgress and DoWork is launched even for a cancelled job; a
		/// cancelled job only skips the switch to Processing.
		/// </summary>
		public void Start()
		{
			this.Job.OperationResult.JobResult = BaseResult.InProgress;
			if (!this.Job.Cancelled)
			{
				this.ControllerStatus = OperationControllerStatus.Processing;
			}

			// The delegate passes itself as AsyncState so that DoWorkCompleted can call EndInvoke
			// on the same instance. BeginInvoke runs DoWork on a thread-pool thread.
			DoWorkDelegate workerAsync = DoWork;
			workerAsync.BeginInvoke(DoWorkCompleted, workerAsync);

			// StartedEvent fires after the work has been launched, so its handlers may run while
			// DoWork is already in progress.
			if (this.StartedEvent != null)
			{
				this.StartedEvent.Job = this.Job;
				this.StartedEvent.Trigger();
			}
		}

		/// <summary>
		/// Only requests an abort. The work stops when it checks the flag or observes the token.
		/// </summary>
		public void Abort()
		{
			this.AbortPending = true;
			this.cancellationTokenSource?.Cancel();
		}
		/// <summary>
		/// A nonzero value sets an absolute resume time; for example, Pause(30) sets ResumeDateTime
		/// to now plus 30 seconds. Zero clears it. ResumePending is cleared so the two flags are
		/// never both set by these calls.
		/// </summary>
		public void Pause(int seconds = 0)
		{
			if (seconds != 0)
			{
				this.ResumeDateTime = DateTime.Now.AddSeconds(seconds);
			}
			else
			{
				this.ResumeDateTime = null;
			}

			this.ResumePending = false;
			this.PausePending = true;
		}

		/// <summary>
		/// Clears any timed resume and swaps the flags back. The worker has to act on ResumePending
		/// itself.
		/// </summary>
		public void Resume()
		{
			this.ResumeDateTime = null;
			this.PausePending = false;
			this.ResumePending = true;
		}
		public bool IsAbortPending()
		{
			return this.AbortPending;
		}
		public bool IsPausePending()
		{
			return this.PausePending;
		}
		public bool IsResumePending()
		{
			return this.ResumePending;
		}
		/// <summary>
		/// The checked cast throws OverflowException if CurrentThrottle is outside the int range,
		/// for example 3,000,000,000.
		/// </summary>
		public int GetThrottle()
		{
			return checked((int)this.CurrentThrottle);
		}
		protected void StartActiveTime()
		{
			this.ResumeTime = DateTime.Now;
		}
		/// <summary>
		/// If StartActiveTime was never called, ResumeTime is set to now, so the span added is zero
		/// instead of the call throwing on a null value.
		/// </summary>
		protected void StopActiveTime()
		{
			if (!this.ResumeTime.HasValue)
			{
				this.ResumeTime = DateTime.Now;
			}

			TimeSpan ts = DateTime.Now.Subtract(this.ResumeTime.Value);
			this.ActiveTime = this.ActiveTime.Add(ts);
		}
		public OperationControllerStatus GetOperationStatus()
		{
			return this.ControllerStatus;
		}
		/// <summary>
		/// Returns a clone taken under the lock, so callers cannot change the stored snapshot.
		/// </summary>
		public BaseProgressObject GetProgress()
		{
			lock (this.progressObject)
			{
				return this.progressObject.Clone();
			}
		}
		/// <summary>
		/// Returns null when no result has been set yet; otherwise returns a clone taken while
		/// locking the result object.
		/// </summary>
		public BaseOperationResult GetResults()
		{
			BaseOperationResult operationResult = this.Job.OperationResult;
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
		/// Each entry is cloned, so the returned list is fully independent of the stored one.
		/// </summary>
		public List<ErrorMessage> GetErrors()
		{
			lock (this.errorMessages)
			{
				return this.errorMessages.Select(errorMessage => errorMessage.Clone()).ToList();
			}
		}
		public JobEventTrigger StartedEvent { get; set; }
		public JobEventTrigger ReadyEvent { get; set; }
		public MessageEventTrigger MessageEvent { get; set; }
		/// <summary>
		/// Stores a clone of the argument, so later edits to ProgressObject do not leak in until
		/// this is called again. Without supportsSteps the step counters are zeroed; for example,
		/// step 2 of 5 becomes 0 of 0.
		/// </summary>
		protected void SetProgressObject(BaseProgressObject updatedProgressObject, bool supportsSteps = false)
		{
			lock (this)
			{
				this.progressObject = updatedProgressObject.Clone();
				if (!supportsSteps)
				{
					this.progressObject.CurrentStep = 0;
					this.progressObject.TotalSteps = 0;
				}

				this.progressTracer.TraceProgress(this.progressObject, this);
			}
		}
		/// <summary>
		/// Every message is traced first. With logOnly nothing else happens. Otherwise blank fields
		/// on the caller's object are filled from the Job, values from the job's retrospective then
		/// override them where non-empty, and a clone is stored and raised through MessageEvent.
		/// </summary>
		protected void AddErrorMessage(ErrorMessage errorMessage, bool logOnly)
		{
			this.Logger.Trace(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), errorMessage);
			if (logOnly)
			{
				return;
			}

			if (string.IsNullOrEmpty(errorMessage.JobId))
			{
				errorMessage.JobId = this.Job.ID;
			}

			if (string.IsNullOrEmpty(errorMessage.HostGuid))
			{
				errorMessage.HostGuid = this.Job.HostId;
			}

			if (string.IsNullOrEmpty(errorMessage.HostName))
			{
				errorMessage.HostName = this.Job.HostLabel;
			}

			// This runs only when HostLabel was empty as well, so HostName is the second choice.
			if (string.IsNullOrEmpty(errorMessage.HostName))
			{
				errorMessage.HostName = this.Job.HostName;
			}

			if (string.IsNullOrEmpty(errorMessage.VmGuid))
			{
				errorMessage.VmGuid = this.Job.VirtualMachineSystemId;
			}

			if (string.IsNullOrEmpty(errorMessage.VmName))
			{
				errorMessage.VmName = this.Job.VmName;
			}

			// Only the Default type is replaced, using the job type; an explicit type set by the
			// caller is kept.
			if (errorMessage.OperationType == ErrorMessageOperationType.Default)
			{
				errorMessage.OperationType = ErrorMessageHandler.ConvertJobTypeToErrorType(this.Job.JobType);
			}

			// Retrospective values overwrite the fields even if the caller or the Job already
			// filled them, but only when the retrospective value is non-empty.
			if (this.Job.OperationRetrospective is BackupRetrospective backupRetrospective)
			{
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
			}
			else if (this.Job.OperationRetrospective is RestoreRetrospective restoreRetrospective)
			{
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

				// A restore from a Cloud or Onsite location is reported as Repair, overriding
				// whatever type was set above.
				if (restoreRetrospective.RestoredFromLocation.LocationType == LocationType.Cloud || restoreRetrospective.RestoredFromLocation.LocationType == LocationType.Onsite)
				{
					errorMessage.OperationType = ErrorMessageOperationType.Repair;
				}
			}
			else if (this.Job.OperationRetrospective is OffsiteCopyRetrospective offcopyRetrospective)
			{
				if (!string.IsNullOrEmpty(offcopyRetrospective.Host.ID))
				{
					errorMessage.HostGuid = offcopyRetrospective.Host.ID;
				}

				if (!string.IsNullOrEmpty(offcopyRetrospective.Host.HostName))
				{
					errorMessage.HostName = offcopyRetrospective.Host.HostName;
				}

				if (!string.IsNullOrEmpty(offcopyRetrospective.VirtualMachine.VirtualMachineSystemId))
				{
					errorMessage.VmGuid = offcopyRetrospective.VirtualMachine.VirtualMachineSystemId;
				}

				if (!string.IsNullOrEmpty(offcopyRetrospective.VirtualMachine.VirtualMachineName))
				{
					errorMessage.VmName = offcopyRetrospective.VirtualMachine.VirtualMachineName;
				}
			}
			else if (this.Job.OperationRetrospective is OffsiteRestoreRetrospective offrestoreRetrospective)
			{
				if (!string.IsNullOrEmpty(offrestoreRetrospective.RestoreToHost.ID))
				{
					errorMessage.HostGuid = offrestoreRetrospective.RestoreToHost.ID;
				}

				if (!string.IsNullOrEmpty(offrestoreRetrospective.RestoreToHost.HostName))
				{
					errorMessage.HostName = offrestoreRetrospective.RestoreToHost.HostName;
				}

				if (!string.IsNullOrEmpty(offrestoreRetrospective.RestoredAsVirtualMachine.VirtualMachineSystemId))
				{
					errorMessage.VmGuid = offrestoreRetrospective.RestoredAsVirtualMachine.VirtualMachineSystemId;
				}

				if (!string.IsNullOrEmpty(offrestoreRetrospective.RestoredAsVirtualMachine.VirtualMachineName))
				{
					errorMessage.VmName = offrestoreRetrospective.RestoredAsVirtualMachine.VirtualMachineName;
				}
			}
			else if (this.Job.OperationRetrospective is VerificationRetrospective verificationRetrospective)
			{
				if (!string.IsNullOrEmpty(verificationRetrospective.VirtualMachine.VirtualMachineSystemId))
				{
					errorMessage.VmGuid = verificationRetrospective.VirtualMachine.VirtualMachineSystemId;
				}

				if (!string.IsNullOrEmpty(verificationRetrospective.VirtualMachine.VirtualMachineName))
				{
					errorMessage.VmName = verificationRetrospective.VirtualMachine.VirtualMachineName;
				}
			}

			// One clone is both stored in the list and sent in the event, so both share that
			// instance.
			ErrorMessage errorMessageClone = errorMessage.Clone();
			lock (this.errorMessages)
			{
				this.errorMessages.Add(errorMessageClone);
			}

			if (this.MessageEvent != null)
			{
				// The event carries only this single new message, not the whole list.
				this.MessageEvent.ErrorMessages = new List<ErrorMessage>() { errorMessageClone };
				this.MessageEvent.Trigger();
			}
		}
		protected void AddErrorMessage(ErrorMessage errorMessage)
		{
			this.AddErrorMessage(errorMessage, false);
		}
		/// <summary>
		/// Only Error severity raises WarningIcon here, and only when not suppressed; Critical and
		/// lower severities leave it unchanged.
		/// </summary>
		protected void AddErrorMessage(Exception ex, ErrorMessageOperationType errorMessageOperationType, ErrorMessageSeverity errorMessageSeverity, bool suppressWarningIcon = false)
		{
			ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, ex, this.Job.ID, errorMessageOperationType, errorMessageSeverity);
			this.AddErrorMessage(errorMessage);
			if (!suppressWarningIcon && errorMessageSeverity == ErrorMessageSeverity.Error)
			{
				WarningIcon = true;
			}
		}

		protected void Log(string methodName, string message, Exception ex = null)
		{
			if (ex == null)
			{
				this.Logger.Trace(this.Logger.GetTypeMethodLabel(this.GetType().Name, methodName), message);
			}
			else
			{
				this.Logger.Trace(this.Logger.GetTypeMethodLabel(this.GetType().Name, methodName), message, ex);
			}
		}
		/// <summary>
		/// Same check as the overload below, with the last successful backup time discarded.
		/// </summary>
		protected bool AllowOperation(HostBase host, VirtualMachineBase virtualMachine, VirtualMachineIdentifier vmEntity, BackupLocation primaryBackupLocation, BackupLocation secondaryBackupLocation, IStoreQueryOperation storeQueryOperation, out ErrorMessage mainErrorMessage)
		{
			DateTime lastSuccesfulBackupForTimezone;
			return this.AllowOperation(host, virtualMachine, vmEntity, primaryBackupLocation, secondaryBackupLocation, storeQueryOperation, out mainErrorMessage, out lastSuccesfulBackupForTimezone);
		}

		/// <summary>
		/// The allowed-operation provider returns a list of errors. The scan returns false with the
		/// first Critical error as mainErrorMessage. Any Error entries seen before it are recorded
		/// and set WarningIcon; entries after it are not looked at. For example, [Error, Critical,
		/// Error] records the first, returns the second and skips the third.
		/// </summary>
		protected bool AllowOperation(HostBase host, VirtualMachineBase virtualMachine, VirtualMachineIdentifier vmEntity, BackupLocation primaryBackupLocation, BackupLocation secondaryBackupLocation, IStoreQueryOperation storeQueryOperation, out ErrorMessage mainErrorMessage, out DateTime lastSuccesfulBackupForTimezone)
		{
			mainErrorMessage = null;
			List<ErrorMessage> errors;
			this.ProviderFactory.GetAllowedOperationProviderInstance(this.Logger).AllowOperation(true, this.Job, host, virtualMachine, vmEntity, primaryBackupLocation, secondaryBackupLocation, storeQueryOperation, out errors, out lastSuccesfulBackupForTimezone);
			if (errors != null && errors.Count > 0)
			{
				bool mainError = false;
				foreach (ErrorMessage error in errors)
				{
					// Scanning stops at the first Critical error (Critical names Error, the
					// severity the checks stop at), which blocks the operation. Warnings are ignored.
					if (error.Severity == ErrorMessageSeverity.Critical)
					{
						mainErrorMessage = error;
						mainError = true;
						break;
					}
					else if (error.Severity == ErrorMessageSeverity.Error)
					{
						this.AddErrorMessage(error);
						this.WarningIcon = true;
					}
				}

				if (mainError)
				{
					return false;
				}
			}

			return true;
		}
		private delegate BaseOperationResult DoWorkDelegate();

		/// <summary>
		/// The base implementation does nothing and returns an empty result; derived controllers
		/// put their work here.
		/// </summary>
		protected virtual BaseOperationResult DoWork()
		{
			return new BaseOperationResult();
		}
		/// <summary>
		/// EndInvoke rethrows any exception raised by DoWork. Such an exception, including the
		/// OperationCanceledException from CheckControllerAbort, becomes a Failed result with start
		/// and end both set to now.
		/// </summary>
		private void DoWorkCompleted(IAsyncResult ar)
		{
			try
			{
				Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult result = ((DoWorkDelegate)ar.AsyncState).EndInvoke(ar);
				this.DoWorkCompleted(result, null);
			}
			catch (Exception ex)
			{
				Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult result = new Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult()
				{
					JobResult = BaseResult.Failed,
					TimeStarted = DateTime.Now,
					TimeEnded = DateTime.Now
				};
				this.DoWorkCompleted(result, ex);
			}
		}
		protected virtual void OnStartDoWorkCompleted(BaseOperationResult result, Exception exception)
		{
		}
		protected virtual void OnFinishDoWorkCompleted(BaseOperationResult result, Exception exception)
		{
		}

		/// <summary>
		/// Order: start hook, timer and token cleanup, store the result, temp folder trim,
		/// Processed, ReadyEvent. The finally block then runs the end hook and closes the options
		/// manager and the logger. Exceptions from either hook are only logged as warnings, so the
		/// completion sequence always continues.
		/// </summary>
		private void DoWorkCompleted(BaseOperationResult result, Exception exception)
		{
			try
			{
				this.OnStartDoWorkCompleted(result, exception);
			}
			catch (Exception ex)
			{
				this.opTracer?.Warn($"{nameof(this.OnStartDoWorkCompleted)} failed", ex, this, nameof(this.DoWorkCompleted));
			}

			try
			{
				this.SafeStopSelfAbortTimer();
				this.SafeDisposeCancellationTokenSource();

				// From here on GetResults returns a clone of this result.
				this.Job.OperationResult = result;

				if (this.Job.OperationResult != null)
				{
					this.Job.OperationResult.TopLevelErrorMessageBriefs = ErrorMessageBriefs.Map(this.errorMessages);
				}

				if (exception != null)
				{
					this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "DoWorkCompleted exception", exception.Message);
				}

				try // Clear out the temp transfer folder in case we left anything behind.
				{
					// The default location is under the profile folder parent. A non-empty
					// TempFolderOverride replaces that base path.
					string tempDataTransferFolder = Paths.Combine(this.ProviderFactory.ProfileFolderProvider.ProfileFolderParent, FileAndFolderNames.DataTransferTemp);
					string tempFolderOverride = this.ProviderFactory.ProfileFolderProvider.TempFolderOverride;
					if (!string.IsNullOrEmpty(tempFolderOverride))
					{
						tempDataTransferFolder = Paths.Combine(tempFolderOverride, FileAndFolderNames.DataTransferTemp);
					}

					this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Clearing DataTransferTemp folder.  Path: " + tempDataTransferFolder);
					if (FolderOp.Exists(tempDataTransferFolder))
					{
						this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "DataTransferTemp folder Exists.  Path: " + tempDataTransferFolder);
						long totalDiskSpaceBytes;
						// Free space is measured for the profile folder's drive and passed to the
						// rotation manager, which does the trimming.
						long freeSpaceSystemDrive = this.ProviderFactory.DriveProvider.GetFreeSpace(this.ProviderFactory.ProfileFolderProvider.ProfileFolderParent, out totalDiskSpaceBytes);
						this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Calculated free space on system drive as: " + freeSpaceSystemDrive);
						this.ProviderFactory.GetIRotationManager().TrimTempDataBySize(tempDataTransferFolder, 5120, this.Logger, freeSpaceSystemDrive, 3);
						this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "DataTransferTemp folder trim check completed.  Path: " + tempDataTransferFolder);
					}
				}
				catch (Exception ex)
				{
					this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Clearing DataTransferTemp folder.  ERROR: ", ex);
				}

				// Processed is set before ReadyEvent fires, so handlers already see IsReady as
				// true.
				this.ControllerStatus = OperationControllerStatus.Processed;

				if (this.ReadyEvent != null)
				{
					this.ReadyEvent.Job = this.Job;
					this.ReadyEvent.Trigger();
				}
			}
			finally
			{
				try
				{
					this.OnFinishDoWorkCompleted(result, exception);
				}
				catch (Exception ex)
				{
					this.opTracer?.Warn($"{nameof(this.OnFinishDoWorkCompleted)} failed", ex, this, nameof(this.DoWorkCompleted));
				}

				this.optionsManager?.Dispose();

				// The trace logger is disposed and the trace manager receives a copy of the
				// collected errors. The finally block restores the external logger and nulls
				// opTracer, so later Log calls and opTracer?. calls still work.
				if (this.opTracer != null)
				{
					try
					{
						((IDisposable)this.Logger).Dispose();
						ControllerTraceManager.DisposeOperationControllerTraceSource(this.opTracer, this.GetErrors());
					}
					catch (Exception ex)
					{
						this.ExternalLogger?.Trace(this, MethodBase.GetCurrentMethod(), "FAILED TO CLOSE OR RENAME CONTROLLER LOG FILE", ex);
					}
					finally
					{
						this.Logger = this.ExternalLogger;
						this.opTracer = null;
					}
				}
			}
		}

		/// <summary>
		/// When an abort is pending, this publishes an ABORTING progress state with abort disabled
		/// and then throws to unwind the derived work.
		/// </summary>
		protected void CheckControllerAbort()
		{
			if (this.AbortPending)
			{
				this.opTracer?.Info("Operation has been aborted", this, nameof(CheckControllerAbort));
				this.ProgressObject.CurrentSubOperationCode = "ABORTING";
				this.ProgressObject.ShowMarquee = true;
				this.ProgressObject.AllowAbort = false;
				this.SetProgressObject(this.ProgressObject, false);
				throw new OperationCanceledException("ABORTED");
			}
		}
		/// <summary>
		/// Updates progress only when the transfer reports Aborting and this controller has
		/// actually requested the abort. It does not throw.
		/// </summary>
		protected void DataTransferProgressEvent(object sender, ControlEventArgs e)
		{
			if (e.NewState == ControlEventArgs.State.Aborting && this.AbortPending)
			{
				this.ProgressObject.CurrentSubOperationCode = "ABORTING";
				this.ProgressObject.ShowMarquee = true;
				this.ProgressObject.AllowAbort = false;
				this.SetProgressObject(this.ProgressObject, false);
			}
		}

		/// <summary>
		/// Example: a MaxDurationTimestamp of 12:00 UTC at 11:30 UTC gives 40 minutes, so the timer
		/// is 2,400,000 ms. A non-UTC value throws, which is caught and logged, so no timer is
		/// started. A deadline that has already passed aborts immediately.
		/// </summary>
		private void StartSelfAbortTimer()
		{
			try
			{
				if (this.Job.OperationParameters.MaxDurationTimestamp != null)
				{
					this.opTracer?.Info($"MaxDurationTimestamp: {this.Job.OperationParameters.MaxDurationTimestamp.Value}", this, nameof(this.StartSelfAbortTimer));
					if (this.Job.OperationParameters.MaxDurationTimestamp.Value.Kind != DateTimeKind.Utc)
					{
						throw new ArgumentException("MaxDurationTimestampis not UTC");
					}

					TimeSpan allowedDuration = this.Job.OperationParameters.MaxDurationTimestamp.Value.AddMinutes(10) - DateTime.UtcNow;
					this.opTracer?.Info($"Calculated AllowedDuration: {allowedDuration}", this, nameof(this.StartSelfAbortTimer));

					if (allowedDuration.TotalMilliseconds <= 0)
					{
						this.opTracer?.Info("Controller allowed time already elapsed", this, nameof(this.StartSelfAbortTimer));
						this.Abort();
						this.opTracer?.Info("Controller self aborted", this, nameof(this.StartSelfAbortTimer));
						return;
					}

					// With AutoReset false the timer fires once, on a thread-pool thread, since no
					// synchronizing object is set.
					this.selfAbortTimer = new Timer(allowedDuration.TotalMilliseconds) { Enabled = true, AutoReset = false };
					this.selfAbortTimer.Elapsed += this.SelfAbortTimerElapsedEvent;
				}
			}
			catch (Exception ex)
			{
				this.opTracer?.Warn("Error while starting self abort timer", ex, this, nameof(this.StartSelfAbortTimer));
			}
		}
		/// <summary>
		/// Stops and disposes the timer and nulls the field, so a later call does nothing.
		/// </summary>
		private void SafeStopSelfAbortTimer()
		{
			try
			{
				if (this.selfAbortTimer != null)
				{
					if (this.selfAbortTimer.Enabled)
					{
						this.selfAbortTimer.Stop();
					}

					this.selfAbortTimer.Dispose();
					this.selfAbortTimer = null;
				}
			}
			catch (Exception ex)
			{
				this.opTracer.Warn("Error while stopping self abort timer", ex, this, nameof(this.SafeStopSelfAbortTimer));
			}
		}

		private void SafeDisposeCancellationTokenSource()
		{
			try
			{
				this.cancellationTokenSource.Dispose();
				this.cancellationTokenSource = null;
			}
			catch (Exception ex)
			{
				this.opTracer.Warn("Error while disposing cancellation token source", ex, this, nameof(this.SafeDisposeCancellationTokenSource));
			}
		}

		/// <summary>
		/// This goes through Abort, so it only sets the flag and cancels the token; the work itself
		/// still has to notice.
		/// </summary>
		private void SelfAbortTimerElapsedEvent(object sender, ElapsedEventArgs args)
		{
			try
			{
				this.opTracer?.Info("Self aborting controller", this, nameof(this.SelfAbortTimerElapsedEvent));
				this.Abort();
				this.opTracer?.Info("Controller self aborted", this, nameof(this.SelfAbortTimerElapsedEvent));
			}
			catch (Exception ex)
			{
				this.opTracer?.Warn("Unable to abort controller", ex, this, nameof(this.SelfAbortTimerElapsedEvent));
			}
		}
	}
}
