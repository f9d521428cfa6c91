/*
 * Runs one seed import job, which copies the newest successful backup of a machine from a source
 * backup location onto a replication target. StartDoWork drives the steps in order: it reads the
 * job parameters and derives the encryption key, then scans every realm at the source for the
 * newest successful backup, then downloads its mapping file and hands a restore session to the
 * seed import provider. While that runs, a 20-second timer turns the replication target manager's
 * progress into this job's progress object, and ProcessInstruction returns that progress to the
 * caller on request. A keep-alive timer kills and ends the job when no client keep-alive arrives
 * within the deaf timeout. EndDoWork waits for StartDoWork's finally block to set
 * mainSeedImportOperationFinished, then returns the stored result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Providers.Replication.Providers.Target.Base;
using Lannoto.Resources.Strings;
using Lannoto.Services.OffsiteServer.Library.Providers;
using Lannoto.Store.Contracts;
using Lannoto.Store.Ground.Providers;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using DataTransferConstants = Lannoto.Contracts.Data.DataTransfer.Constants;
using BaseOperationResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;
using SessionType = Lannoto.Store.Contracts.SessionType;
using SnapshotResult = Lannoto.Vmb.SharedContracts.Data.Controllers.SnapshotResult;

namespace Lannoto.Services.OffsiteServer.Library.Controllers
{
	/// <summary>
	/// Main controller for seed import operations.
	/// Seed import operations are used to migrate backup data from a VM
	/// stored at a source location to a replication target.
	/// The replication target will have to have a "blank" VM corresponding to the source VM.
	/// The seed import operation will import the backup chain onto the VM at the
	/// replication target location and mark it as the replica of the source VM.
	/// </summary>
	internal class RemoteSecondaryReplicationSeedImportController
		: BaseOperationController
		, IInstructionOperationController
		, IKeepAliveOperationController
	{
		#region Fields
		/// <summary>
		/// Reads the JSON payload of incoming progress instructions and writes the JSON reply.
		/// </summary>
		private readonly JsonSerializer jsonSerializer = new JsonSerializer();

		/// <summary>
		/// Built in InitialiseParameters from the job's key. Every store session and the seed
		/// import itself use this key.
		/// </summary>
		private EncryptionKey encryptionKey = null;
		private readonly Telemetry telemetry = new Telemetry();

		private IDisposableTemporaryFolderProvider temporaryFolderProvider = null;

		/// <summary>
		/// Both option properties call the options manager on every access, so each read gets the
		/// current option value.
		/// </summary>
		private IReplicationControllerOptions replicationControllerOptions => optionsManager.GetOption<IReplicationControllerOptions>();
		private Lannoto.Store.Contracts.OptionSupport.IOBSCommonOptions obsCommonOptions => this.optionsManager.GetOption<Lannoto.Store.Contracts.OptionSupport.IOBSCommonOptions>();

		private BackupLocation seedImportBackupLocation = null;
		private Lannoto.Store.Contracts.Locations.BackupLocation sblSeedImportBackupLocation = null;

		/// <summary>
		/// realmId and RestoreFileList are only set together with latestBackupHistoryEntry, so all
		/// three always describe the same backup.
		/// </summary>
		private Guid realmId = default(Guid);
		private List<Vmb.SharedContracts.Data.BackupData.BackupFile> RestoreFileList = default(List<Vmb.SharedContracts.Data.BackupData.BackupFile>);
		private RealmSelector partialTargetRealmSelector = null;

		private Lannoto.Vmb.SharedContracts.Data.BackupData.BackupHistory latestBackupHistoryEntry = null;
		/// <summary>
		/// Hash supplied with the job. It is compared, ignoring case, with the ECHash recorded on
		/// the chosen backup.
		/// </summary>
		private string ecHash = null;

		private OffsiteReplicationImportParameters replicationImportParameters = null;
		private Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult returnResult = null;

		/// <summary>
		/// Timer and timestamp for the keep-alive check. HandleKeepAliveFromClient refreshes the
		/// timestamp and KeepAliveTimerElapsedEvent reads it.
		/// </summary>
		private Timer keepAliveTimer = null;
		private DateTime lastWcfKeepAliveReceived = default(DateTime);

		protected readonly Inception inception = null;

		/// <summary>
		/// Set only in the innermost finally of StartDoWork. EndDoWork polls it, and progress
		/// replies report it as Finished.
		/// </summary>
		private bool mainSeedImportOperationFinished = false;

		/// <summary>
		/// Set when the keep-alive check kills the job. A run that then completes without an
		/// exception is still reported as Error.
		/// </summary>
		private bool operationKilledFromController = false;
		private ErrorMessage mainErrorMessage = null;

		private ReplicationTargetManager replicationTargetManager = null;
		private IReplicationSeedImport seedImportProvider = null;
		private RealmSelector TargetRealmSelector;
		/// <summary>
		/// Re-entry guard for ProgressTimerDoWork, so a tick is skipped while the previous one is
		/// still running.
		/// </summary>
		private bool progressTimerRunning = false;
		private SblStoreServiceDetails storeServiceDetails= null;
		#endregion

		#region Constructor
		public RemoteSecondaryReplicationSeedImportController(
			Vmb.SharedContracts.Data.Jobs.Job job
			, IOffsiteServerProviderFactory providerFactory
			, ILogProvider logger
			)
			: base(
				  job
				  , providerFactory
				  , logger
			)
		{
			// Every store session, realm enumeration, query and restore in this controller is
			// opened through this object.
			this.inception = Lannoto.Providers.SblStore.SblStoreHelper.GetInception();
			// Registers this instance as its own keep-alive handler, so the base class routes
			// Start and client keep-alives here.
			KeepAliveOperationController = this;
		}
		#endregion
		#region Public Functions

		public override IInstructionOperationController GetInstructionOperationController()
		{
			// The controller answers its own instructions through ProcessInstruction.
			return this;
		}

		#endregion

		#region Private Functions
		/// <summary>
		/// Callback to handle operation kill requests 
		/// </summary>
		private void KillOperationFromController()
		{
			// Called only from the keep-alive check. An abort failure is only logged, and the kill
			// flag is set either way, so the final result is Error even if the provider keeps
			// running.
			Tracer.Info("Killing operation", this, nameof(KillOperationFromController));
			try
			{
				seedImportProvider?.Abort();
			}
			catch (Exception abortEx)
			{
				Tracer.Warn("Failed to abort seed import backup provider", abortEx, this, nameof(KillOperationFromController));
			}
			operationKilledFromController = true;
			Tracer.Info("Killed operation", this, nameof(KillOperationFromController));
		}

		private void InitialiseParameters()
		{
			Tracer.Info("Initializing parameters", this, nameof(InitialiseParameters));
			// Preconditions: parameters must be present, and their runtime type must be exactly
			// OffsiteReplicationImportParameters, because a derived type fails the GetType
			// comparison.
			if (this.Job.OperationParameters == null)
			{
				throw new ArgumentNullException("Job", "BaseOperationParameters are not set to an instance");
			}

			if (this.Job.OperationParameters.GetType() != typeof(OffsiteReplicationImportParameters))
			{
				throw new InvalidCastException("BaseOperationParameters are not of type BackupParameters");
			}

			this.replicationImportParameters = this.Job.OperationParameters as OffsiteReplicationImportParameters;

			if (this.replicationImportParameters != null)
			{
				seedImportBackupLocation = replicationImportParameters.SourceBackupLocation;
				partialTargetRealmSelector = replicationImportParameters.PartialTargetRealmSelector;
				Tracer.Info("Updating realm selector to OBS", this, nameof(InitialiseParameters));
				// The realm selector's partition is decoded, its CustomerId is replaced with the
				// job entity's customer, and the partition is written back, so the selector points
				// at this customer's data.
				partialTargetRealmSelector.UpdateRealmSelectorToAos();
				partialTargetRealmSelector.EntityType = Job.Entity.EntityType;
				partialTargetRealmSelector.UpdateRealmSelectorToAos();

				Partition newPartition = partialTargetRealmSelector.GetDecodedPartition();


				// Only virtual and physical machine entities carry a CustomerId here. Any other
				// entity type stops the job before any location work starts.
				if (this.Job.Entity is VirtualMachineIdentifier vmIdentifier)
				{
					newPartition.CustomerId = vmIdentifier.CustomerId;
				}
				else if (this.Job.Entity is PhysicalMachineIdentifier physicalMachineId)
				{
					newPartition.CustomerId = physicalMachineId.CustomerId;
				}
				else
				{
					throw new NotSupportedException($"{this.Job.Entity.EntityType} is not yet supported");
				}

				partialTargetRealmSelector.Partition = newPartition;

				Tracer.Info("Partial realm selector to OBS updated", partialTargetRealmSelector, this, nameof(InitialiseParameters));

				// Must run before InitialiseLocations, because SetSourceLocationDetails and
				// MainSeedImportOperation read storeServiceDetails.InstallationId and Address from
				// this result.
				InitialiseDedupServiceDetails();

				Tracer.Verbose("Encryption Hash Prepared", this, nameof(InitialiseParameters));
				ecHash = this.replicationImportParameters.EcHash;
				// Derives the AES key from the job's key, the dedup pepper constant and the
				// iteration count 100000. The same key object is passed to every session
				// descriptor later on.
				this.encryptionKey = EncryptionKey.Create(EncryptionAlgorithm.AesManaged, replicationImportParameters.Key, DataTransferConstants.DedupPwdPepper, 100000);

				Tracer.Info("Source Display Name: " + this.Job.CustomerDisplayName, this, nameof(InitialiseParameters));
				Tracer.Info("Target Display Name: " + this.replicationImportParameters.ReplicationTargetCustomerDisplayName, this, nameof(InitialiseParameters));
			}

			// Created outside the parameter check, so a temporary folder exists for every run that
			// gets this far. It holds the downloaded backup data database and the mapping file.
			this.temporaryFolderProvider = this.ProviderFactory.GetIDisposableTempFolderProvider(this.Logger, FileAndFolderNames.DataTransferTemp, string.Empty);
			Tracer.Info("Using temporary folder: " + this.temporaryFolderProvider.FolderPath, this, nameof(InitialiseParameters));
		}

		protected void InitialiseDedupServiceDetails()
		{
			Tracer.Info("Initializing store service details", this, nameof(InitialiseDedupServiceDetails));
			// A null result is only logged here. Later steps dereference this object, so a null
			// value ends the job through StartDoWork's general error branch.
			this.storeServiceDetails = this.ProviderFactory.StoreServiceProvider.GetStoreServiceDetails();
			if (this.storeServiceDetails == null)
			{
				Tracer.Info("No store service details provided", this, nameof(InitialiseDedupServiceDetails));
			}
			else
			{
				Tracer.Info("Store Service details provided", this, nameof(InitialiseDedupServiceDetails));
				Tracer.Info("ID:      " + storeServiceDetails.InstallationId.ToString(), this, nameof(InitialiseDedupServiceDetails));
				Tracer.Info("Address: " + storeServiceDetails.Address, this, nameof(InitialiseDedupServiceDetails));
			}
		}

		private void InitialiseLocations()
		{
			Tracer.Info($"Preparing backup location. Identified seed import location {this.seedImportBackupLocation}", this, nameof(InitialiseLocations));

			// The location pool must prepare the source location before SetSourceLocationDetails
			// opens store sessions on it.
			this.ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(seedImportBackupLocation);

			Tracer.Info("Location prepared...", this, nameof(InitialiseLocations));

			SetSourceLocationDetails();
		}

		private void GetLatestBackupEntry(IStoreQueryOperation storeQueryOperation, RealmDetails realmDetails)
		{
			// Copies the entity's backup data database for this realm into the temporary folder,
			// reads it there and deletes it again, so each realm's copy is removed before the next
			// realm is read.
			var backupHistoryProviderR = this.ProviderFactory.GetIBackupHistoryManagerInstanceSbl(
				storeQueryOperation,
				Job.Entity,
				temporaryFolderProvider.FolderPath,
				ProviderFactory.BackupPathProviderV7.BackupDataDbFileName,
				Cancellation
			);

			var backupHistoryProvider = backupHistoryProviderR;

			backupHistoryProvider.GetOrCreateBackupData(this.Cancellation, false, true);

			// Asks for at most one successful entry among the listed history types, newest first.
			// The null element also admits entries with no history type.
			var latestHistoryEntry = backupHistoryProvider.GetLatestHistoryEntries(1, BaseResult.Success, true, new CdpBackupHistoryType?[] {
					CdpBackupHistoryType.HistoryBackup,
					CdpBackupHistoryType.ConsolidatedHistoryBackup,
					CdpBackupHistoryType.PointInTimeConsolidatedHistoryBackup,
					null
				},
				Sorting.Descending
			).FirstOrDefault();

			if (latestHistoryEntry != null)
			{
				Tracer.Info("Latest backup for this realm: " + latestHistoryEntry.VersionTimestamp.ToLongDateString() + " " + latestHistoryEntry.VersionTimestamp.ToLongTimeString(), this, nameof(GetLatestBackupEntry));
			}

			// Keeps the newer of this realm's entry and the best found so far. Example: realm A
			// gives 09:00, realm B gives 11:00, so B's entry, its realm ID and its restore file
			// list win. An equal timestamp keeps the earlier realm.
			if (latestHistoryEntry != null && (latestBackupHistoryEntry == null || latestBackupHistoryEntry.VersionTimestamp.CompareTo(latestHistoryEntry.VersionTimestamp) < 0))
			{
				Tracer.Info("Setting as latest available", this, nameof(GetLatestBackupEntry));
				latestBackupHistoryEntry = latestHistoryEntry;
				realmId = realmDetails.RealmId;
				RestoreFileList = backupHistoryProvider.GetRestoreFileList(latestHistoryEntry).ToList();
			}

			backupHistoryProvider.DeleteBackupDataFromTemp();

			// This method runs once per realm that holds the entity, so this returns when no
			// realm checked so far has given a successful backup; the caller reports the error
			// after every realm has been checked.
			if (latestBackupHistoryEntry == null)
			{
				Tracer.Info("No recorded successful backups found so far in the backup history", this, nameof(GetLatestBackupEntry));
				return;
			}

			Tracer.Info("Checking encryption key hash", this, nameof(GetLatestBackupEntry));
			// Once a best entry exists, it is compared against the job's hash after each realm is
			// checked. A mismatch stops the whole job, even when a different realm's entry could
			// have matched.
			if (!latestBackupHistoryEntry.ECHash.Equals(ecHash, StringComparison.OrdinalIgnoreCase))
			{
				Tracer.Error("EC Hash mismatch detected", this, nameof(GetLatestBackupEntry));
				throw new Exception("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_003");
			}

			// Marks the timestamp as UTC without shifting its value, because the restore and the
			// mapping download both use this exact timestamp.
			this.latestBackupHistoryEntry.VersionTimestamp = DateTime.SpecifyKind(this.latestBackupHistoryEntry.VersionTimestamp, DateTimeKind.Utc);

			Tracer.Info($"{"Realm ID with latest local version: "}{this.realmId}", this, nameof(GetLatestBackupEntry));
			Tracer.Info("Latest Local Version: " + latestBackupHistoryEntry.VersionTimestamp.ToString(), this, nameof(GetLatestBackupEntry));
		}

		private void SetSourceLocationDetails()
		{
			// Builds an uncompressed selector for the store installation and copies the encryption
			// and partition data from the adjusted partial selector.
			this.TargetRealmSelector = new Lannoto.Store.Contracts.RealmSelector()
			{
				InstallationId = this.storeServiceDetails.InstallationId,
				Compression = Lannoto.Common.Compression.CompressionAlgorithm.None,
				EncryptionAlgo = this.partialTargetRealmSelector.EncryptionAlgo,
				KeyCheckValue = this.partialTargetRealmSelector.KeyCheckValue,
				EncodedPartition = this.partialTargetRealmSelector.EncodedPartition
			};

			this.sblSeedImportBackupLocation = Lannoto.Providers.SblStore.Mappers.BackupLocationMapper.ToSblBackupLocation(this.seedImportBackupLocation);

			var backupLocationOperationDescriptor = new LocationOperationDescriptor(
				this.JobId,
				this.Job.StoreAuthToken,
				this.Job.OperationTimeUtc,
				SessionType.ReadLocation,
				this.sblSeedImportBackupLocation,
				"VMB9",
				encryptionKey,
				false,
				false,
				this.storeServiceDetails.Address
			);

			// The location management session stays open while realms are enumerated, and each
			// realm gets its own read-only query operation, which is disposed before the next
			// realm.
			using (this.inception.StartBackupLocationManagementSession(
				backupLocationOperationDescriptor,
				this.Cancellation
			))
			{
				using (var realmEnumerationProvider = this.inception.CreateRealmEnumerationProvider())
				{
					var realms = realmEnumerationProvider.Component.GetRealmsDetails(this.storeServiceDetails.InstallationId);
					foreach (var realmDetails in realms)
					{
						var realmOperationDescriptor = new RealmSessionOperationDescriptor(
							this.JobId,
							this.Job.StoreAuthToken,
							this.Job.OperationTimeUtc,
							SessionType.ReadRealm,
							this.sblSeedImportBackupLocation,
							realmDetails.RealmId,
							EntityIdentifier.EntityTypes.Unknown,
							"VMB9",
							encryptionKey,
							false,
							false,
							this.storeServiceDetails.Address
						);

						using (var storeQueryOperation = this.inception.CreateStoreQueryOperation(realmOperationDescriptor, this.Cancellation))
						{
							var storeQueryOperationInstance = storeQueryOperation.Component;
							// Realms that do not hold the job's machine are skipped.
							// GetLatestBackupEntry runs only for realms that do.
							if (storeQueryOperationInstance.EntityExists(this.Job.VirtualMachine))
							{
								GetLatestBackupEntry(storeQueryOperationInstance, realmDetails);
							}
						}
					}
				}
			}

			// Check if no backups were found in any realm
			if (latestBackupHistoryEntry == null)
			{
				Tracer.Error("Cannot perform seed import since there aren't any recorded successful backups in the backup history", this, nameof(SetSourceLocationDetails));
				throw new Exception("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_002");
			}
		}

		/// <summary>
		/// BuildOperationResult - Builds a ReplicationSeedImportOperationResult from the base and setting the relevant fields
		/// </summary>
		/// <param name="result">BaseResult</param>
		/// <param name="warningIcon">bool</param>
		/// <returns>BaseOperationResult</returns>
		private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
		{
			// Stops the active-time counter before reading it, so the active duration stops at the
			// moment the result is built.
			Tracer.Info($"{"Building offsite backup result: "}{result.ToString()}", this, nameof(BuildOperationResult));
			StopActiveTime();
			var endTime = DateTime.Now;

			// Both durations are whole seconds, with fractions cut off. Example: an operation
			// started at 10:00:00 that ends at 10:05:30.7 has a TotalDuration of 330. VssResult is
			// always reported as Success.
			return new ReplicationSeedImportOperationResult()
			{
				TimeEnded = endTime,
				TimeStarted = Job.OperationTime,
				ActiveDuration = (long)ActiveTime.TotalSeconds,
				JobResult = result,
				TotalDuration = (long)(endTime.Subtract(Job.OperationTime).TotalSeconds),
				VssResult = SnapshotResult.Success,
				HasWarnings = warningIcon
			};
		}
		private ErrorMessage GetOperationCancelledMessage()
		{
			// Informational error message used when the job ends with OperationCanceledException.
			return ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_004"), Job.ID, ErrorMessageOperationType.Replication, ErrorMessageSeverity.Information, true);
		}

		public InstructionResponse ProcessInstruction(Instruction instruction, bool async)
		{
			// Only synchronous handling is accepted, and the only instruction type handled is
			// GetReplicationSeedProgress. Anything else throws NotSupportedException.
			if (async)
			{
				throw new NotSupportedException(nameof(async));
			}

			if (InstructionType.GetReplicationSeedProgress == instruction.InstructionType)
			{
				RemoteSecondaryReplicationSeedImportProgressRequest request = this.jsonSerializer.Deserialize<RemoteSecondaryReplicationSeedImportProgressRequest>(instruction.InstructionJsonPayload);
				// An abort request only signals the provider. The job's result is decided later by
				// how PerformSeedImport returns.
				if (request.abort == true)
				{
					Tracer.Info("Signaling abort", this, nameof(ProcessInstruction));
					seedImportProvider?.Abort();
				}

				// The progress object is cloned so the reply has one consistent set of values
				// while the timer keeps updating the live object.
				var progress = ProgressObject.Clone();
				var returnObject = new RemoteSecondaryReplicationSeedImportProgressReturn()
				{
					Finished = this.mainSeedImportOperationFinished,
					ErrorMessage = this.mainErrorMessage,
					ProgressCode = progress.CurrentSubOperationCode,
					ProgressCurrent = progress.Current,
					ProgressTotal = progress.Total
				};

				return new InstructionResponse()
				{
					InstructionResponseType = InstructionType.GetReplicationSeedProgress,
					InstructionResponseJsonPayload = this.jsonSerializer.Serialize(returnObject, false)
				};
			}
			else
			{
				throw new NotSupportedException();
			}
		}

		#endregion
		#region Override Functions

		protected override void StartDoWork()
		{
			StartActiveTime();
			// Held outside the try so the trace region can be disposed in the finally, even when
			// setup throws.
			IDisposable parentRegion = null;
			try
			{
				parentRegion = Tracer.Region($"Replication Seed Import Controller: Virtual Machine = {this.Job.VirtualMachineSystemId} ({this.Job.VmName})", this, nameof(StartDoWork));

				//initialize progress object
				this.ProgressObject = new BaseProgressObject()
				{
					AllowAbort = false,
					AllowPause = false,
					ShowMarquee = true,
					CurrentOperationCode = "REPLICATIONIMPORT",
					CurrentSubOperationCode = "PREPARING",
					CustomerId = this.Job.CustomerId,
					CustomerDisplayName = this.Job.CustomerDisplayName,
					Visible = false
				};

				this.SetProgressObject(ProgressObject);

				// Created before any step that can throw, so the finally block always has a
				// provider to dispose.
				this.seedImportProvider = new SeedImportProvider();

				//Initialize Parameters
				InitialiseParameters();

				//Prepare Locations
				InitialiseLocations();

				Tracer.Info("Preparing backup", this, nameof(StartDoWork));

				//Pre seed import operations
				PreSeedImportOperations();

				//Main Operation
				MainSeedImportOperation();

				//Post seed import operations
				PostSeedImportOperations();

				Tracer.Info("VM " + this.Job.VmName + " seed import done", this, nameof(StartDoWork));
				// A kill from the keep-alive check does not throw, so this flag alone turns an
				// otherwise normal return into Error.
				returnResult = (this.operationKilledFromController ? BuildOperationResult(BaseResult.Error, this.WarningIcon) : BuildOperationResult(BaseResult.Success, this.WarningIcon));
			}
			catch (Exception ex)
			{
				// Unwraps the exception before sorting it, so a wrapped cancellation or controller
				// error still reaches its own branch.
				var exceptionCaught = WrappedException.Unwrap(ex);

				Tracer.Error("MAIN EXCEPTION IN CONTROLLER", exceptionCaught, this, nameof(StartDoWork));

				if (exceptionCaught is System.OperationCanceledException)
				{
					mainErrorMessage = GetOperationCancelledMessage();
					returnResult = BuildOperationResult(BaseResult.Cancelled, warningIcon: true);
				}
				else if (exceptionCaught is ControllerException)
				{
					mainErrorMessage = ((ControllerException)exceptionCaught).ErrorMessage;
					mainErrorMessage.AddTopLevelItem("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_005");
					// Controller errors keep their own message with a top-level item added, and
					// their own result code. Any other exception is wrapped and reported as Error.
					returnResult = BuildOperationResult((BaseResult)((ControllerException)exceptionCaught).BaseResult);
				}
				else
				{
					mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_006", exceptionCaught), Job.ID, ErrorMessageOperationType.Replication);
					returnResult = BuildOperationResult(BaseResult.Error);
				}
			}
			finally
			{
				try
				{
					// Adds host and VM identity to whichever error message the catch produced. It
					// is null on success.
					if (mainErrorMessage != null)
					{
						mainErrorMessage.HostGuid = this.Job.HostId ?? string.Empty;
						mainErrorMessage.HostName = this.Job.HostName ?? string.Empty;
						mainErrorMessage.VmGuid = this.Job.VirtualMachineSystemId ?? string.Empty;
						mainErrorMessage.VmName = this.Job.VmName ?? string.Empty;
						Tracer.Error("MAIN EXCEPTION: Adding main error message object:", this, nameof(StartDoWork));
					}

					ProgressObject.CurrentSubOperationCode = "COMPLETED";
					this.SetProgressObject(ProgressObject);
				}
				catch (Exception ex2)
				{
					Tracer.Warn("Error message encountered in finally block", ex2, this, nameof(StartDoWork));
				}
				finally
				{
					// Kept in an inner finally, so the provider is disposed and the finished flag
					// is set even if progress reporting fails. Without the flag, EndDoWork would
					// wait for its full timeout.
					seedImportProvider?.Dispose();
					mainSeedImportOperationFinished = true;
					parentRegion?.Dispose();
					if (returnResult != null)
					{
						Tracer.Info("CONTROLLER RESULT = " + returnResult.JobResult.ToString(), this, nameof(StartDoWork));
					}
				}
			}

			Tracer.Info("Exiting DoWork", this, nameof(StartDoWork));
		}
		private void PreSeedImportOperations()
		{
			Tracer.Info($"{"Started "}{nameof(PreSeedImportOperations)}", this, nameof(PreSeedImportOperations));

			// Switches the displayed step to CONNECTING and clears the total. No store work is
			// done here.
			ProgressObject.CurrentSubOperationCode = "CONNECTING";
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;
			ProgressObject.Total = 0;
			this.SetProgressObject(ProgressObject);

			Tracer.Info($"{nameof(PreSeedImportOperations)}{" Completed"}", this, nameof(PreSeedImportOperations));
		}
		private void PostSeedImportOperations()
		{
			Tracer.Info($"{"Started "}{nameof(PostSeedImportOperations)}", this, nameof(PostSeedImportOperations));

			// Resets the file and byte totals so the final COMPLETING step shows no stale counts
			// from the transfer.
			ProgressObject.CurrentSubOperationCode = "COMPLETING";
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;
			ProgressObject.FileTotal = 0;
			ProgressObject.Total = 0;
			this.SetProgressObject(ProgressObject);

			Tracer.Info($"{nameof(PostSeedImportOperations)}{" Completed"}", this, nameof(PostSeedImportOperations));
		}
		private void MainSeedImportOperation()
		{
			Tracer.Info("Starting main operation", this, nameof(MainSeedImportOperation));

			Timer timer = null;

			try
			{
				// Restores the entity at the chosen backup's timestamp, with restore mapping
				// enabled.
				RestoreOperationDescriptor restoreOperationDescriptor = new RestoreOperationDescriptor(
					  this.JobId,
					  this.Job.StoreAuthToken,
					  this.Job.OperationTimeUtc,
					  this.Job.Entity,
					  this.latestBackupHistoryEntry.VersionTimestamp,
					  true, // Restore mapping
					  this.storeServiceDetails.Address
				  );

				// Opens a read session on the realm that held the newest backup, which
				// GetLatestBackupEntry stored in realmId.
				var entitySessionOperationDescriptor =
				new EntitySessionOperationDescriptor(this.JobId, this.Job.StoreAuthToken, this.Job.OperationTimeUtc, this.sblSeedImportBackupLocation, this.realmId, this.Job.Entity, "VMB9", SessionType.Read, this.encryptionKey, false, false, storeServiceDetails.Address);
				// The query operation, entity session and restore session are disposed in reverse
				// order once the seed import returns or throws.
				using (
					var storeQueryOperation = this.inception.CreateStoreQueryOperation(entitySessionOperationDescriptor, this.Cancellation)
				)
				using (
				   this.inception.StartEntitySession(
				   entitySessionOperationDescriptor,
				   this.Cancellation
				 )
				)
				using (var restoreOperation = inception.CreateStoreRestoreSession(restoreOperationDescriptor))
				{
					var restoreSession = restoreOperation.Component;
					// Both of these read latestBackupHistoryEntry, and the descriptors also read
					// RestoreFileList, so they depend on the realm scan.
					var replicationDescriptors = GetReplicationDescriptors();
					var sessionDetails = GetStartSessionDetails();
					ProgressObject.CurrentSubOperationCode = "MIGRATING";
					ProgressObject.ShowMarquee = true;
					ProgressObject.AllowAbort = false;

					this.SetProgressObject(ProgressObject);

					replicationTargetManager = ReplicationTargetManager.GetInstance(this.ProviderFactory);

					// First tick and every later tick come 20 seconds apart. The timer is disposed
					// in the outer finally, whatever the outcome.
					timer = new Timer(
						new TimerCallback(ProgressTimerDoWork),
						null,
						TimeSpan.FromSeconds(20),
						TimeSpan.FromSeconds(20)
					);
					// The mapping file is named from the entity and the version timestamp, and
					// flagged as uncompressed and milestone. It is downloaded completely and the
					// stream closed before the restore session starts.
					var mappingFilePath = Paths.Combine(
						temporaryFolderProvider.FolderPath,
						MappingDatabaseHelper.GetMappingFileName(
							Job.Entity,
							latestBackupHistoryEntry.VersionTimestamp,
							isCompressed: false,
							isMilestone: true
						)
					);
					using (var mappingStream = new FileStream(mappingFilePath, FileMode.Create))
					{
						storeQueryOperation.Component.DownloadMappingFileForVersion(Job.Entity, latestBackupHistoryEntry.VersionTimestamp, mappingStream, true, Cancellation);
					}

					restoreSession.StartRestoreSession();

					bool success = false;
					try
					{
						seedImportProvider.PerformSeedImport(
							this.ProviderFactory,
							this.replicationControllerOptions,
							replicationTargetManager,
							replicationImportParameters.ReplicationTargetCustomerId,
							replicationImportParameters.ReplicationTargetCustomerAccountName,
							replicationImportParameters.ReplicationTargetCustomerDisplayName,
							replicationImportParameters.TargetBackupLocation,
							replicationImportParameters.SourceBackupLocation,
							restoreSession,
							sessionDetails,
							replicationDescriptors,
							latestBackupHistoryEntry.VersionTimestamp,
							true,
							latestBackupHistoryEntry.ConsistencyType == Lannoto.Vmb.SharedContracts.Data.BackupData.BackupHistoryConsistencyType.Application, // IsAppConsistent
							latestBackupHistoryEntry.GuestOsRestoreExtraInfo,
							encryptionKey,
							mappingFilePath,
							string.IsNullOrEmpty(latestBackupHistoryEntry.ConfigurationVersion) ? "0.0" : latestBackupHistoryEntry.ConfigurationVersion,
							this.Job.CustomerId
						);
						success = true;
					}
					finally
					{
						// Runs even when the seed import throws, so the store always sees the
						// restore session ended. It is marked Failed unless PerformSeedImport
						// returned normally.
						restoreSession.EndRestoreSession(success ? GroundLayerOperationStatus.Completed : GroundLayerOperationStatus.Failed);
					}
				}
			}
			finally
			{
				timer?.Dispose();
				Tracer.Info($"{"Main operation complete"}", this, nameof(MainSeedImportOperation));
			}
		}

		private ReplicationFileDescriptor[] GetReplicationDescriptors()
		{
			HostType hostType = latestBackupHistoryEntry.HostType;
			HostOperatingSystemType hostOperatingSystemType = latestBackupHistoryEntry.HostOperatingSystem;
			var result = new List<ReplicationFileDescriptor>();

			// Only entries with a PlatformFilePath produce a descriptor. Others are skipped
			// silently, so the result can be shorter than the restore list.
			foreach (var entry in RestoreFileList)
			{
				if (entry.PlatformFilePath != null)
				{
					var bs = 0;
					var sectorSize = 0;

					// Hyper-V disk files supply block and sector sizes. Other files keep 0, which
					// only the Windows 8 and later Hyper-V branch passes on.
					if (SourceFileTypes.IsFileHyperVDisk(entry.SourceFilePath))
					{
						bs = entry.VHDBlockSize;
						sectorSize = entry.VHDSectorSize;
					}
					else if (SourceFileTypes.IsVirtualFloppyFile(entry.SourceFilePath) || SourceFileTypes.IsIsoFile(entry.SourceFilePath))
					{
						Tracer.Error($"{entry.SourceFilePath} is not a supported type for replication", this, nameof(GetReplicationDescriptors));
						// Floppy and ISO files stop the whole import. The file path is added to
						// the error key after the " |^|" separator.
						throw new Exception("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_007" + " |^|" + entry.SourceFilePath);
					}

					ReplicationFileDescriptor item;
					switch (hostType)
					{
						case HostType.vCenter:
							// Each descriptor gets a single pair (0, FinalSize). Example: a 10 GiB
							// disk gives {0, 10737418240}.
							item = new ReplicationFileDescriptor(
								entry.SourceFilePath,
								entry.SourceFilePath,
								entry.FinalSize,
								false,
								false,
								true,
								new SortedList<long, long>
								{
									{ 0L, entry.FinalSize }
								}
							);
							break;
						case HostType.HyperV:
							// Hyper-V hosts on Windows 8 or later pass the platform path, block
							// size, sector size and disk ID. Older hosts get the same shape as
							// vCenter, using the source path twice.
							if (hostOperatingSystemType >= HostOperatingSystemType.Windows8)
							{
								// An empty identifier gives Guid.Empty. A non-empty identifier
								// that is not a valid GUID throws FormatException and ends the
								// job.
								Guid diskId = string.IsNullOrEmpty(entry.VHDIdentifier) ? Guid.Empty : new Guid(entry.VHDIdentifier);
								item = new ReplicationFileDescriptor(
									entry.PlatformFilePath,
									entry.SourceFilePath,
									entry.FinalSize,
									bs,
									sectorSize,
									false,
									false,
									true,
									new SortedList<long, long>
									{
										{ 0L, entry.FinalSize }
									},
									diskId
								);
							}
							else
							{
								item = new ReplicationFileDescriptor(
									entry.SourceFilePath,
									entry.SourceFilePath,
									entry.FinalSize,
									false,
									false,
									true,
									new SortedList<long, long>
									{
										{ 0L, entry.FinalSize }
									}
								);
							}
							break;
						default:
							// Host types other than vCenter and Hyper-V stop the import.
							throw new NotSupportedException($"unsupported host type: {hostType}");
					}
					result.Add(item);
					Tracer.Info(item.ToString(), this, nameof(GetReplicationDescriptors));
				}
			}
			return result.ToArray();
		}

		private StartReplicationSessionDetails GetStartSessionDetails()
		{
			// Host type, OS and source start time come from the chosen backup entry. Host and VM
			// identity come from the job.
			return new StartReplicationSessionDetails
			{
				ClusterId = this.Job.ClusterId,
				HostId = this.Job.HostId,
				HostLabel = this.Job.HostLabel,
				HostName = this.Job.HostName,
				HostOperatingSystemType = latestBackupHistoryEntry.HostOperatingSystem,
				HostType = latestBackupHistoryEntry.HostType,
				ReplicationOpenMode = ReplicationOpenMode.OpenForBackup,
				SourceOperationStartTime = latestBackupHistoryEntry.OperationTimestamp,
				VmId = this.Job.VirtualMachineDbId,
				VmSystemId = this.Job.VirtualMachineSystemId,
				VmName = this.Job.VmName,
				ReplicationHostId = this.Job.ReplicationHostId
			};
		}

		private void ProgressTimerDoWork(object state)
		{
			if (!progressTimerRunning)
			{
				progressTimerRunning = true;
				try
				{
					// Until the provider has a session ID, the progress shows a plain MIGRATING
					// marquee. After that it shows the target manager's progress for that session.
					if (seedImportProvider != null && seedImportProvider.SessionId != Guid.Empty)
					{
						var progressResponse = replicationTargetManager.GetProgress(seedImportProvider.SessionId);
						progressResponse.ThrowIfError();
						// Single throws unless exactly one progress entry comes back. The catch
						// below only logs it, and the next tick tries again.
						BaseProgressObject container = progressResponse.Progress.Single().Progress.Clone();

						ProcessReplicationTargetManagerProgress(container);
					}
					else
					{
						ProgressObject.CurrentSubOperationCode = "MIGRATING";
						ProgressObject.ShowMarquee = true;
						ProgressObject.AllowAbort = false;
						ProgressObject.Current = 0L;
						ProgressObject.Total = 0L;
						this.SetProgressObject(ProgressObject);
					}
				}
				catch (Exception ex)
				{
					Tracer.Warn("Failed while processing progress timer", ex, this, nameof(ProgressTimerDoWork));
				}
				finally
				{
					progressTimerRunning = false;
				}
			}
		}

		private void ProcessReplicationTargetManagerProgress(BaseProgressObject prog)
		{
			// Maps the target manager's operation code, ignoring case. Only TRANSFERRING copies
			// byte counts, for example 3 of 10 units. MERGING and FINISHED show finalising, and
			// any other code shows a seeding marquee with zero counters.
			switch (prog.CurrentOperationCode.ToUpper())
			{
				case "TRANSFERRING":
					ProgressObject.CurrentSubOperationCode = "REPLICATIONSEEDING";
					ProgressObject.ShowMarquee = false;
					ProgressObject.AllowAbort = false;

					ProgressObject.Current = prog.Current;
					ProgressObject.Total = prog.Total;
					break;
				case "MERGING":
				case "FINISHED":
					ProgressObject.CurrentSubOperationCode = "REPLICATIONSEEDFINALISING";
					ProgressObject.ShowMarquee = true;
					ProgressObject.AllowAbort = false;
					ProgressObject.Current = 0;
					ProgressObject.Total = 0;
					break;
				default:
					ProgressObject.CurrentSubOperationCode = "REPLICATIONSEEDING";
					ProgressObject.ShowMarquee = true;
					ProgressObject.AllowAbort = false;
					ProgressObject.Current = 0;
					ProgressObject.Total = 0;
					break;
			}
			this.SetProgressObject(ProgressObject);
		}

		protected override BaseOperationResult EndDoWork()
		{
			Tracer.Info("EndDoWork started, Waiting for Main Seed Operation to complete", this, nameof(EndDoWork));
			// Waits for StartDoWork's finally block for at most about 241 seconds. The counter is
			// compared before it is decremented, so the loop breaks on the 241st one-second sleep.
			var counter = 240;
			while (mainSeedImportOperationFinished == false)
			{
				Thread.Sleep(1000);
				if (counter-- < 1)
				{
					Tracer.Warn("** TIMED OUT WAITING FOR MAIN OPERATION **", this, nameof(EndDoWork));
					break;
				}
			}
			Tracer.Info("EndDoWork done", this, nameof(EndDoWork));

			// Delete the temporary folder only when the operation succeeded
			if (temporaryFolderProvider != null && this.returnResult != null && this.returnResult.JobResult == BaseResult.Success)
			{
				Tracer.Info("Deleting temp folder", this, nameof(EndDoWork));
				temporaryFolderProvider.Dispose();
			}

			Tracer.Info("Offsite Replication Seed Import Finalized", this, nameof(EndDoWork));
			return returnResult;
		}
		#endregion

		#region IKeepAliveOperationController Implementation
		public void Start(IOffsiteServerOperationController operationController)
		{
			Tracer.Info("Starting keep alive module", this, nameof(Start));

			lastWcfKeepAliveReceived = DateTime.UtcNow;
			// The first check runs after one deaf-timeout period, and later checks repeat at the
			// check interval.
			keepAliveTimer = new Timer(new TimerCallback(KeepAliveTimerElapsedEvent), null, obsCommonOptions.KeepAliveDeafTimeout, obsCommonOptions.CheckKeepAliveInterval);

			// Disposes the keep-alive timer once the ready event fires, so no inactivity check
			// runs after that.
			ReadyEvent.Triggered.Subscribe((eventTrigger) =>
				{
					keepAliveTimer.Dispose();
				});

			Tracer.Info("Keep alive module started", this, nameof(Start));
		}

		public InstructionResponse HandleKeepAliveFromClient()
		{
			Tracer.Info("WCF keep alive received", this, nameof(HandleKeepAliveFromClient));
			// Resets the inactivity clock that KeepAliveTimerElapsedEvent compares against the
			// deaf timeout.
			lastWcfKeepAliveReceived = DateTime.UtcNow;
			return new InstructionResponse();
		}

		private void KeepAliveTimerElapsedEvent(object state)
		{
			try
			{
				DateTime now = DateTime.UtcNow;
				// Copies the last keep-alive time once, so the check and the trace use the same
				// value even if a keep-alive arrives in between.
				DateTime lastKeepAliveReceived = lastWcfKeepAliveReceived;

				Tracer.Info("Checking for operation inactivity", this, nameof(KeepAliveTimerElapsedEvent));

				bool isStale = false;
				// Stale only when strictly more than the deaf timeout has passed since the last
				// client keep-alive.
				if (now - lastKeepAliveReceived > obsCommonOptions.KeepAliveDeafTimeout)
				{
					Tracer.Info($"WCF has been inactive since {lastKeepAliveReceived.ToLocalTime():yyyy'-'MM'-'dd'T'HH':'mm':'ssK}", this, nameof(KeepAliveTimerElapsedEvent));
					isStale = true;
				}

				if (isStale)
				{
					// stop further checks
					keepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);

					// kill operation and wait
					Tracer.Info("Killing inactive operation", this, nameof(KeepAliveTimerElapsedEvent));
					// The kill is followed by one check interval of waiting before End, which
					// gives the abort time to take effect. The catch below keeps a failure here
					// from escaping the timer thread.
					KillOperationFromController();

					Tracer.Info("Waiting before ending controller", this, nameof(KeepAliveTimerElapsedEvent));
					Thread.Sleep(obsCommonOptions.CheckKeepAliveInterval);

					Tracer.Info("Ending controller", this, nameof(KeepAliveTimerElapsedEvent));
					End();
				}
			}
			catch (Exception ex)
			{
				Tracer.Warn("Keep alive timer event handling failed", ex, this, nameof(KeepAliveTimerElapsedEvent));
			}
		}
		#endregion

	}
}
