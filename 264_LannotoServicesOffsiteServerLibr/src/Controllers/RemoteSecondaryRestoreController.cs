/*
 * Runs the server side of a secondary offsite restore. The client first calls StartBusTransfer to
 * get a session key, then hands over TCP connections through SetBusTcpClient. The first connection
 * builds the temporary folder, restore logic and OffsiteRestoreBus, and prepares the backup
 * location. A state field (NotConnected, ConnectionAvailable, Connected, Finished), guarded by a
 * monitor on this instance, coordinates the worker thread, incoming connections, instruction calls
 * and the bus's reconnect callback. Finished can never be left. The first outcome to land wins
 * returnResult through CompareExchange, but a Result instruction overwrites it unconditionally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Store.Buses;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Newtonsoft.Json;
using JsonSerializer = Lannoto.Base.Utilities.DataSerializers.JsonSerializer;
using BaseOperationResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;
using SessionType = Lannoto.Store.Contracts.SessionType;
using SnapshotResult = Lannoto.Vmb.SharedContracts.Data.Controllers.SnapshotResult;

namespace Lannoto.Services.OffsiteServer.Library.Controllers
{
	/// <summary>
	/// Controller for the remote secondary restore of a vm backup
	/// </summary>
	internal class RemoteSecondaryRestoreController : BaseOperationController
		, IBusTransferOperationController
		, IInstructionOperationController
	{
		/// <summary>
		/// Created on the first incoming connection. EndDoWork disposes it only when the final
		/// result is Success.
		/// </summary>
		private IDisposableTemporaryFolderProvider temporaryFolderProvider;
		private SblAosRestoreLogic restoreLogic;
		/// <summary>
		/// Shared by the worker, instruction and cleanup paths. Most writers use CompareExchange so
		/// that only the first outcome is kept.
		/// </summary>
		private BaseOperationResult returnResult;
		/// <summary>
		/// Set once by StartBusTransfer and later handed to the bus, so StartBusTransfer must run
		/// before the first SetBusTcpClient.
		/// </summary>
		private EncryptionKey transportKey;
		private TcpClient connection;
		private OffsiteRestoreBus bus;
		/// <summary>
		/// Read and written only under lock(this). Changes go through SetState so that waiters in
		/// WaitForState are pulsed.
		/// </summary>
		private State status;

		private SecondaryRestoreServerConnector secondaryRestoreServerConnector;
		/// <summary>
		/// Counts every AcceptClientConnection call over the controller's lifetime and is never
		/// reset, including the first call made while building the bus.
		/// </summary>
		private int totalConnectionAttempts;

		/// <summary>
		/// Both option properties are resolved again from optionsManager on each access.
		/// </summary>
		private IOBSCommonOptions obsCommonOptions => optionsManager.GetOption<IOBSCommonOptions>();
		private IConcurrencyOptionsResolver concurrencyOptionsResolver => optionsManager.GetOption<IConcurrencyOptionsResolver>();

		protected readonly JsonSerializer jsonSerializer = new JsonSerializer();

		public RemoteSecondaryRestoreController(Job job, IOffsiteServerProviderFactory providerFactory, ILogProvider logger)
			: base(job, providerFactory, logger)
		{
		}

		public override IBusTransferOperationController GetBusTransferOperation()
		{
			return this;
		}

		public override IInstructionOperationController GetInstructionOperationController()
		{
			return this;
		}

		/// <summary>
		/// Must run after temporaryFolderProvider is assigned, because the restore logic is given
		/// its folder path. Progress updates from the restore logic are forwarded to
		/// SetProgressObject.
		/// </summary>
		private void InitialiseParameters()
		{
			ProgressObject = new BaseProgressObject
			{
				AllowAbort = false,
				AllowPause = false,
				ShowMarquee = true,
				CurrentOperationCode = "OFFSITERESTORE",
				CurrentSubOperationCode = "PREPARING",
				CustomerId = Job.CustomerId,
				CustomerDisplayName = Job.CustomerDisplayName
			};
			SetProgressObject(ProgressObject, false);
			restoreLogic = new SblAosRestoreLogic(Job, ProviderFactory, ProgressObject, progress => SetProgressObject(progress, false), temporaryFolderProvider.FolderPath, Logger, Cancellation);
		}

		/// <summary>
		/// Requires restoreLogic, so it runs only after InitialiseParameters.
		/// </summary>
		private void PrepareBackupLocation()
		{
			Tracer.Info("Preparing backup location...", this);
			ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(restoreLogic.Location);
			Tracer.Info("Location prepared...", this);
		}

		/// <summary>
		/// Any failure is turned into a result and an error message. The message is built only when
		/// this path is the first to set returnResult.
		/// </summary>
		protected override void StartDoWork()
		{
			Tracer.Info("StartdoWork started", this);
			ErrorMessage message = null;
			temporaryFolderProvider = null;

			StartActiveTime();
			try
			{
				MainRestoreOperations();
			}
			catch (ControllerException ex)
			{
				// If returnResult was already set, for example by a Result instruction, this
				// exception adds no error message.
				if (Interlocked.CompareExchange(ref returnResult, BuildOperationResult((BaseResult)ex.BaseResult), null) == null)
				{
					message = ex.ErrorMessage;
					message.AddTopLevelItem("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_001");
				}
			}
			catch (OperationCanceledException)
			{
				if (Interlocked.CompareExchange(ref returnResult, BuildOperationResult(BaseResult.CancelledByUser, true), null) == null)
				{
					message = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_002"), Job.ID, ErrorMessageOperationType.Cancelled, ErrorMessageSeverity.Warning, true);
				}
			}
			catch (Exception exception)
			{
				Tracer.Info("MAIN EXCEPTION IN CONTROLLER:", exception);

				if (Interlocked.CompareExchange(ref returnResult, BuildOperationResult(BaseResult.Failure), null) == null)
				{
					message = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_003", exception), Job.ID, ErrorMessageOperationType.Cancelled, ErrorMessageSeverity.Error);
				}
			}
			finally
			{
				// Null host and VM fields are replaced with empty strings before the message is
				// stored.
				if (message != null)
				{
					message.HostGuid = Job.HostId ?? "";
					message.HostName = Job.HostName ?? "";
					message.VmGuid = Job.VirtualMachineSystemId ?? "";
					message.VmName = Job.VmName ?? "";

					Tracer.Info("Adding main error message object", this);
					AddErrorMessage(message);
				}

				if (returnResult != null)
				{
					Tracer.Info("CONTROLLER RESULT = " + returnResult.JobResult, this);
				}
			}

			Tracer.Info("Exiting DoWork", this);
		}

		private void MainRestoreOperations()
		{
			Tracer.Info("Starting main operation", this);

			// WaitForState returns the current status even on timeout. So NotConnected after the
			// timeout, or Finished after a failed initialisation, both throw here and end as a
			// Failure result.
			if (WaitForState(s => s == State.Connected || s == State.Finished, obsCommonOptions.SecondaryMainOperationInitTimeout) != State.Connected)
			{
				throw new InvalidOperationException("Initialization failed");
			}

			try
			{
				Tracer.Info("Wiring SecondaryTargetRestoreProvider", this);

				// The connector depends on bus and restoreLogic, which are created in
				// SetBusTcpClient. Reaching Connected guarantees that they exist.
				secondaryRestoreServerConnector = new SecondaryRestoreServerConnector(bus, restoreLogic);
			}
			catch (Exception e)
			{
				Tracer.Fatal("Processing error", e, this);
				throw;
			}
		}

		protected override BaseOperationResult EndDoWork()
		{
			try
			{
				Tracer.Info("EndDoWork started", this);

				// Finished is set first so that threads blocked in WaitForState wake up and stop.
				// This includes the bus's reconnect callback and ProcessInstruction.
				SetState(State.Finished);

				secondaryRestoreServerConnector?.Dispose();
				secondaryRestoreServerConnector = null;

				restoreLogic?.Dispose();
				restoreLogic = null;

				// An abort adds its own message only when no other outcome has already been
				// recorded.
				if (AbortPending)
				{
					Tracer.Warn("Job was aborted", this);
					var result = BuildOperationResult(BaseResult.CancelledByUser, true);

					if (Interlocked.CompareExchange(ref returnResult, result, null) == null)
					{
						ErrorMessage abortMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_004"), Job.ID, ErrorMessageOperationType.Aborted, ErrorMessageSeverity.Error);
						AddErrorMessage(abortMessage);
					}
				}

				Tracer.Info("EndDoWork done", this);
			}
			catch (Exception exception)
			{
				ErrorMessage elonDo = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_005", exception), Job.ID, ErrorMessageOperationType.Aborted, ErrorMessageSeverity.Error);
				Tracer.Warn("Adding extra error message", this);
				AddErrorMessage(elonDo);

				// A failure during cleanup downgrades a Success result to Failure. Any other
				// existing result is kept as it is.
				if (returnResult != null && returnResult.JobResult == BaseResult.Success)
				{
					Tracer.Info("Changing result to FAILED", this);
					returnResult.JobResult = BaseResult.Failure;
				}
				else
				{
					Tracer.Info("Result already failed or null", this);
				}
			}

			Tracer.Info("Offsite Restore finalized", this);

			// The temporary folder is kept unless the job succeeded.
			if (temporaryFolderProvider != null && returnResult != null && returnResult.JobResult == BaseResult.Success)
			{
				temporaryFolderProvider.Dispose();
			}

			// When no path recorded a result, the job reports None.
			return returnResult ?? BuildOperationResult(BaseResult.None);
		}

		/// <summary>
		/// Stops the active-time clock on every call. Durations are whole seconds, truncated:
		/// OperationTime 10:00:00 and now 10:02:30.7 give TotalDuration 150.
		/// </summary>
		private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
		{
			Tracer.Debug($"Building offsite restore result", this);
			StopActiveTime();

			DateTime now = DateTime.Now;
			var controllerResult = new OffsiteCopyOperationResult
			{
				TimeEnded = now,
				TimeStarted = Job.OperationTime,
				ActiveDuration = (long)ActiveTime.TotalSeconds,
				JobResult = result,
				TotalDuration = (long)now.Subtract(Job.OperationTime).TotalSeconds,
				VssResult = SnapshotResult.None,
				HasWarnings = warningIcon
			};

			if (result == BaseResult.Success)
			{
				if (restoreLogic?.RestoreFiles != null)
				{
					controllerResult.FilesProcessedCount = restoreLogic.RestoreFiles.Length;
					// Config files count toward FilesProcessedCount and TotalSize but are excluded
					// from the original and treated sizes.
					controllerResult.OriginalSizeProcessed = restoreLogic.RestoreFiles.Where(file => !SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.DeltaSize);
					controllerResult.TreatedSizeProcessed = restoreLogic.RestoreFiles.Where(file => !SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.TransmittedSize);
					controllerResult.TotalSize = restoreLogic.RestoreFiles.Sum(file => file.FinalSize);
				}
			}

			Tracer.Info("Result", controllerResult, this);
			return controllerResult;
		}

		public StartBusTransferResponse StartBusTransfer()
		{
			Tracer.Info($"Initializing bus transfer", this);

			// A second call throws, so each controller issues exactly one session key.
			if (transportKey != null)
			{
				throw new InvalidOperationException("Key already initialized");
			}

			transportKey = EncryptionKey.Create(EncryptionAlgorithm.AES256, null);
			transportKey.ZeroIv();

			return new StartBusTransferResponse
			{
				SessionEncryptionKey = transportKey.Key
			};
		}

		/// <summary>
		/// Each call replaces any earlier connection. Only the first call, while bus is null,
		/// builds the restore pipeline. Failures are logged and not rethrown.
		/// </summary>
		public void SetBusTcpClient(TcpClient tcpClient)
		{
			try
			{
				Tracer.Info($"Opening bus connection", this);

				lock (this)
				{
					// Drops the previous connection and sets NotConnected, unless the state is
					// already Finished.
					DisposeConnection(false);

					// Once the operation is Finished, new connections are closed instead of being
					// used.
					if (status == State.Finished)
					{
						Tracer.Info($"Closing incoming connection as the operation is ending", this);
						tcpClient.Dispose();
						return;
					}

					connection = tcpClient;
					SetState(State.ConnectionAvailable);

					if (bus == null)
					{
						temporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp);
						InitialiseParameters();
						var concurrencyConfig = concurrencyOptionsResolver.Resolve(SessionType.SecondaryRestore, restoreLogic.Location.ToSblBackupLocation());
						// The first stream comes from an immediate AcceptClientConnection call.
						// Because status is ConnectionAvailable, its wait returns at once and the
						// state becomes Connected; the lock is re-entrant, so the nested lock is
						// fine. The same method is passed as the bus's reconnect callback.
						bus = new OffsiteRestoreBus(AcceptClientConnection(), concurrencyConfig.BufferDegreeOfParallelism, transportKey, AcceptClientConnection, obsCommonOptions.BusMaxPayloadSize);
						Tracer.Info($"Bus connection opened", this);

						PrepareBackupLocation();
						Tracer.Info($"Secondary restore initialization succeeded", this);
					}
				}
			}
			catch (Exception exception)
			{
				// Finished makes MainRestoreOperations and ProcessInstruction stop waiting and
				// throw "Initialization failed".
				SetState(State.Finished);
				Tracer.Info("Secondary restore initialization failed", exception, this);
			}
		}

		/// <summary>
		/// Called by the bus on each (re)connect. Monitor.Wait inside WaitForState releases the
		/// lock, which lets SetBusTcpClient deliver a new connection. With
		/// MaxFailedConnectionAttempts = 3, calls 1 and 2 may wait for a connection and call 3
		/// falls into the else branch.
		/// </summary>
		private Stream AcceptClientConnection()
		{
			lock (this)
			{
				totalConnectionAttempts++;

				if (totalConnectionAttempts < obsCommonOptions.MaxFailedConnectionAttempts)
				{
					Tracer.Info($"Accepting client connection (attempt {totalConnectionAttempts})", this);
					// Closes the current connection only if it is Connected. A freshly delivered
					// ConnectionAvailable connection is kept.
					DisposeConnection(true);

					var deadline = new Deadline(obsCommonOptions.ConsecutiveFailedConnectionAttemptsTimeout);
					Tracer.Info($"Waiting for client connection", this);
					var waitResult = WaitForState(s => s == State.ConnectionAvailable || s == State.Finished, deadline);

					// Returning null while ending tells the bus that there is no new stream.
					if (waitResult == State.Finished)
					{
						Tracer.Info($"Operation is ending, cannot reconnect", this);
						return null;
					}

					// Each attempt waits at most ConsecutiveFailedConnectionAttemptsTimeout.
					if (waitResult != State.ConnectionAvailable)
					{
						Tracer.Info($"Timed out waiting for incoming connection", this);
						throw new Exception("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_001");
					}

					Tracer.Info($"Client connection accepted", this);
					SetState(State.Connected);
					return connection.GetStream();
				}
				else
				{
					// Past the attempt limit, the method throws only when the operation is still
					// running; otherwise it returns null.
					if (status == State.Finished)
					{
						Tracer.Error($"Too many failed connection attempts and operation is ending, cannot reconnect", this);
					}
					else
					{
						Tracer.Error($"Too many failed connection attempts", this);
						throw new Exception("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_001");
					}
				}

				return null;
			}
		}

		/// <summary>
		/// The client is detached under the lock but disposed outside it, so a slow close does not
		/// block state waiters.
		/// </summary>
		private void DisposeConnection(bool onlyIfConnected)
		{
			TcpClient close = null;

			lock (this)
			{
				// With onlyIfConnected, a connection that is available but not yet accepted is
				// left untouched.
				if (!onlyIfConnected || status == State.Connected)
				{
					close = connection;
					connection = null;
					SetState(State.NotConnected);
				}
			}

			if (close != null)
			{
				Tracer.Info($"Closing connection", this);
				close.Dispose();
				Tracer.Info($"Connection closed", this);
			}
		}

		/// <summary>
		/// Interlocked.Exchange hands the bus to only one caller, so concurrent or repeated calls
		/// dispose it once.
		/// </summary>
		public void EndBusTransfer()
		{
			SetState(State.Finished);

			OffsiteRestoreBus bus = Interlocked.Exchange(ref this.bus, null);
			if (bus != null)
			{
				bus.Dispose();
			}

			DisposeConnection(false);
		}

		/// <summary>
		/// Synchronous only. Like the main operation, it blocks until the bus is Connected and
		/// throws if initialisation ends first.
		/// </summary>
		public InstructionResponse ProcessInstruction(Instruction instruction, bool @async)
		{
			if (@async) throw new NotSupportedException("async");

			Tracer.Info($"Processing instruction {instruction.InstructionType}", this);

			if (WaitForState(s => s == State.Connected || s == State.Finished, obsCommonOptions.SecondaryMainOperationInitTimeout) != State.Connected)
			{
				throw new InvalidOperationException("Initialization failed");
			}

			switch (instruction.InstructionType)
			{
				case InstructionType.RestoreData:
					return new InstructionResponse
					{
						InstructionResponseType = InstructionType.RestoreData,
						InstructionResponseJsonPayload = jsonSerializer.Serialize(restoreLogic.GetRestoreData())
					};

				case InstructionType.Result:
					var instructionResult = jsonSerializer.Deserialize<BaseOperationResult>(instruction.InstructionJsonPayload);
					// The client's result replaces whatever was recorded. EndDoWork can still
					// change Success to Failure if cleanup throws.
					Interlocked.Exchange(ref returnResult, instructionResult);

					if (instructionResult.JobResult != BaseResult.Success)
					{
						ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SECONDARYOFFSITERESTORECONTROLLER_007"), Job.ID, ErrorMessageOperationType.Cancelled, ErrorMessageSeverity.Error);
						Tracer.Info($"Adding error message retrieved from client", this);
						AddErrorMessage(errorMessage);
					}
					return new InstructionResponse
					{
						InstructionResponseType = InstructionType.Result
					};

				case InstructionType.BusinessLoadWeb:
					throw new NotSupportedException($"Instruction: {InstructionType.BusinessLoadWeb}");

				case InstructionType.GetEntityConfig:
					// The payload is the config id itself and is passed to GetEntityConfig as a
					// raw string.
					if (string.IsNullOrEmpty(instruction.InstructionJsonPayload))
					{
						throw new ArgumentNullException($"{nameof(instruction.InstructionJsonPayload)} should contain the cfgId");
					}

					return new InstructionResponse
					{
						InstructionResponseType = InstructionType.GetEntityConfig,
						InstructionResponseJsonPayload = jsonSerializer.Serialize(restoreLogic.GetEntityConfig(instruction.InstructionJsonPayload))
					};

				default:
					throw new NotSupportedException();
			}
		}

		/// <summary>
		/// oldState, when given, makes this a compare-and-set. No change is made from Finished or
		/// to the same state. PulseAll wakes every WaitForState caller so it can recheck its
		/// predicate.
		/// </summary>
		private void SetState(State newState, State? oldState = null)
		{
			lock (this)
			{
				if ((oldState == null || oldState.Value == status) &&
					(status != State.Finished) &&
					(newState != status))
				{
					Tracer.Info($"Switching state from {status} to {newState}", this);
					status = newState;
					Monitor.PulseAll(this);
				}
			}
		}

		/// <summary>
		/// Re-checks the predicate after each wake-up until it matches or the deadline expires. The
		/// caller must compare the returned state, because a timeout also returns the current
		/// status.
		/// </summary>
		private State WaitForState(Func<State, bool> predicate, Deadline deadline)
		{
			lock (this)
			{
				do
				{
					if (predicate(status))
					{
						return status;
					}

					Tracer.Info($"Waiting to reach the desired state from {status}", this);
				}
				while (!deadline.Expired && Monitor.Wait(this, deadline));

				return status;
			}
		}

		/// <summary>
		/// Connections move from ConnectionAvailable to Connected when accepted and back to
		/// NotConnected when closed. Finished is terminal.
		/// </summary>
		private enum State
		{
			NotConnected,
			ConnectionAvailable,
			Connected,
			Finished,
		}
	}
}
