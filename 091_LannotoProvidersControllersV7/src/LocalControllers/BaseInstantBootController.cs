/*
 * Runs an instant boot of a backed-up virtual machine as a job, with subclasses supplying the boot
 * itself through MainRestoreOperations. DoWork creates a temporary folder and calls
 * InitialiseParameters, which reads the job's parameters and preloaded config, picks the password,
 * prepares the session's backup location, opens the repository realm and builds the restore
 * provider. DoWork then checks AllowOperation and runs the pre-restore, platform-specific, main
 * and post-restore steps in that order, because each step reads fields such as InstantBootParams,
 * Password, RestoreFileList and EncKey that earlier steps set. Every outcome is reported both as a
 * BaseOperationResult and as a status on the instant boot session. The finally block clears the
 * key, records restored VM details and attaches error messages. The static GetConfigurationData
 * builds the preloaded config from the database when a job arrives without one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Runtime;
using Lannoto.Contracts.Data.Stats;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Hyper;
using Lannoto.Contracts.Interfaces.DataTransfer.Licensing;
using Lannoto.Contracts.Interfaces.DataTransfer.CloudBackup;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Runtime;
using Lannoto.Contracts.Interfaces.Stats;
using Lannoto.Providers.ControllersV5;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.HyperV.Export;
using RenvaNor.Contracts.Data.CloudStorage;
using RenvaNor.Contracts.Interfaces.CloudStorage;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV7.LocalControllers {

	/// <summary>
	/// Class which encapsulates the common restore controller functions
	/// </summary>
	public abstract class BaseInstantBootController : BaseOperationController {
		
		/// <summary>
		/// The folder to store the decompressed restored content
		/// </summary>
		protected string VmBackupFolder;

		/// <summary>
		/// List of files from backup history (to restore)
		/// </summary>
		protected List<BackupFile> RestoreFileList;

		/// <summary>
		/// History entry we are restoring
		/// </summary>
		protected BackupHistory BackupHistoryEntry;

		/// <summary>
		/// A folder provider for temporary files/folders
		/// </summary>
		protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;


		/// <summary>
		/// A restore provider implementing IRestoreProvider
		/// </summary>
		protected IRestoreProvider RestoreProvider;
		
		/// <summary>
		/// The location of Realm Data Folder for the restore
		/// </summary>
		protected string RealmDataFolder;

		/// <summary>
		/// Parameters for the InstantBoot.
		/// </summary>
		protected InstantBootParameters InstantBootParams;

		/// <summary>
		/// Interface for querying a backup's history.
		/// </summary>
		protected IBackupHistoryManager BackupHistoryManager;

		/// <summary>
		/// Password for the restore operation, based on the value in the parameters, or the server setting.
		/// </summary>
		protected string Password;
		
		/// <summary>
		/// Strongly typed preloaded config object
		/// </summary>
		protected InstantBootPreloadedConfig InstantBootPreloadedConfig;

		/// <summary>
		/// The encryption key for this restore (derived from password + salt)
		/// </summary>
		protected EncryptionKey EncKey;

		/// <summary>
		/// The Customer ID associated with this restore (only for repo stores)
		/// </summary>
		protected string CustomerId;

		/// <summary>
		/// The configuration provider for the realm
		/// </summary>
		protected IConfigurationProvider ConfigurationProvider;

		/// <summary>
		/// Provider base class for interacting with repository
		/// </summary>
		protected RepositoryProvider RepoProvider;

		/// <summary>
		/// Performs the restore operation
		/// </summary>
		protected abstract void MainRestoreOperations();

		/// <summary>
		/// Adds a restore corruption warning to the error messages
		/// </summary>
		protected void AddCorruptionWarning()
		{
			// The error code travels as the exception message, and ErrorMessageHandler turns it
			// into a Verify-type warning tied to this job's ID.
			base.AddErrorMessage(ErrorMessageHandler.BuildFromException(
				DateTime.Now, new Exception(
					"ALTERR_RESTORECORRUPTION_001"),
					Job.ID,
					ErrorMessageOperationType.Verify,
					ErrorMessageSeverity.Warning));
			// DoWork passes WarningIcon to BuildOperationResult on the success path, so a
			// corruption warning yields a successful result with HasWarnings set rather than a
			// failure.
			WarningIcon = true;
		}

		/// <summary>
		/// Only logs construction; all restore fields stay null until DoWork and
		/// InitialiseParameters fill them.
		/// </summary>
		protected BaseInstantBootController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "")
			: base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
		{
			// logProvider may be null here, so the trace is guarded.
			if (logProvider != null) logProvider.Trace(logProvider.GetTypeMethodLabel(base.GetType().ToString(), "ctor"), "Instantiating BaseInstantBootController");
		}

		/// <summary>
		/// Builds the repository provider from ConfigurationProvider and the temporary folder path,
		/// so it must run after both are set and after the restore location has been prepared. It
		/// opens the realm at that location, checks the VM for the requested customer, cluster and
		/// version, then reads the VM folder and data folder from the selected realm path provider.
		/// </summary>
		private void SetVmBackupFolder()
		{
			RepoProvider = new RepositoryProvider(ConfigurationProvider,
				TemporaryFolderProvider.FolderPath, Logger);
			RepoProvider.OpenRealmFolder(InstantBootParams.RestoreFromLocation.ToString());
			// Any exception from the health check propagates to DoWork's catch before any folder
			// path is recorded.
			RepoProvider.CheckVmHealthForRestore(CustomerId,
				Job.ClusterId, Job.VirtualMachineSystemId,
				InstantBootParams.VersionTime);
			VmBackupFolder = RepoProvider.SelectedRealmPathProvider.GetVmFolder(CustomerId, Job.ClusterId, Job.VirtualMachineSystemId);
			// RealmDataFolder is read only by DoWork's debug file listing.
			RealmDataFolder = RepoProvider.SelectedRealmPathProvider.DataFolder;
			Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Calculated VM backup folder as: " + VmBackupFolder);
		}

		/// <summary>
		/// Order inside matters: preloaded config, parameter checks, password, session status,
		/// progress, configuration provider, location preparation, realm folders, restore provider.
		/// Each validation failure throws into DoWork's catch, which updates the session only if
		/// InstantBootParams is already set.
		/// </summary>
		private void InitialiseParameters()
		{
			var thisMethodName = MethodInfo.GetCurrentMethod().Name;
			
			//get the preloaded config and cast as a InstantBootPreloadedConfig
			InstantBootPreloadedConfig = Job.PreloadedConfig
				as InstantBootPreloadedConfig;

			if (InstantBootPreloadedConfig == null) {
				// With no preloaded config, the config is read from the database through
				// GetConfigurationData and stored back on the job so later code sees the same
				// object.
				Log(MethodInfo.GetCurrentMethod().Name,
					"PreloadedConfig is NULL. Must call GetConfigurationData");
				//if the preloaded config is null, it means the job was not sent from the management client
				//this can only happen when a job is ran from the scheduler
				//so we must read the config data from the database
				InstantBootPreloadedConfig
					= GetConfigurationData(
						Job, ProviderFactory.Config,
						ProviderFactory.LicensingProvider,
						Logger)
							as InstantBootPreloadedConfig;
				Job.PreloadedConfig = InstantBootPreloadedConfig;
			}
			Log(MethodInfo.GetCurrentMethod().Name,
				"PreloadedConfig cast to InstantBootPreloadedConfig");

			if (Job.OperationParameters == null) {
				throw new ArgumentNullException(Job.GetType().ToString(),
					"BaseOperationParameters are not not set to an instance");
			}

			// This is an exact type comparison, so a subclass of InstantBootParameters is rejected
			// here even though the as-cast below would accept it.
			if (Job.OperationParameters.GetType() != typeof(InstantBootParameters)) {
				throw new InvalidCastException(
					"BaseOperationParameters are not of type InstantBootParameters");
			}

			InstantBootParams = Job.OperationParameters as InstantBootParameters;

			// Reached only after the exact type check passed, so this is a second guard against
			// the same case.
			if (InstantBootParams == null) {
				throw new InvalidCastException(
					"BaseOperationParameters are not of type InstantBootParameters");
			}

			if (InstantBootParams.RestoreFromLocation == null) {
				throw new NullReferenceException("InstantBootParameters.RestoreFromLocation");
			}

			// Server backup locations are refused with an error code after InstantBootParams is
			// set, so DoWork's catch still marks the session Failed.
			if (InstantBootParams.RestoreFromLocation is ServerBackupLocation) {
				Log(MethodInfo.GetCurrentMethod().Name,
					"Cannot boot from a Server Backup Location.");
				throw new Exception("ALTERR_BASERESTORECONTROLLER_001");
			}

			// SpecifyKind relabels the kind without shifting the clock value, so 10:00 of
			// unspecified kind becomes 10:00 UTC; PreRestoreOperations then looks up history with
			// this value as server UTC time.
			InstantBootParams.VersionTime = DateTime.SpecifyKind(
				InstantBootParams.VersionTime, DateTimeKind.Utc);

			//get the results object from the job and set the retrospective info
			Job.OperationRetrospective = new InstantBootRetrospective() {
				OriginalHost = new Host() {
					ID = Job.HostId,
					HostName = Job.HostName,
					HostLabel = Job.HostLabel,
					HostType = Job.HostType
				},
				RestoreToHost = InstantBootParams.RestoreToHost,
				OriginalVirtualMachine = new VirtualMachine() {
					ID = Job.VirtualMachineDbId,
					VirtualMachineSystemId = Job.VirtualMachineSystemId
				},
				RestoredAsVirtualMachine = new VirtualMachine() {
					VirtualMachineName = InstantBootParams.NewRestoreVmName
				},
				RestoredFromLocation = InstantBootParams.RestoreFromLocation
			};
			// DoWork's finally tests Job.OperationRetrospective for this type to tell whether
			// initialisation got this far before reading the restored VM details.
			Log(MethodInfo.GetCurrentMethod().Name,
				"Job OperationRetrospective set");

			if (Logger != null) {
				Log(thisMethodName, "InstantBootParameters VM Name: " + InstantBootParams.OldRestoreVmName);
				Log(thisMethodName, "InstantBootParameters NewRestoreVmName: " + InstantBootParams.NewRestoreVmName);
				Log(thisMethodName, "InstantBootParameters Version: " + InstantBootParams.VersionTime.ToLongDateString() + " " + InstantBootParams.VersionTime.ToLongTimeString());
				Log(thisMethodName, "InstantBootParameters Overwrite: " + InstantBootParams.Overwrite);
				Log(thisMethodName, "InstantBootParameters DataStoreName: " + InstantBootParams.DataStoreName);
				// Only whether a decryption key is present is logged, never its value.
				Log(thisMethodName, "InstantBootParameters DecryptionKey populated: " + !string.IsNullOrEmpty(InstantBootParams.DecryptionKey));
				Log(thisMethodName, "InstantBootParameters DisableNicCard: " + InstantBootParams.DisableNicCard);
				Log(thisMethodName, "InstantBootParameters FreeSpaceOverride: " + InstantBootParams.FreeSpaceOverride);
				Log(thisMethodName, "InstantBootParameters LoadDecryptionKeyFromConfig: " + InstantBootParams.LoadDecryptionKeyFromConfig);
				Log(thisMethodName, "InstantBootParameters MainRestorePath: " + InstantBootParams.MainRestorePath);
				Log(thisMethodName, "InstantBootParameters VhdRestorePath: " + InstantBootParams.VhdRestorePath);
				Log(thisMethodName, "InstantBootParameters Overwrite: " + InstantBootParams.Overwrite);
				Log(thisMethodName, "InstantBootParameters RestoreFromLocation: " + InstantBootParams.RestoreFromLocation);
				Log(thisMethodName, "InstantBootParameters RestoreToHost: " + InstantBootParams.RestoreToHost);
				Log(thisMethodName, "InstantBootParameters SandboxRestore: " + InstantBootParams.SandboxRestore);
				Log(thisMethodName, "InstantBootParameters Customer ID: " + InstantBootParams.CustomerId);
			}

			CustomerId = InstantBootParams.CustomerId;

			// The password comes from the parameters when LoadDecryptionKeyFromConfig is false,
			// even if empty; otherwise from the preloaded config, and a missing config throws. An
			// empty password only fails later, in PreRestoreOperations, and only when the history
			// entry has an ECHash.
			if (!InstantBootParams.LoadDecryptionKeyFromConfig) {
				Password = InstantBootParams.DecryptionKey;
				Log(thisMethodName, "Password set from parameters");
			} else if (InstantBootPreloadedConfig != null) {
				Password = InstantBootPreloadedConfig.EncryptionKey;
				Log(thisMethodName, "Password loaded from config");
			} else {
				Log(MethodInfo.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
				throw new Exception("ALTERR_BASERESTORECONTROLLER_002");
			}

			// The session becomes InProgress only after parameters and password are validated, so
			// earlier failures move it straight to Failed in DoWork's catch.
			ProviderFactory.InstantBootSessionProvider.SetStatus(
				InstantBootParams.InstantBootSessionId,
				InstantBootStatus.InProgress);

			// Progress starts as a marquee with abort and pause off; PreRestoreOperations later
			// sets Total and Current once the file list is known.
			ProgressObject = new BaseProgressObject() {
				AllowAbort = false,
				AllowPause = false,
				ShowMarquee = true,
				CurrentOperationCode = "INSTANTBOOT",
				CurrentSubOperationCode = "PREPARING"
			};
			SetProgressObject(ProgressObject);

			ConfigurationProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(
				ProviderFactory.ProfileFolderProvider,
				Logger);

			Log(thisMethodName, "Preparing backup location...");
			// RestoreFromLocation from the job is replaced by the session's backup location, and
			// that replaced value is what gets prepared, opened and passed to the restore
			// provider.
			InstantBootParams.RestoreFromLocation = ProviderFactory.InstantBootSessionProvider.GetSessionDetails(InstantBootParams.InstantBootSessionId).BackupLocation;
			ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(
				ProviderFactory.DriveProvider, Logger,
				InstantBootParams.RestoreFromLocation, false);

			// SetVmBackupFolder needs ConfigurationProvider and the prepared location, which is
			// why it comes after both.
			SetVmBackupFolder();

			// The VM folder computed by SetVmBackupFolder is replaced by the location's string
			// form; this is the value AllowOperation, the debug listing and the restore provider
			// receive.
			VmBackupFolder = InstantBootParams.RestoreFromLocation.ToString();
			Log(thisMethodName, "Calculated VM backup folder as: " + VmBackupFolder);

			// The provider gets the temporary folder path, which DoWork leaves on disk when the
			// job does not succeed.
			RestoreProvider = ProviderFactory.GetIRestoreProvider(VmBackupFolder, InstantBootParams.RestoreFromLocation, Logger, TemporaryFolderProvider.FolderPath);

			Log(thisMethodName, "Exiting " + thisMethodName);
		}

		/// <summary>
		/// Builds the result object for the controller based on the provided result code.
		/// </summary>
		/// <param name="result">
		/// Result to set.
		/// </param>
		/// <param name="warningIcon">
		/// Whether to display the warning icon.
		/// </param>
		/// <returns>
		/// BaseOperationResult
		/// </returns>
		protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
		{
			// Also used on failure paths, where RestoreFileList may still be null because
			// PreRestoreOperations never ran; all counts and sizes are then 0.
			Log(MethodInfo.GetCurrentMethod().Name,
				"Building restore result: " + result);

			// Active time is stopped first so ActiveDuration reads a final value.
			StopActiveTime();

			var currentTime = DateTime.Now;
			// TotalDuration runs from Job.OperationTime to now, so a job started at 10:00:00 that
			// ends at 10:05:30 reports 330 seconds. FilesProcessedCount counts only updated files
			// other than the config path, while both size totals sum every file in the list.
			return new BaseOperationResult {
				TimeEnded = currentTime,
				TimeStarted = Job.OperationTime,
				ActiveDuration = (long)ActiveTime.TotalSeconds,
				JobResult = result,
				TotalDuration = (long)currentTime.Subtract(Job.OperationTime).TotalSeconds,
				FilesProcessedCount = RestoreFileList == null
					? 0
					: RestoreFileList.Count(file => file.Updated && file.Key != FileAndFolderNames.ConfigPath),
				OriginalSizeProcessed = RestoreFileList == null
					? 0
					: RestoreFileList.Sum(file => file.OriginalSize),
				TreatedSizeProcessed = RestoreFileList == null
					? 0
					: RestoreFileList.Sum(file => file.OriginalSize),
				HasWarnings = warningIcon
			};
		}

		/// <summary>
		/// Loads the history entry and file list from the session's history manager, sets the
		/// progress total, then checks the password against the entry's stored key check value. It
		/// must run after InitialiseParameters and before MainRestoreOperations, which relies on
		/// RestoreFileList and EncKey.
		/// </summary>
		protected void PreRestoreOperations()
		{
			Log(MethodInfo.GetCurrentMethod().Name, "Pre-restore operations...");

			//populate the file list
			BackupHistoryManager = ProviderFactory.InstantBootSessionProvider.GetSessionDetails(InstantBootParams.InstantBootSessionId).BackupHistoryManager;
			BackupHistoryEntry = BackupHistoryManager.GetHistoryEntry(
				InstantBootParams.VersionTime,
				TimestampType.ServerUtcTime, true);

			// A history entry with this label cannot be restored with checksum verification, so
			// that combination is rejected before the file list is loaded.
			if (BackupHistoryEntry.Label == "V4MIGRATED" &&
				InstantBootParams.RestoreWithChecksumVerifications) {
				throw new Exception("ALTERR_VERIFICATION_BACKCOMP_001");
			}

			RestoreFileList
				= BackupHistoryManager.GetRestoreFileList(BackupHistoryEntry).ToList();

			// The progress total counts only updated files: files of 100, 200 and 50 bytes with
			// only the first two updated give 300.
			ProgressObject.Total = RestoreFileList
				.Where(file => file.Updated)
				.Sum(file => file.OriginalSize);
			ProgressObject.Current = 0;
			SetProgressObject(ProgressObject);

			// A non-empty ECHash marks an encrypted backup, so a password is required and the key
			// derived from it must produce the same check value as the stored hash. A mismatch
			// throws before MainRestoreOperations reads any data.
			if (!string.IsNullOrEmpty(BackupHistoryEntry.ECHash)) {
				if (string.IsNullOrEmpty(Password)) {
					throw new Exception("ALTERR_BASERESTORECONTROLLER_004");
				}
				// The key is kept in a field so DoWork's finally can clear it whatever the
				// outcome.
				EncKey = EncryptionKey.Create(EncryptionAlgorithm.AES_256_CBC_HMAC_SHA1,
					Password, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper,
					100000);
				if (BackupHistoryEntry.ECHash != EncKey.GenerateKeyCheckValue().ToString()) {
					throw new Exception("ALTERR_BASERESTORECONTROLLER_011");
				}
			}
		}

		/// <summary>
		/// Code that needs to be run after the restore is done (whether it fails or not).
		/// </summary>
		protected virtual void PostRestoreOperations()
		{
			// DoWork calls this only after MainRestoreOperations returns without throwing; failure
			// paths skip it.
			Log(MethodInfo.GetCurrentMethod().Name,
				"Post instant boot operations...");

			ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;
			ProgressObject.FileTotal = 0;
			SetProgressObject(ProgressObject);
		}

		/// <summary>
		/// Empty hook, called after PreRestoreOperations and before MainRestoreOperations, so
		/// overrides see the file list and key already loaded.
		/// </summary>
		protected virtual void PlatformSpecificPreRestoreOperations()
		{
		}

		/// <summary>
		/// Runs the whole job and always returns a result built by BuildOperationResult, turning
		/// exceptions into session statuses and error messages rather than letting them escape.
		/// </summary>
		protected override BaseOperationResult DoWork()
		{
			var thisMethodName = MethodInfo.GetCurrentMethod().Name;

			ErrorMessage mainErrorMessage = null;
			BaseOperationResult operationResult = null;
			// Reset so the finally block disposes only a folder created by this run.
			TemporaryFolderProvider = null;
			try {
				Logger.StartRegion(
					Logger.GetTypeMethodLabel(this.GetType().ToString(),
						MethodInfo.GetCurrentMethod().Name),
					"Restore Controller: " +
						"Virtual Machine = " + Job.VirtualMachineSystemId +
						" (" + Job.VmName + ")");
				StartActiveTime();
				
				// A job cancelled before it starts throws at once and goes through the
				// cancellation branch of the catch, giving CancelledUser with a warning.
				if (Job.Cancelled) {
					ProgressObject = new BaseProgressObject() {
						AllowAbort = false,
						AllowPause = false,
						ShowMarquee = true,
						CurrentOperationCode = "INSTANTBOOT",
						CurrentSubOperationCode = "CANCELLING"
					};
					throw new OperationCanceledException();
				}

				TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);
				Log(thisMethodName, "Using temporary folder: " + TemporaryFolderProvider.FolderPath);

				InitialiseParameters();

				Logger.DebugLogFileList(VmBackupFolder, "Pre-local restore VM file list");
				Logger.DebugLogFileList(RealmDataFolder, "Pre-local restore realm data file list");

				// AllowOperation can fill mainErrorMessage through the ref argument; when it
				// refuses, the session is marked Failed with that message, no restore step runs,
				// and the finally block attaches the message.
				if (!this.AllowOperation(InstantBootParams.RestoreToHost, null, InstantBootParams.RestoreFromLocation, null, VmBackupFolder, ref mainErrorMessage)) {
					ProviderFactory.InstantBootSessionProvider.SetStatus(
						InstantBootParams.InstantBootSessionId,
						InstantBootStatus.Failed,
						mainErrorMessage);
						operationResult = BuildOperationResult(BaseResult.FailedUnknown, false);
				} else {
			
					// These four calls must keep this order, since each reads state set by the one
					// before.
					PreRestoreOperations();

					PlatformSpecificPreRestoreOperations();
					
					MainRestoreOperations();

					PostRestoreOperations();

					// On success the session moves to Running rather than to a finished status.
					ProviderFactory.InstantBootSessionProvider.SetStatus(
						InstantBootParams.InstantBootSessionId,
						InstantBootStatus.Running);
					
					// WarningIcon carries warnings raised during the run, such as
					// AddCorruptionWarning, into HasWarnings.
					operationResult = BuildOperationResult(BaseResult.SuccessCompleted, WarningIcon);
				}
			}

			catch (Exception e) {
				// Unwrapping lets the type checks below match a controller or cancellation
				// exception even when it arrives wrapped.
				var unwrappedException = Lannoto.Base.Errors.WrappedException.Unwrap(e);
				Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "MAIN EXCEPTION IN CONTROLLER", unwrappedException);
				var candidateCancelledOperationException = unwrappedException
					as OperationCanceledException;
				var controllerException = unwrappedException
					as ControllerException;

				// Controller exceptions keep their own error message, gain an extra top-level item
				// and keep their own BaseResult. Cancellation gives a Cancelled session, a warning
				// message and CancelledUser. Anything else wraps the original exception in a new
				// error and gives FailedUnknown.
				if (controllerException != null)
				{
					mainErrorMessage = controllerException.ErrorMessage;
					mainErrorMessage.AddTopLevelItem("ALTERR_BASERESTORECONTROLLER_006");
					
					// A null InstantBootParams means the failure came before parameters were read,
					// so there is no session ID to update.
					if (InstantBootParams != null) {
						ProviderFactory.InstantBootSessionProvider.SetStatus(
							InstantBootParams.InstantBootSessionId,
							InstantBootStatus.Failed,
							mainErrorMessage);
					}
					
					operationResult = BuildOperationResult(controllerException.BaseResult, false);
				}
				else if (candidateCancelledOperationException != null)
				{
					if (InstantBootParams != null) {
						ProviderFactory.InstantBootSessionProvider.SetStatus(
							InstantBootParams.InstantBootSessionId,
							InstantBootStatus.Cancelled);
					}
					
					mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_007"), Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.Warning, true);
					operationResult = BuildOperationResult(BaseResult.CancelledUser, true);
				}
				else 
				{
					mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_008", unwrappedException), Job.ID, ErrorMessageOperationType.Restore);

					if (InstantBootParams != null) {
						ProviderFactory.InstantBootSessionProvider.SetStatus(
							InstantBootParams.InstantBootSessionId,
							InstantBootStatus.Failed,
							mainErrorMessage);
					}
					
					operationResult = BuildOperationResult(BaseResult.FailedUnknown);
				}
			}
			finally {
				try {
					// Key material is cleared on every outcome, including failures before and
					// after it was created.
					if (EncKey != null) {
						EncKey.Clear();
						EncKey = null;
					}

					if (InstantBootParams != null && Job.OperationRetrospective is InstantBootRetrospective) {
						// Skipped when InitialiseParameters threw before the retrospective was
						// assigned; InstantBootParams is set before that point.
						ProviderFactory.InstantBootSessionProvider.SetRestoredVirtualMachineDetails(InstantBootParams.InstantBootSessionId, ((InstantBootRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId, InstantBootParams.NewRestoreVmName);
						Log(thisMethodName, "Restored VM Details set in Instant Boot Session");
					}


					// The main message is stamped with host and VM identity from the job, using
					// empty strings where these are null.
					if (mainErrorMessage != null) {
						mainErrorMessage.HostGuid = this.Job.HostId ?? "";
						mainErrorMessage.HostName = this.Job.HostName ?? "";
						mainErrorMessage.VmGuid = this.Job.VirtualMachineSystemId ?? "";
						mainErrorMessage.VmName = this.Job.VmName ?? "";
						Log(thisMethodName, "MAIN EXCEPTION: Adding main error message object:");
						AddErrorMessage(mainErrorMessage);
					}
					
					if (TemporaryFolderProvider != null &&
						operationResult != null &&
						operationResult.JobResult == BaseResult.SuccessCompleted){
							// Keep the temporary folder when the result is not successful
							TemporaryFolderProvider.Dispose();
					}
					
					// COMPLETED is set on every path; if ProgressObject is still null, the
					// resulting exception is handled by the catch below.
					ProgressObject.CurrentSubOperationCode = "COMPLETED";
					SetProgressObject(ProgressObject);
				}
				catch (Exception e) {
					// Exceptions from cleanup become separate error messages. Only when the run
					// had succeeded is the result downgraded to FailedUnknown and the session
					// marked Failed; an earlier failure result is kept as it is.
					Log(MethodInfo.GetCurrentMethod().Name, operationResult != null &&
						operationResult.JobResult == BaseResult.SuccessCompleted
							? "MAIN EXCEPTION: Adding error message encountered in finally block:"
							: "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");
					
					var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_009", e), Job.ID, ErrorMessageOperationType.Restore);
					AddErrorMessage(errorMessage);

					//if this is the only exception, change the operation result to failed
					if (operationResult != null &&
						operationResult.JobResult == BaseResult.SuccessCompleted)
					{
						if (InstantBootParams != null) {
							ProviderFactory.InstantBootSessionProvider.SetStatus(
								InstantBootParams.InstantBootSessionId,
								InstantBootStatus.Failed,
								errorMessage);
						}

						operationResult = BuildOperationResult(BaseResult.FailedUnknown);
					}
				}
				finally {
					// Closing the region here keeps the log region opened at the start of DoWork
					// balanced even when cleanup throws.
					Logger.EndRegion(Logger.GetTypeMethodLabel(this.GetType().ToString(), thisMethodName), "Restore Controller");
					if (operationResult != null) {
						Log(MethodInfo.GetCurrentMethod().Name, "CONTROLLER RESULT = " + operationResult.JobResult);
					}
				}
			}

			Log(thisMethodName, "Exiting DoWork");
			return operationResult;
		}

		/// <summary>
		/// Gets the configuration data required for the controller.
		/// </summary>
		/// <param name="job">Current job</param>
		/// <param name="config">Config provider</param>
		/// <param name="licensingProvider">The licensing provider</param>
		/// <param name="logProvider">Logger instance</param>
		public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, ILogProvider logProvider)
		{
			// Static so it can run without a controller instance. It opens a DbContext and a unit
			// of work, loads the master key when the parameters ask for it, then loads and
			// verifies the source and destination host licenses. License failures are only logged,
			// and the config is returned anyway.
			logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Getting Configuration Data");
			var configurationData = new InstantBootPreloadedConfig();
			using (var dbContext = config.DbContext) {
				using (var uow = dbContext.CreateUnitOfWork(true)) {
					//master database check to see if a decryption key is needed
					//if the parameter "loadDecryptionKeyFromConfig" is set to true, i.e doing a server restore or part.
					//the encryption key is fetched from the config db.
					if (((InstantBootParameters)job.OperationParameters).LoadDecryptionKeyFromConfig) {
						logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Retrieving decryption key from config db");
						configurationData.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
						logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Retrieved master encryption key");
					}

					try {
						var sourceHost = uow.Hosts.Get(job.HostId);
						configurationData.LicenseDetailsOfSourceHost =
							uow.Licenses.Get(sourceHost.LicenseKeyId);

						// Licenses whose Edition is NotSet are kept as read; others are replaced
						// by the details VerifyLicenseKey returns, and cannotUseReason is not
						// used.
						if (configurationData.LicenseDetailsOfSourceHost != null &&
							configurationData.LicenseDetailsOfSourceHost.Edition !=
								LicenseKeyEdition.NotSet) {
							LicenseDetails updatedLicenseDetails;
							CannotUseLicenseKeyReason cannotUseReason;
							licensingProvider.VerifyLicenseKey(configurationData.LicenseDetailsOfSourceHost.SignedLicenseKey,
								configurationData.LicenseDetailsOfSourceHost.Deactivated,
								configurationData.LicenseDetailsOfSourceHost.DeactivationDate,
								out updatedLicenseDetails, out cannotUseReason);
							configurationData.LicenseDetailsOfSourceHost = updatedLicenseDetails;
						}
					}
					catch (Exception) {
						// The failure is swallowed: LicenseDetailsOfSourceHost keeps whatever it
						// held when the exception occurred, and stays null if the host lookup
						// itself threw.
						logProvider.Trace(MethodInfo.GetCurrentMethod().Name,
							"Failed to get source host license details.  For now we will NULL the key only.");
					}

					try {
						if (job.OperationParameters != null && job.OperationParameters
							is InstantBootParameters) {
							var restoreOperationParameters =
								job.OperationParameters as InstantBootParameters;
							// The destination license is looked up only when RestoreToHost has an
							// ID; a null RestoreToHost throws inside the try and is only logged.
							if (!string.IsNullOrEmpty(restoreOperationParameters.RestoreToHost
								.ID)) {
								var destinationHost =
									uow.Hosts.Get(
										restoreOperationParameters.RestoreToHost.ID);
								configurationData.LicenseDetailsOfDestHost =
									uow.Licenses.Get(destinationHost.LicenseKeyId);

								if (configurationData.LicenseDetailsOfDestHost != null &&
									configurationData.LicenseDetailsOfDestHost.Edition !=
										LicenseKeyEdition.NotSet) {
									LicenseDetails updatedLicenseDetails;
									CannotUseLicenseKeyReason cannotUseReason;
									licensingProvider.VerifyLicenseKey(configurationData.LicenseDetailsOfDestHost.SignedLicenseKey,
										configurationData.LicenseDetailsOfDestHost.Deactivated,
										configurationData.LicenseDetailsOfDestHost.DeactivationDate,
										out updatedLicenseDetails, out cannotUseReason);
									configurationData.LicenseDetailsOfDestHost =
										updatedLicenseDetails;
								}
							}
						}
					}
					catch (Exception) {
						logProvider.Trace(MethodInfo.GetCurrentMethod().Name,
							"Failed to get dest host license details.  For now we will NULL the key only.");
					}
				}
			}

			// Returned even when both license lookups failed, so callers may receive null license
			// details.
			return configurationData;
		}
	}
}
