/*
 * Runs a virtual machine restore from a local or network backup location. The process is split
 * into stages, and each concrete subclass supplies MainRestoreOperations. DoWork drives a fixed
 * sequence: InitialiseParameters, the realm management session, a store query operation, a
 * permission check, PreRestoreOperations, the platform hook, the main restore, and
 * PostRestoreOperations. The stages pass state to each other through protected fields such as
 * RestoreParameters, SblEncKey, BackupHistoryEntry and RestoreFileList. Any exception becomes an
 * operation result rather than escaping DoWork. Cleanup always removes the temporary share, clears
 * the key and disposes the SBL wrappers.
 */
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
	using Lannoto.Common.Castle;
	using Lannoto.Common.Encryption;
	using Lannoto.Common.Tracing;
	using Lannoto.Contracts.Data;
	using ControllerException = Lannoto.Contracts.Data.Controllers.ControllerException;
	using Lannoto.Contracts.Data.Messages;
	using Lannoto.Contracts.Interfaces;
	using Lannoto.Contracts.Interfaces.BackupData;
	using Lannoto.Contracts.Interfaces.Config;
	using Lannoto.Contracts.Interfaces.Config.Repositories;
	using Lannoto.Contracts.Interfaces.Controllers.Helpers;
	using Lannoto.Contracts.Interfaces.DriveSharing;
	using Lannoto.Contracts.Interfaces.Licensing;
	using Lannoto.Contracts.Interfaces.Logging;
	using Lannoto.Contracts.Interfaces.OptionSupport;
	using Lannoto.Providers.SblStore;
	using Lannoto.Providers.SblStore.Mappers;
	using Lannoto.Store.Contracts;
	using Lannoto.Store.Contracts.OptionSupport;
	using Lannoto.Store.Operation.Genesis;
	using Lannoto.Vmb.SharedContracts.Data.Config;
	using Lannoto.Vmb.SharedContracts.Data.Controllers;
	using Lannoto.Vmb.SharedContracts.Data.Jobs;
	using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
	using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
	using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
	using Lannoto.Vmb.SharedContracts.Data.Licensing;
	/// <summary>
	/// Base class for restore controllers. A subclass implements MainRestoreOperations and may
	/// override the pre, post and platform hooks. It must not call these stages itself, because
	/// DoWork fixes their order.
	/// </summary>
	public abstract class CdpBaseRestoreController : BaseOperationController
	{
		/// <summary>
		/// Runs after PreRestoreOperations and PlatformSpecificPreRestoreOperations. By then
		/// RestoreFileList, BackupHistoryEntry, RestoreProvider and the verified key are all in
		/// place.
		/// </summary>
		protected abstract void MainRestoreOperations();
		/// <summary>
		/// Each access to these option properties asks optionsManager again, because this class
		/// keeps no cached copy.
		/// </summary>
		protected Lannoto.Store.Contracts.OptionSupport.IConcurrencyOptionsResolver ConcurrencyOptionsResolver
		{
			get
			{
				return optionsManager.GetOption<IConcurrencyOptionsResolver>();
			}
		}
		protected ITubeControllerOptions TubeControllerOptions
		{
			get
			{
				return optionsManager.GetOption<ITubeControllerOptions>();
			}
		}
		protected IRestoreControllerOptions RestoreControllerOptions
		{
			get
			{
				return optionsManager.GetOption<IRestoreControllerOptions>();
			}
		}
		/// <summary>
		/// A null driveSharing fails here rather than later, because cleanup in DoWork calls it
		/// unconditionally.
		/// </summary>
		protected CdpBaseRestoreController(Job job, IProviderFactory providerFactory, IDriveSharing driveSharing, ILogProvider logProvider) : base(job, providerFactory, logProvider)
		{
			this.driveSharing = driveSharing ?? throw new ArgumentNullException("driveSharing");
			LogProviderExtension.Trace(Logger, this, System.Reflection.MethodBase.GetCurrentMethod(), "Instantiating BaseRestoreController");
			inception = SblStoreHelper.GetInception();
		}
		/// <summary>
		/// Adds a warning only and does not stop the restore. Setting WarningIcon makes a
		/// successful DoWork build its result with HasWarnings set to true.
		/// </summary>
		protected void AddCorruptionWarning()
		{
			AddErrorMessage(Lannoto.Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RESTORECORRUPTION_001"), Job.ID, RestoreErrorMessageOperationType, ErrorMessageSeverity.Warning, false));
			WarningIcon = true;
		}
		/// <summary>
		/// Must run after ConvertLocalSharedLocationsToNetworkLocations. The SBL location is then
		/// mapped from the possibly replaced network location, not from the original local one.
		/// </summary>
		private void SetSblRealmId()
		{
			SblRealmId = RestoreParameters.RestoreAdditionalInformation.RealmId;
			SblBackupLocation = BackupLocationMapper.ToSblBackupLocation(RestoreParameters.RestoreFromLocation);
			Tracer.Debug("BackupLocation", SblBackupLocation, this, "SetSblRealmId");
		}
		/// <summary>
		/// Loads configuration, validates parameters, records the retrospective and derives the
		/// password and key. Every field used by the later stages is set here, so DoWork calls this
		/// first.
		/// </summary>
		private void InitialiseParameters()
		{
			string name = System.Reflection.MethodBase.GetCurrentMethod().Name;
			ProgressObject = new BaseProgressObject
			{
				AllowAbort = false,
				AllowPause = false,
				ShowMarquee = true,
				CurrentOperationCode = "RESTORE",
				CurrentSubOperationCode = "PREPARING"
			};
			SetProgressObject(ProgressObject, false);
			// The `as` cast yields null for a missing config and also for a config of another
			// type. Either case reloads the data and overwrites Job.PreloadedConfig.
			RestorePreloadedConfig = (Job.PreloadedConfig as RestorePreloadedConfig);
			if (RestorePreloadedConfig == null)
			{
				Tracer.Info("PreloadedConfig is NULL. Must call GetConfigurationData", this, "InitialiseParameters");
				RestorePreloadedConfig = (RestorePreloadedConfig)CdpBaseRestoreController.GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider);
				Job.PreloadedConfig = RestorePreloadedConfig;
			}
			Tracer.Info("PreloadedConfig cast to RestorePreloadedConfig", this, "InitialiseParameters");
			if (Job.OperationParameters == null)
			{
				throw new ArgumentNullException(Job.GetType().ToString(), "BaseOperationParameters are not set to an instance");
			}
			Entity = Job.VirtualMachine;
			// This direct cast throws if the parameters are not RestoreParameters.
			// DiskRestoreParameters uses `as` and is simply null for non-disk restores.
			RestoreParameters = (RestoreParameters)Job.OperationParameters;
			DiskRestoreParameters = (Job.OperationParameters as DiskRestoreParameters);
			if (RestoreParameters.RestoreFromLocation == null)
			{
				// Jobs triggered through the external API get a coded error message. Other callers
				// get a NullReferenceException that names the missing property.
				if (Job.TriggerType == TriggerType.ExternalApi)
				{
					throw new Exception("ALTERR_BASERESTORECONTROLLER_010");
				}
				throw new NullReferenceException("RestoreParameters.RestoreFromLocation");
			}
			else
			{
				if (RestoreParameters.RestoreFromLocation is ServerBackupLocation)
				{
					Tracer.Error("Cannot restore from a Server Backup Location. Use Offsite Restore instead", this, "InitialiseParameters");
					throw new Exception("ALTERR_BASERESTORECONTROLLER_001");
				}
				// SpecifyKind only relabels the value and leaves its ticks unchanged. For example,
				// 14:00 with an unspecified kind becomes 14:00 UTC, which is the value later used
				// to look up the history entry.
				RestoreParameters.VersionTime = DateTime.SpecifyKind(RestoreParameters.VersionTime, DateTimeKind.Utc);
				Job.OperationRetrospective = new RestoreRetrospective
				{
					OriginalHost = new HostBase
					{
						ID = Job.HostId,
						HostName = Job.HostName,
						HostLabel = Job.HostLabel,
						HostType = Job.HostType
					},
					RestoreToHost = RestoreParameters.RestoreToHost,
					OriginalVirtualMachine = new VirtualMachine
					{
						ID = Job.VirtualMachineDbId,
						VirtualMachineSystemId = Job.VirtualMachineSystemId
					},
					RestoredAsVirtualMachine = new VirtualMachine
					{
						VirtualMachineName = RestoreParameters.NewRestoreVmName
					},
					RestoredFromLocation = RestoreParameters.RestoreFromLocation
				};
				Tracer.Info("Job OperationRetrospective set", this, "InitialiseParameters");
				Tracer.Info("RestoreParams", RestoreParameters, this, "InitialiseParameters");
				CustomerId = Job.CustomerId;
				// The password comes either from the master encryption key in config or from the
				// key supplied with the job. InitEncKey turns it into SblEncKey a few steps below.
				if (RestoreParameters.LoadDecryptionKeyFromConfig)
				{
					if (RestorePreloadedConfig != null)
					{
						Password = RestorePreloadedConfig.EncryptionKey;
						Tracer.Info("Password loaded from config", this, "InitialiseParameters");
					}
					else
					{
						Tracer.Info("Cannot set password from config with a null PreloadedConfig", this, "InitialiseParameters");
						throw new Exception("ALTERR_BASERESTORECONTROLLER_002");
					}
				}
				else
				{
					Password = RestoreParameters.DecryptionKey;
					Tracer.Info("Password set from parameters", this, "InitialiseParameters");
				}
				// The order of these steps matters. Sharing may replace RestoreFromLocation, and
				// the pool manager, realm mapping and key derivation must all see the final
				// location and password.
				Tracer.Info("Preparing backup location...", this, "InitialiseParameters");
				ConvertLocalSharedLocationsToNetworkLocations();
				ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(RestoreParameters.RestoreFromLocation);
				SetSblRealmId();
				InitEncKey();
				RestoreProvider = ProviderFactory.GetIRestoreProvider();
				Tracer.Info("Exiting " + name, this, "InitialiseParameters");
				return;
			}
		}
		/// <summary>
		/// Only local locations are converted. The original is kept in
		/// UnsharedLocalRestoreFromLocation so that DoWork can delete the temporary share
		/// afterwards. Network and other locations pass through untouched.
		/// </summary>
		private void ConvertLocalSharedLocationsToNetworkLocations()
		{
			LocalBackupLocation localBackupLocation = RestoreParameters.RestoreFromLocation as LocalBackupLocation;
			if (localBackupLocation != null)
			{
				UnsharedLocalRestoreFromLocation = localBackupLocation;
				RestoreParameters.RestoreFromLocation = driveSharing.PerformSharingIfNecessaryAndGetAccessibleLocation(UnsharedLocalRestoreFromLocation, RestoreParameters.RestoreToHost.HostType, Job.HostOperatingSystem, Job.HostId, RestoreParameters.RestoreToHost.HostAddress, true, true);
				// The sharing call may return a location other than a NetworkBackupLocation. In
				// that case nothing is logged here.
				NetworkBackupLocation networkBackupLocation = RestoreParameters.RestoreFromLocation as NetworkBackupLocation;
				if (networkBackupLocation != null)
				{
					Tracer.Info("UncPath: " + networkBackupLocation.UncPath, this, "ConvertLocalSharedLocationsToNetworkLocations");
				}
			}
		}
		/// <summary>
		/// An empty or null password leaves SblEncKey null. That only fails later, in VerifyEncKey,
		/// and only if the chosen backup records an ECHash.
		/// </summary>
		private void InitEncKey()
		{
			if (!string.IsNullOrEmpty(Password))
			{
				SblEncKey = EncryptionKey.Create(EncryptionAlgorithm.Aes256, Password, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000);
			}
		}
		/// <summary>
		/// Backups whose history entry has no ECHash skip this check entirely. Otherwise a key must
		/// exist, and its key check value, as a string, must equal the stored hash exactly. A
		/// missing key and a wrong key give two different error codes.
		/// </summary>
		private void VerifyEncKey()
		{
			if (!string.IsNullOrEmpty(BackupHistoryEntry.ECHash))
			{
				if (string.IsNullOrEmpty(Password) || SblEncKey == null)
				{
					throw new Exception("ALTERR_BASERESTORECONTROLLER_004");
				}
				if (BackupHistoryEntry.ECHash != SblEncKey.GenerateKeyCheckValue().ToString())
				{
					throw new Exception("ALTERR_BASERESTORECONTROLLER_011");
				}
			}
		}
		/// <summary>
		/// StopActiveTime runs first so that ActiveDuration reflects the finished timer. For
		/// example, if OperationTime is 10:00:00 and the result is built at 10:05:30, TotalDuration
		/// is 330.
		/// </summary>
		protected virtual BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
		{
			Tracer.Info("Building restore result: " + result.ToString(), this, "BuildOperationResult");
			StopActiveTime();
			DateTime now = DateTime.Now;
			return new BaseOperationResult
			{
				TimeEnded = new DateTime?(now),
				TimeStarted = new DateTime?(Job.OperationTime),
				ActiveDuration = (long)ActiveTime.TotalSeconds,
				JobResult = result,
				TotalDuration = (long)now.Subtract(Job.OperationTime).TotalSeconds,
				FilesProcessedCount = (long)((RestoreFileList == null) ? 0 : RestoreFileList.Count((BackupFile file) => file.Updated && file.Key != Lannoto.Resources.Strings.FileAndFolderNames.ConfigPath)),
				OriginalSizeProcessed = (RestoreFileList == null) ? 0L : RestoreFileList.Sum((BackupFile file) => file.OriginalSize),
				TreatedSizeProcessed = (RestoreFileList == null) ? 0L : RestoreFileList.Sum((BackupFile file) => file.OriginalSize),
				HasWarnings = warningIcon
			};
		}
		private void InitialiseRealmManagment()
		{
			// The realm session is opened with the key derived in InitEncKey, so
			// InitialiseParameters must run first. SblEncKey may be null here when no password was
			// supplied.
			// The realm session is a realm management session (Inception refuses any other type for it);
			// the restore itself runs in the entity session of type Restore.
			RealmSessionOperationDescriptor realmOperationsDescriptor = new RealmSessionOperationDescriptor(JobId, Job.StoreAuthToken, Job.OperationTimeUtc, Store.Contracts.SessionType.RealmManagement, SblBackupLocation, SblRealmId, Entity.EntityType, "VMB9", SblEncKey, false, false, null);
			// The session is tied to the controller's cancellation token. It stays in
			// RealmSessionWrapper until DisposeSbl releases it.
			RealmSessionWrapper = inception.StartRealmManagementSession(realmOperationsDescriptor, cancellationTokenSource.Token);
		}
		/// <summary>
		/// Depends on StoreQueryOperationWrapper and TemporaryFolderProvider, which DoWork creates
		/// beforehand. The history data is built in the temporary folder from the query component.
		/// </summary>
		protected void PreRestoreOperations()
		{
			Tracer.Info("Pre-restore operations...", this, "PreRestoreOperations");
			BackupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstanceSbl(StoreQueryOperationWrapper.Component, Entity, TemporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProviderV7.BackupDataDbFileName, cancellationTokenSource.Token);
			BackupHistoryManager.GetOrCreateBackupData(cancellationTokenSource.Token, false, false);
			// The entry is looked up by the UTC-labelled VersionTime that InitialiseParameters
			// set.
			BackupHistoryEntry = BackupHistoryManager.GetHistoryEntry(RestoreParameters.VersionTime, Lannoto.Contracts.Data.DataTransfer.TimestampType.VersionTimestamp, true);
			// Entries labelled V4MIGRATED cannot be combined with checksum verification, so such a
			// restore stops before any file work begins.
			if (BackupHistoryEntry.Label == "V4MIGRATED" && RestoreParameters.RestoreWithChecksumVerifications)
			{
				throw new Exception("ALTERR_VERIFICATION_BACKCOMP_001");
			}
			RestoreFileList = BackupHistoryManager.GetRestoreFileList(BackupHistoryEntry).ToList();
			// When enabled, every file in the list receives a fresh GUID as its VHD identifier,
			// not only the updated files.
			if (RestoreControllerOptions.GenerateNewVhdIdentifier)
			{
				RestoreFileList.ForEach(delegate(BackupFile f)
				{
					f.VHDIdentifier = Guid.NewGuid().ToString();
				});
			}
			// Progress counts only updated files. For example, updated files of 100 and 50 bytes
			// plus an unchanged file of 30 bytes give a Total of 150.
			ProgressObject.Total = (from file in RestoreFileList
			where file.Updated
			select file).Sum((BackupFile file) => file.OriginalSize);
			ProgressObject.Current = 0L;
			SetProgressObject(ProgressObject, false);
			// Runs last because it needs BackupHistoryEntry for the ECHash comparison.
			VerifyEncKey();
		}
		/// <summary>
		/// Switches the progress display to an indeterminate marquee, disables abort and resets the
		/// file total. Overrides that keep this behaviour should call the base method.
		/// </summary>
		protected virtual void PostRestoreOperations()
		{
			Tracer.Info("Post restore operations...", this, "PostRestoreOperations");
			ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;
			ProgressObject.FileTotal = 0;
			SetProgressObject(ProgressObject, false);
		}
		/// <summary>
		/// Empty hook. It runs between PreRestoreOperations and MainRestoreOperations.
		/// </summary>
		protected virtual void PlatformSpecificPreRestoreOperations()
		{
		}
		/// <summary>
		/// Never throws for restore failures. Each failure path produces a BaseOperationResult and
		/// an ErrorMessage, and the error message is attached in the finally block.
		/// </summary>
		protected override BaseOperationResult DoWork()
		{
			ErrorMessage errorMessage = null;
			BaseOperationResult baseOperationResult = null;
			TemporaryFolderProvider = null;
			using (Tracer.Region("Restore Controller: Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")", this, "DoWork"))
			{
				try
				{
					StartActiveTime();
					// A job cancelled before it starts throws at once. The catch block then turns
					// this into a result, and no temporary folder or session has been created at
					// that point.
					if (Job.Cancelled)
					{
						ProgressObject = new BaseProgressObject
						{
							AllowAbort = false,
							AllowPause = false,
							ShowMarquee = true,
							CurrentOperationCode = "RESTORE",
							CurrentSubOperationCode = "CANCELLING"
						};
						throw new OperationCanceledException();
					}
					TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger, "", "");
					Tracer.Info("Using temporary folder for SBL: " + TemporaryFolderProvider.FolderPath, this, "DoWork");
					InitialiseParameters();
					InitialiseRealmManagment();
					// Created after the realm session. Its component serves both AllowOperation
					// and the history manager in PreRestoreOperations.
					StoreQueryOperationWrapper = inception.CreateStoreQueryOperation();
					// A refusal is not an exception. The result is Failed, and the errorMessage
					// returned through the out parameter is attached in the finally block.
					if (!AllowOperation(RestoreParameters.RestoreToHost, null, Entity, RestoreParameters.RestoreFromLocation, null, StoreQueryOperationWrapper.Component, out errorMessage))
					{
						baseOperationResult = BuildOperationResult(BaseResult.Failed, false);
					}
					else
					{
						PreRestoreOperations();
						PlatformSpecificPreRestoreOperations();
						MainRestoreOperations();
						PostRestoreOperations();
						baseOperationResult = BuildOperationResult(BaseResult.Success, WarningIcon);
					}
				}
				catch (Exception ex)
				{
					// Unwrapping ensures that a wrapped ControllerException is still recognised
					// below.
					Exception unwrappedException = Lannoto.Base.Errors.WrappedException.Unwrap(ex);
					Tracer.Info("MAIN EXCEPTION IN CONTROLLER", unwrappedException, this, "DoWork");
					// When an abort is pending, the original exception is replaced by a
					// cancellation warning and the result is Aborted with warnings.
					if (IsAbortPending())
					{
						errorMessage = Lannoto.Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_007"), Job.ID, RestoreErrorMessageOperationType, ErrorMessageSeverity.Warning, true);
						baseOperationResult = BuildOperationResult(BaseResult.Aborted, true);
					}
					else
					{
						ControllerException controllerException = unwrappedException as ControllerException;
						// A ControllerException carries its own error message and result code.
						// This code adds a top-level item and casts the code to BaseResult.
						if (controllerException != null)
						{
							errorMessage = controllerException.ErrorMessage;
							errorMessage.AddTopLevelItem("ALTERR_BASERESTORECONTROLLER_006", ErrorMessageOperationType.Default, null);
							baseOperationResult = BuildOperationResult((BaseResult)controllerException.BaseResult, false);
						}
						else
						{
							// Any other exception becomes a Failed result. The unwrapped exception
							// is kept as the inner exception of a generic coded error.
							errorMessage = Lannoto.Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_008", unwrappedException), Job.ID, RestoreErrorMessageOperationType, ErrorMessageSeverity.Error, false);
							baseOperationResult = BuildOperationResult(BaseResult.Failed, false);
						}
					}
				}
				finally
				{
					try
					{
						// Runs on every path, including failures, so that a share made by
						// ConvertLocalSharedLocationsToNetworkLocations is removed.
						driveSharing.DeleteTemporaryRestoreShare(UnsharedLocalRestoreFromLocation, Job.HostOperatingSystem);
						// The key is cleared and dropped after use so it does not outlive the
						// operation.
						if (SblEncKey != null)
						{
							SblEncKey.Clear();
							SblEncKey = null;
						}
						if (errorMessage != null)
						{
							// Missing job identifiers are written as empty strings rather than
							// null.
							errorMessage.HostGuid = (Job.HostId ?? "");
							errorMessage.HostName = (Job.HostName ?? "");
							errorMessage.VmGuid = (Job.VirtualMachineSystemId ?? "");
							errorMessage.VmName = (Job.VmName ?? "");
							Tracer.Error("MAIN EXCEPTION: Adding main error message object:", this, "DoWork");
							AddErrorMessage(errorMessage);
						}
						// The temporary folder is disposed only after success. On failure or abort
						// this method does not dispose it.
						if (TemporaryFolderProvider != null && baseOperationResult != null && baseOperationResult.JobResult == BaseResult.Success)
						{
							TemporaryFolderProvider.Dispose();
						}
						ProgressObject.CurrentSubOperationCode = "COMPLETED";
						SetProgressObject(ProgressObject, false);
					}
					catch (Exception ex)
					{
						// A cleanup failure is recorded as an additional error. If the restore had
						// succeeded, the result is rebuilt as Failed, so a broken cleanup never
						// reports success.
						Tracer.Error((baseOperationResult != null && baseOperationResult.JobResult == BaseResult.Success) ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:", ex, this, "DoWork");
						ErrorMessage cleanupErrorMessage = Lannoto.Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_009", ex), Job.ID, RestoreErrorMessageOperationType, ErrorMessageSeverity.Error, false);
						AddErrorMessage(cleanupErrorMessage);
						if (baseOperationResult != null && baseOperationResult.JobResult == BaseResult.Success)
						{
							baseOperationResult = BuildOperationResult(BaseResult.Failed, false);
						}
					}
					finally
					{
						if (baseOperationResult != null)
						{
							Tracer.Info("CONTROLLER RESULT = " + baseOperationResult.JobResult.ToString(), this, "DoWork");
						}
						// The innermost finally ensures the SBL wrappers are released even when
						// the cleanup block itself throws.
						DisposeSbl();
					}
				}
			}
			Tracer.Info("Exiting DoWork", this, "DoWork");
			return baseOperationResult;
		}
		/// <summary>
		/// Disposes the query operation and then the realm session, and sets both to null so that a
		/// second call does nothing.
		/// </summary>
		private void DisposeSbl()
		{
			if (StoreQueryOperationWrapper != null)
			{
				StoreQueryOperationWrapper.Dispose();
			}
			StoreQueryOperationWrapper = null;
			if (RealmSessionWrapper != null)
			{
				RealmSessionWrapper.Dispose();
			}
			RealmSessionWrapper = null;
		}
		/// <summary>
		/// Builds the restore configuration from the config store. InitialiseParameters calls it
		/// when the job carries no RestorePreloadedConfig.
		/// </summary>
		public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider)
		{
			Tracer.Info("Getting Configuration Data", null, "GetConfigurationData");
			RestorePreloadedConfig restorePreloadedConfig = new RestorePreloadedConfig();
			using (IConfigUow configUow = config.GetConfigUow(true))
			{
				// The master key read sits outside any try block, so a failure here propagates to
				// the caller.
				if (((RestoreParameters)job.OperationParameters).LoadDecryptionKeyFromConfig)
				{
					Tracer.Info("Retrieving decryption key from config db", null, "GetConfigurationData");
					restorePreloadedConfig.EncryptionKey = configUow.MasterEncryptionKeys.Get().Key;
					Tracer.Info("Retrieved master encryption key", null, "GetConfigurationData");
				}
				// License lookups are best effort. An exception is logged as a warning, and the
				// property keeps whatever value it held when the exception occurred.
				try
				{
					IVirtualMachineDiscoveryIdentifier vMIdentifier = configUow.VirtualMachines.GetVMIdentifier(job.VirtualMachineDbId);
					restorePreloadedConfig.LicenseDetailsOfSourceHost = configUow.Licenses.Get(vMIdentifier.LicenseId, false);
					// A license that is null or of Unknown edition is left unverified. Otherwise
					// the stored record is replaced by the details returned from VerifyLicenseKey.
					if (restorePreloadedConfig.LicenseDetailsOfSourceHost != null && restorePreloadedConfig.LicenseDetailsOfSourceHost.Edition != LicenseKeyEdition.Unknown)
					{
						LicenseDetails licenseDetails;
						CannotUseLicenseKeyReason cannotUseLicenseKeyReason;
						licensingProvider.VerifyLicenseKey(restorePreloadedConfig.LicenseDetailsOfSourceHost.SignedLicenseKey, restorePreloadedConfig.LicenseDetailsOfSourceHost.Deactivated, restorePreloadedConfig.LicenseDetailsOfSourceHost.DeactivationDate, out licenseDetails, out cannotUseLicenseKeyReason);
						restorePreloadedConfig.LicenseDetailsOfSourceHost = licenseDetails;
					}
				}
				catch (Exception)
				{
					Tracer.Warn("Failed to get source host license details. For now we will NULL the key only.", null, "GetConfigurationData");
				}
				try
				{
					if (job.OperationParameters != null && job.OperationParameters is RestoreParameters)
					{
						RestoreParameters restoreParameters = job.OperationParameters as RestoreParameters;
						// The destination license is looked up only when the target host has an
						// ID. A restore to a host without one leaves LicenseDetailsOfDestHost
						// unset.
						if (!string.IsNullOrEmpty(restoreParameters.RestoreToHost.ID))
						{
							HostBase hostBase = configUow.Hosts.GetBase(restoreParameters.RestoreToHost.ID, false);
							restorePreloadedConfig.LicenseDetailsOfDestHost = configUow.Licenses.Get(hostBase.LicenseKeyId, false);
							if (restorePreloadedConfig.LicenseDetailsOfDestHost != null && restorePreloadedConfig.LicenseDetailsOfDestHost.Edition != LicenseKeyEdition.Unknown)
							{
								LicenseDetails licenseDetails2;
								CannotUseLicenseKeyReason cannotUseLicenseKeyReason2;
								licensingProvider.VerifyLicenseKey(restorePreloadedConfig.LicenseDetailsOfDestHost.SignedLicenseKey, restorePreloadedConfig.LicenseDetailsOfDestHost.Deactivated, restorePreloadedConfig.LicenseDetailsOfDestHost.DeactivationDate, out licenseDetails2, out cannotUseLicenseKeyReason2);
								restorePreloadedConfig.LicenseDetailsOfDestHost = licenseDetails2;
							}
						}
					}
				}
				catch (Exception)
				{
					Tracer.Warn("Failed to get dest host license details. For now we will NULL the key only.", null, "GetConfigurationData");
				}
			}
			return restorePreloadedConfig;
		}
		/// <summary>
		/// Replaces the job's RestoreFromLocation with the updated entry that has the same ID,
		/// compared case-insensitively, and saves the sharing details of the matching entries. For
		/// example, with a current ID of "abc" and updated entries "ABC" and "def", only "ABC" is
		/// assigned and saved.
		/// </summary>
		public static void SetShareableBackupLocations(Job job, IConfig config, IEnumerable<LocalBackupLocation> updatedBackupLocations, ILogProvider logProvider)
		{
			string name = System.Reflection.MethodBase.GetCurrentMethod().Name;
			logProvider.Trace(name, "Updating local locations with shared details and saving them to config");
			List<LocalBackupLocation> locationsToSave = new List<LocalBackupLocation>();
			RestoreParameters restoreParameters = (RestoreParameters)job.OperationParameters;
			foreach (LocalBackupLocation localBackupLocation in updatedBackupLocations)
			{
				if (restoreParameters.RestoreFromLocation != null && restoreParameters.RestoreFromLocation.ID.Equals(localBackupLocation.ID, StringComparison.OrdinalIgnoreCase))
				{
					restoreParameters.RestoreFromLocation = localBackupLocation;
					locationsToSave.Add(localBackupLocation);
				}
			}
			// This runs even when no entry matched, in which case SetSharingDetails receives an
			// empty list.
			using (IConfigUow configUow = config.GetConfigUow(false))
			{
				configUow.BackupLocations.SetSharingDetails(locationsToSave);
				configUow.SaveChanges();
			}
		}
		/// <summary>
		/// Used for creating the temporary restore share and for deleting it during cleanup in
		/// DoWork.
		/// </summary>
		private readonly IDriveSharing driveSharing;
		/// <summary>
		/// Filled by PreRestoreOperations. BuildOperationResult treats null as zero files and zero
		/// bytes.
		/// </summary>
		protected List<BackupFile> RestoreFileList;
		protected BackupHistory BackupHistoryEntry;
		protected RestoreParameters RestoreParameters;
		protected DiskRestoreParameters DiskRestoreParameters;
		protected string Password;
		protected RestorePreloadedConfig RestorePreloadedConfig;
		protected EncryptionKey SblEncKey;
		protected string CustomerId;
		/// <summary>
		/// Holds the local location as it was before sharing, and is set only when the restore
		/// source was local.
		/// </summary>
		protected LocalBackupLocation UnsharedLocalRestoreFromLocation;
		/// <summary>
		/// Set once in the constructor. It starts both the realm management session and the store
		/// query operation.
		/// </summary>
		protected readonly Lannoto.Store.Operation.Genesis.Inception inception;
		protected Lannoto.Contracts.Interfaces.PathBuilders.IDisposableTemporaryFolderProvider TemporaryFolderProvider;
		protected IBackupHistoryManager BackupHistoryManager;
		protected IComponentWrapper<Lannoto.Store.Contracts.IStoreQueryOperation> StoreQueryOperationWrapper;
		protected VirtualMachineIdentifier Entity;
		protected IRestoreProvider RestoreProvider;
		protected Guid SblRealmId;
		protected Lannoto.Store.Contracts.Locations.BackupLocation SblBackupLocation;
		protected IComponentWrapper<Lannoto.Store.Contracts.ISession> RealmSessionWrapper;
		/// <summary>
		/// The operation type attached to every error message built in this class.
		/// </summary>
		protected ErrorMessageOperationType RestoreErrorMessageOperationType = ErrorMessageOperationType.RestoreError;
	}
}
