/*
 * Runs one local restore job for a virtual machine, acting as a template whose restore step is
 * supplied by subclasses. DoWork creates a temporary folder, reads the job's parameters and
 * config, and checks that the operation is allowed. It then runs, in fixed order, the pre-restore
 * steps, a platform hook, the subclass's MainRestoreOperations and the post-restore steps. The
 * protected fields carry parameters, backup folder, history entry, file list and password between
 * these steps. Failures become an error message plus a result instead of escaping, and two static
 * helpers load restore config from the database and save sharing details of local backup
 * locations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Reporting;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Messaging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities.Hashes;

namespace Lannoto.Providers.Controllers.V6LocalControllers
{
	/// <summary>
	/// Abstract base for V6 restore controllers: subclasses must implement MainRestoreOperations
	/// and may override PostRestoreOperations and PlatformSpecificPreRestoreOperations, while
	/// DoWork fixes the order of all steps.
	/// </summary>
	[Obsolete("It is part of old V6 which is still supported. Should not be used in future code")]
	public abstract class V6BaseRestoreController : BaseOperationController
	{
		/// <summary>
		/// Turns a local restore-from location into one reachable from the destination host; the
		/// constructor rejects null.
		/// </summary>
		private readonly IDriveSharing driveSharing;

		/// <summary>
		/// Set in InitialiseParameters to the string form of the restore-from location after any
		/// sharing conversion, and passed to the restore, history and rollback providers as the
		/// backup root.
		/// </summary>
		protected string VmBackupFolder;
		/// <summary>
		/// Stays null until PreRestoreOperations fills it; BuildOperationResult treats null as zero
		/// files and zero bytes, so a result built after an early failure still gets counts.
		/// </summary>
		protected List<BackupFile> RestoreFileList;
		/// <summary>
		/// The history version matching RestoreParameters.VersionTime, looked up in
		/// PreRestoreOperations.
		/// </summary>
		protected BackupHistory BackupHistoryEntry;
		/// <summary>
		/// Created at the start of DoWork before InitialiseParameters, which needs its FolderPath
		/// to build the restore provider.
		/// </summary>
		protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
		protected IRestoreProvider RestoreProvider;
		protected RestoreParameters RestoreParameters;
		protected IBackupHistoryManager BackupHistoryManager;
		/// <summary>
		/// Either the key given in the parameters or the master key from preloaded config, chosen
		/// in InitialiseParameters.
		/// </summary>
		protected string Password;
		protected RestorePreloadedConfig RestorePreloadedConfig;
		/// <summary>
		/// Keeps the original local location after RestoreParameters.RestoreFromLocation has been
		/// replaced by the shared form; stays null when the source is not a local location.
		/// </summary>
		protected LocalBackupLocation UnsharedLocalRestoreFromLocation;

		/// <summary>
		/// Performs the restore itself; DoWork calls it only after PreRestoreOperations and the
		/// platform hook have filled the fields above, and before PostRestoreOperations.
		/// </summary>
		protected abstract void MainRestoreOperations();

		protected V6BaseRestoreController(Job job, IProviderFactory providerFactory, IDriveSharing driveSharing, IControllerLoggerPathBuilder controllerLoggerPathBuilder, ILogProviderFactory logProviderFactory, ILogProvider logProvider)
			: base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
		{
			if (driveSharing == null)
			{
				throw new ArgumentNullException("driveSharing");
			}

			this.driveSharing = driveSharing;

			// logProvider may be null here, so tracing is skipped rather than failing
			// construction.
			if (logProvider != null)
			{
				logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor", null), "Instantiating BaseRestoreController");
			}
		}

		/// <summary>
		/// Fills the protected fields from the job and prepares the restore-from location. It must
		/// run after TemporaryFolderProvider is set, because the restore provider is created with
		/// its folder path. A non-abortable marquee progress state is published first so the
		/// preparing phase is visible while config loads.
		/// </summary>
		private void InitialiseParameters()
		{
			var MethodLabel = System.Reflection.MethodBase.GetCurrentMethod().Name;

			ProgressObject = new BaseProgressObject
			{
				AllowAbort = false,
				AllowPause = false,
				ShowMarquee = true,
				CurrentOperationCode = "RESTORE",
				CurrentSubOperationCode = "PREPARING"
			};

			SetProgressObject(ProgressObject, false);

			// Reuses config preloaded on the job when it is a RestorePreloadedConfig; otherwise
			// loads it now through GetConfigurationData and stores it back on the job for later
			// reads.
			RestorePreloadedConfig = Job.PreloadedConfig as RestorePreloadedConfig;
			if (RestorePreloadedConfig == null)
			{
				Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
				RestorePreloadedConfig = (RestorePreloadedConfig)GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider, Logger);
				Job.PreloadedConfig = RestorePreloadedConfig;
			}

			Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig cast to RestorePreloadedConfig");

			if (Job.OperationParameters == null)
			{
				throw new ArgumentNullException(Job.GetType().ToString(), "BaseOperationParameters are not not set to an instance");
			}

			// The exact type is compared, so a subclass of RestoreParameters is rejected as well
			// as any other type.
			if (Job.OperationParameters.GetType() != typeof(RestoreParameters))
			{
				throw new System.InvalidCastException("BaseOperationParameters are not of type RestoreParameters");
			}

			RestoreParameters = Job.OperationParameters as RestoreParameters;
			if (RestoreParameters == null)
			{
				throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters");
			}

			// A missing source location gives a coded error for file-triggered jobs and a
			// NullReferenceException for every other trigger type.
			if (RestoreParameters.RestoreFromLocation == null)
			{
				if (Job.TriggerType == TriggerType.File)
				{
					throw new System.Exception("ALTERR_BASERESTORECONTROLLER_010");
				}

				throw new NullReferenceException("RestoreParameters.RestoreFromLocation");
			}

			// Server backup locations are refused here with a coded exception.
			if (RestoreParameters.RestoreFromLocation is ServerBackupLocation)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot restore from a Server Backup Location. Use Offsite Restore instead");
				throw new Exception("ALTERR_BASERESTORECONTROLLER_001");
			}

			// Records source host and VM, destination host, new VM name and source location for
			// reporting. It runs before the sharing conversion, so RestoredFromLocation holds the
			// location object as it was before RestoreFromLocation is reassigned.
			Job.OperationRetrospective = new RestoreRetrospective
			{
				OriginalHost = new Host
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

			Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

			if (Logger != null)
			{
				Log(MethodLabel, "RestoreParams VM Name: " + RestoreParameters.OldRestoreVmName);
				Log(MethodLabel, "RestoreParams NewRestoreVmName: " + RestoreParameters.NewRestoreVmName);
				Log(MethodLabel, "RestoreParams Version: " + RestoreParameters.VersionTime.ToLongDateString() + " " + RestoreParameters.VersionTime.ToLongTimeString());
				Log(MethodLabel, "RestoreParams Overwrite: " + RestoreParameters.Overwrite.ToString());
				Log(MethodLabel, "RestoreParam DataStoreName: " + RestoreParameters.DataStoreName);
				// Logs only whether a decryption key is present, never the key itself.
				Log(MethodLabel, "RestoreParam DecryptionKey populated: " + (!string.IsNullOrEmpty(RestoreParameters.DecryptionKey)).ToString());
				Log(MethodLabel, "RestoreParam DisableNicCard: " + RestoreParameters.DisableNicCard.ToString());
				Log(MethodLabel, "RestoreParam FreeSpaceOverride: " + RestoreParameters.FreeSpaceOverride.ToString());
				Log(MethodLabel, "RestoreParam LoadDecryptionKeyFromConfig: " + RestoreParameters.LoadDecryptionKeyFromConfig.ToString());
				Log(MethodLabel, "RestoreParam MainRestorePath: " + RestoreParameters.MainRestorePath);
				Log(MethodLabel, "RestoreParam VhdRestorePath: " + RestoreParameters.VhdRestorePath);
				Log(MethodLabel, "RestoreParam Overwrite: " + RestoreParameters.Overwrite.ToString());
				Log(MethodLabel, "RestoreParam RestoreFromLocation: " + RestoreParameters.RestoreFromLocation?.ToString());
				Log(MethodLabel, "RestoreParam RestoreToHost: " + RestoreParameters.RestoreToHost?.ToString());
				Log(MethodLabel, "RestoreParam SandboxRestore: " + RestoreParameters.SandboxRestore.ToString());
			}

			// With LoadDecryptionKeyFromConfig false the parameter key is used as given, even when
			// empty; otherwise the config key is taken, and a null config at this point ends in a
			// coded exception.
			if (!RestoreParameters.LoadDecryptionKeyFromConfig)
			{
				Password = RestoreParameters.DecryptionKey;
				Log(MethodLabel, "Password set from parameters");
			}
			else if(RestorePreloadedConfig != null)
			{
				Password = RestorePreloadedConfig.EncryptionKey;
				Log(MethodLabel, "Password loaded from config");
			}
			else
			{
				Log(MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
				throw new Exception("ALTERR_BASERESTORECONTROLLER_002");
			}

			Log(MethodLabel, "Preparing backup location...");
			// Must run before PrepareBackupLocation and before VmBackupFolder is computed, so both
			// work on the shared network location when one was created.
			ConvertLocalSharedLocationsToNetworkLocations();

			ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider, Logger, RestoreParameters.RestoreFromLocation, false, false);
			VmBackupFolder = RestoreParameters.RestoreFromLocation.ToString();
			Log(MethodLabel, "Calculated VM backup folder as: " + VmBackupFolder);

			RestoreProvider = ProviderFactory.GetIRestoreProvider(VmBackupFolder, RestoreParameters.RestoreFromLocation, Logger, TemporaryFolderProvider.FolderPath);

			Log(MethodLabel, "Exiting " + MethodLabel);
		}

		/// <summary>
		/// Leaves non-local locations untouched. A local location is saved in
		/// UnsharedLocalRestoreFromLocation and replaced in RestoreParameters by what driveSharing
		/// returns for the job's host type, OS, host id and the destination address, so
		/// RestoreToHost must be set for local sources.
		/// </summary>
		private void ConvertLocalSharedLocationsToNetworkLocations()
		{
			var localLocation = RestoreParameters.RestoreFromLocation as LocalBackupLocation;
			if (localLocation == null)
			{
				return;
			}

			UnsharedLocalRestoreFromLocation = localLocation;
			RestoreParameters.RestoreFromLocation = driveSharing.PerformSharingIfNecessaryAndGetAccessibleLocation(UnsharedLocalRestoreFromLocation, Job.HostType, Job.HostOperatingSystem, Job.HostId, RestoreParameters.RestoreToHost.HostAddress, true, true, false);

			// The returned location need not be a network one; the UNC path is traced only when it
			// is.
			var restoreFromNetworkLocation = RestoreParameters.RestoreFromLocation as NetworkBackupLocation;

			if (restoreFromNetworkLocation != null)
			{
				Logger.Trace(MethodBase.GetCurrentMethod().Name, "UncPath: " + restoreFromNetworkLocation.UncPath);
			}
		}

		/// <summary>
		/// Stops the active timer and builds the result. Durations are seconds truncated by the
		/// long cast: a job started at 10:00:00 and ending at 10:02:30.9 gives TotalDuration 150.
		/// Processed files count only Updated entries other than the config path; both size totals
		/// sum OriginalSize over every entry, updated or not.
		/// </summary>
		protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
		{
			Log(MethodBase.GetCurrentMethod().Name, "Building restore result: " + result.ToString());

			StopActiveTime();

			var timeFinished = DateTime.Now;
			return new BaseOperationResult
			{
				TimeEnded = timeFinished,
				TimeStarted = Job.OperationTime,
				ActiveDuration = (long)ActiveTime.TotalSeconds,
				JobResult = result,
				TotalDuration = (long)timeFinished.Subtract(Job.OperationTime).TotalSeconds,
				FilesProcessedCount = RestoreFileList == null ? 0 : RestoreFileList.Count(file => file.Updated && file.Key != FileAndFolderNames.ConfigPath),
				OriginalSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
				TreatedSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
				HasWarnings = warningIcon
			};
		}

		/// <summary>
		/// Opens backup history, rolls back an interrupted backup if needed, then selects the
		/// version and builds the file list and progress totals. DoWork calls it before
		/// MainRestoreOperations because it fills BackupHistoryManager, BackupHistoryEntry and
		/// RestoreFileList.
		/// </summary>
		protected void PreRestoreOperations()
		{
			Log(MethodBase.GetCurrentMethod().Name, "Pre-restore operations...");

			BackupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstance(VmBackupFolder, TemporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProvider.BackupDataDbFileName, Logger);

			var rollbackProvider = ProviderFactory.GetIRollbackProvider(BackupHistoryManager, VmBackupFolder, Logger, false);
			// Rollback runs before GetBackupData, so the history read afterwards reflects the
			// folder as the rollback left it.
			if (rollbackProvider.IsRollbackRequired())
			{
				Log(MethodBase.GetCurrentMethod().Name, "ROLLBACK REQUIRED");

				ProgressObject.CurrentSubOperationCode = "ROLLBACK";
				ProgressObject.ShowMarquee = true;
				ProgressObject.AllowAbort = false;
				SetProgressObject(ProgressObject, false);

				Log(MethodBase.GetCurrentMethod().Name, "Starting rollback now...");
				rollbackProvider.PerformRollback(false, false);

				Log(MethodBase.GetCurrentMethod().Name, "Rollback completed successfully");
			}
			else
			{
				Log(MethodBase.GetCurrentMethod().Name, "Rollback not required");
			}

			Log(MethodBase.GetCurrentMethod().Name, "Preparing restore data...");
			ProgressObject.CurrentSubOperationCode = "PREPARING";
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;
			SetProgressObject(ProgressObject, false);

			// Paired with SetBackupData(false) in DoWork's finally block, which runs whenever
			// BackupHistoryManager exists, even if a later step here throws.
			BackupHistoryManager.GetBackupData(true);

			BackupHistoryEntry = BackupHistoryManager.GetHistoryEntry(RestoreParameters.VersionTime, TimestampType.EndWithMilliseconds, true);

			// Entries labelled V4MIGRATED cannot be restored with checksum verification; that
			// combination throws a coded error.
			if (BackupHistoryEntry.Label == "V4MIGRATED" && RestoreParameters.RestoreWithChecksumVerifications)
			{
				throw new Exception("ALTERR_VERIFICATION_BACKCOMP_001");
			}

			RestoreFileList = BackupHistoryManager.GetRestoreFileList(BackupHistoryEntry).ToList();

			// The file total leaves out the config path entry, matching FilesProcessedCount; the
			// byte total counts only Updated entries.
			ProgressObject.FileTotal = RestoreFileList.Count(file => file.Updated && file.Key != FileAndFolderNames.ConfigPath);
			ProgressObject.Total = RestoreFileList.Where(file => file.Updated).Sum(file => file.OriginalSize);
			ProgressObject.Current = 0;
			ProgressObject.FileCurrent = 0;
			SetProgressObject(ProgressObject, false);

			// Password check
			var hashTool = new HashTools();

			// The stored ECHash is compared with a hash of the upper-cased VM system id and the
			// parameter key. The check is skipped when either is empty, including when the key was
			// loaded from config into Password while DecryptionKey is empty.
			if (!string.IsNullOrEmpty(RestoreParameters.DecryptionKey) && !string.IsNullOrEmpty(BackupHistoryEntry.ECHash) && BackupHistoryEntry.ECHash != hashTool.HashPassword(Job.VirtualMachineSystemId.ToUpperInvariant(), RestoreParameters.DecryptionKey))
			{
				throw new Exception("ALTERR_BASERESTORECONTROLLER_004");
			}
		}

		/// <summary>
		/// Only switches progress to its completing state and clears the file total; overrides run
		/// after MainRestoreOperations has finished.
		/// </summary>
		protected virtual void PostRestoreOperations()
		{
			Log(MethodBase.GetCurrentMethod().Name, "Post restore operations...");

			ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;
			ProgressObject.FileTotal = 0;
			SetProgressObject(ProgressObject, false);
		}

		// ReSharper disable once VirtualMemberNeverOverridden.Global
		protected virtual void PlatformSpecificPreRestoreOperations()
		{
			// Virtual placeholder to override in desktop with any platform specific operations that need to take place before restore
		}

		/// <summary>
		/// Drives the whole job and returns a result instead of throwing for failures: each catch
		/// builds an error message and a result with the matching BaseResult. The finally block
		/// tags the message with host and VM identity, unlocks backup data, disposes the temporary
		/// folder only after success and marks progress COMPLETED.
		/// </summary>
		protected override BaseOperationResult DoWork()
		{
			var methodLabel = MethodBase.GetCurrentMethod().Name;
			ErrorMessage mainErrorMesssage = null;

			BaseOperationResult operationResult = null;
			// Cleared so the finally block can tell whether a temporary folder was created in this
			// run.
			TemporaryFolderProvider = null;
			try
			{
				Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodLabel), "Restore Controller: Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");

				StartActiveTime();

				// A cancelled job jumps to the OperationCanceledException handler before any
				// folder or parameter setup, giving a Cancelled result with the warning flag.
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
				Log(methodLabel, "Using temporary folder: " + TemporaryFolderProvider.FolderPath);

				InitialiseParameters();

				Logger.DebugLogFileList(VmBackupFolder, "Pre-local restore file list");

				// Verify whether location is in agent or not
				if (!AllowOperation(RestoreParameters.RestoreToHost, null, RestoreParameters.RestoreFromLocation, null, VmBackupFolder, out mainErrorMesssage))
				{
					operationResult = BuildOperationResult(BaseResult.Failed);
				}
				else
				{
					PreRestoreOperations(); // Must be executed before MainRestoreOperations as it ensures Hyper-V is up and ready to go
					PlatformSpecificPreRestoreOperations(); // Must be executed before MainRestoreOperations to prepare the environment for any restore tasks to be completed
					MainRestoreOperations(); // Must be executed before PostRestoreOperations as post restore operation rely on VM being restored first
					PostRestoreOperations();

					operationResult = BuildOperationResult(BaseResult.Success, WarningIcon);
				}
			}
			catch (ControllerException controllerException)
			{
				mainErrorMesssage = controllerException.ErrorMessage;
				mainErrorMesssage.AddTopLevelItem("ALTERR_BASERESTORECONTROLLER_006");
				operationResult = BuildOperationResult(controllerException.BaseResult);
			}
			catch (OperationCanceledException)
			{
				// Cancellation is recorded with Warning severity rather than Error.
				mainErrorMesssage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_007"), Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.Warning, true);
				operationResult = BuildOperationResult(BaseResult.Cancelled, true);
			}
			catch (Exception ex)
			{
				Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", ex);

				mainErrorMesssage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_008", ex), Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.Error, false);
				operationResult = BuildOperationResult(BaseResult.Failed);
			}
			finally
			{
				try
				{
					if (mainErrorMesssage != null)
					{
						mainErrorMesssage.HostGuid = Job.HostId ?? "";
						mainErrorMesssage.HostName = Job.HostName ?? "";
						mainErrorMesssage.VmGuid = Job.VirtualMachineSystemId ?? "";
						mainErrorMesssage.VmName = Job.VmName ?? "";

						Log(methodLabel, "MAIN EXCEPTION: Adding main error message object:");
						AddErrorMessage(mainErrorMesssage, false);
					}

					// Runs after failures too, as long as PreRestoreOperations created the
					// manager; an unlock failure is added as a warning and does not change the
					// result.
					if (BackupHistoryManager != null)
					{
						try
						{
							BackupHistoryManager.SetBackupData(false);
						}
						catch (Exception ex2)
						{
							Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), methodLabel), "ADDITIONAL EXCEPTION (WARNING): Cannot unlock backup data DB after restore", ex2);

							// ReSharper disable once InconsistentNaming
							var eTemp = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_005", ex2), Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.Error, false);
							eTemp.Severity = ErrorMessageSeverity.Warning;
							AddErrorMessage(eTemp, false);
						}
					}

					// After any result other than Success the temporary folder is left in place;
					// it is disposed only on success.
					if (TemporaryFolderProvider != null && operationResult != null && operationResult.JobResult == BaseResult.Success)
					{
						TemporaryFolderProvider.Dispose();
					}

					ProgressObject.CurrentSubOperationCode = "COMPLETED";
					SetProgressObject(ProgressObject, false);
				}
				catch (Exception ex)
				{
					Log(MethodBase.GetCurrentMethod().Name, ((operationResult != null && operationResult.JobResult == BaseResult.Success) ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:"));

					// ReSharper disable once InconsistentNaming
					var eTemp = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_009", ex), Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.Error, false);
					AddErrorMessage(eTemp, false);

					if (operationResult != null && operationResult.JobResult == BaseResult.Success)
					{
						operationResult = BuildOperationResult(BaseResult.Failed);
					}
				}
				finally
				{
					// Closes the log region opened at the top of DoWork, even when cleanup threw.
					Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodLabel), "Restore Controller");

					if (operationResult != null)
					{
						Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + operationResult.JobResult);
					}
				}
			}

			Log(methodLabel, "Exiting DoWork");

			return operationResult;
		}

		/// <summary>
		/// Gets the preloaded configuration data for restore operations
		/// </summary>
		public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, ILogProvider logProvider)
		{
			// Builds a RestorePreloadedConfig from the config database: the master encryption key
			// when the parameters ask for it, plus license details of the source VM's license and
			// of the destination host's license. License lookups that throw are logged as warnings
			// and leave their field as last assigned.
			logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");

			var contents = new RestorePreloadedConfig();

			// Get the DB data
			using (var ctx = config.DbContext)
			{
				using (var uow = ctx.CreateUnitOfWork(true))
				{
					//get settings
					if (((RestoreParameters)job.OperationParameters).LoadDecryptionKeyFromConfig)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieving decryption key from config db");
						contents.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
					}

					try
					{
						var vmEntry = uow.VirtualMachines.Get(job.VirtualMachineDbId, false);

						contents.LicenseDetailsOfSourceHost = uow.Licenses.Get(vmEntry.LicenseId, false);
						// Licenses other than Premium are verified and the stored details replaced
						// with the verified ones; Premium details are kept as read.
						if (contents.LicenseDetailsOfSourceHost != null && contents.LicenseDetailsOfSourceHost.Edition != Lannoto.Contracts.Data.Licensing.LicenseKeyEdition.Premium)
						{
							Lannoto.Contracts.Data.Licensing.LicenseDetails licenseDetails;
							Lannoto.Contracts.Data.Licensing.CannotUseLicenseKeyReason cannotUseReason;

							licensingProvider.VerifyLicenseKey(contents.LicenseDetailsOfSourceHost.SignedLicenseKey, contents.LicenseDetailsOfSourceHost.Deactivated, contents.LicenseDetailsOfSourceHost.DeactivationDate, out licenseDetails, out cannotUseReason);
							contents.LicenseDetailsOfSourceHost = licenseDetails;
						}
					}
					catch (Exception ex)
					{
						logProvider.TraceWarning(null, System.Reflection.MethodBase.GetCurrentMethod(), "Failed to get source host license details.  For now we will NULL the key only.", ex);
					}

					try
					{
						if (job.OperationParameters != null && job.OperationParameters is RestoreParameters)
						{
							var restoreParameters = job.OperationParameters as RestoreParameters;

							// The destination license is looked up only when RestoreToHost has a
							// non-empty id; otherwise LicenseDetailsOfDestHost stays unset.
							if (!string.IsNullOrEmpty(restoreParameters.RestoreToHost.ID))
							{
								var hostEntry = uow.Hosts.Get(restoreParameters.RestoreToHost.ID, false);

								contents.LicenseDetailsOfDestHost = uow.Licenses.Get(hostEntry.LicenseKeyId, false);
								if (contents.LicenseDetailsOfDestHost != null && contents.LicenseDetailsOfDestHost.Edition != Lannoto.Contracts.Data.Licensing.LicenseKeyEdition.Premium)
								{
									Lannoto.Contracts.Data.Licensing.LicenseDetails licenseDetails;
									Lannoto.Contracts.Data.Licensing.CannotUseLicenseKeyReason cannotUseReason;

									licensingProvider.VerifyLicenseKey(contents.LicenseDetailsOfDestHost.SignedLicenseKey, contents.LicenseDetailsOfDestHost.Deactivated, contents.LicenseDetailsOfDestHost.DeactivationDate, out licenseDetails, out cannotUseReason);
									contents.LicenseDetailsOfDestHost = licenseDetails;
								}
							}
						}
					}
					catch (Exception ex)
					{
						logProvider.TraceWarning(null, System.Reflection.MethodBase.GetCurrentMethod(), "Failed to get dest host license details.  For now we will NULL the key only.", ex);
					}
				}
			}

			return contents;
		}

		/// <summary>
		/// Points the job's restore-from location at the entry in updatedBackupLocations with the
		/// same id, compared case-insensitively, and saves sharing details for matched entries
		/// only. With several matches the last becomes the restore location and all are saved; with
		/// none, an empty list is saved.
		/// </summary>
		public static void SetShareableBackupLocations(Job job, IConfig config, IEnumerable<LocalBackupLocation> updatedBackupLocations, ILogProvider logProvider)
		{
			var methodLabel = MethodBase.GetCurrentMethod().Name;

			logProvider.Trace(methodLabel, "Updating local locations with shared details and saving them to config");
			var backupLocationsToShare = new List<LocalBackupLocation>();

			var restoreParameters = (RestoreParameters)job.OperationParameters;
			foreach (var backupLocation in updatedBackupLocations)
			{
				if (restoreParameters.RestoreFromLocation != null && restoreParameters.RestoreFromLocation.ID.Equals(backupLocation.ID, StringComparison.OrdinalIgnoreCase))
				{
					restoreParameters.RestoreFromLocation = backupLocation;
					backupLocationsToShare.Add(backupLocation);
				}
			}

			// Update the config
			using (var ctx = config.DbContext)
			{
				using (var uow = ctx.CreateUnitOfWork(false))
				{
					uow.BackupLocations.SetSharingDetails(backupLocationsToShare);
					// Sharing details are written only when SaveChanges runs inside this unit of
					// work.
					uow.SaveChanges();
				}
			}
		}
	}
}
