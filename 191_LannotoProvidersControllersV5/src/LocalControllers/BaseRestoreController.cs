/*
 * Runs a restore job for one virtual machine as the shared base for concrete restore controllers.
 * DoWork drives a fixed order: it creates a temporary folder, calls InitialiseParameters to
 * validate the job and resolve the backup folder, key and restore provider, and asks
 * AllowOperation whether to go on. It then runs PreRestoreOperations (rollback check, history
 * entry, file list, key check), the platform hook, the subclass's MainRestoreOperations and
 * PostRestoreOperations. Its finally block records errors, calls SetBackupData on the history
 * manager and builds the result. The static helpers load licensing and key data from config and
 * handle sharing of a local backup location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities.Hashes;
using Lannoto.Contracts;
using Lannoto.Contracts.Config;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.Extensions;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV5.LocalControllers
{
	public abstract class BaseRestoreController : BaseOperationController
	{
		#region FIELDS AND PROPERTIES

		/// <summary>
		/// String form of the restore-from location, set in InitialiseParameters after any remote
		/// conversion; the history manager, rollback provider and restore provider are all built
		/// from it.
		/// </summary>
		protected string VmBackupFolder;
		/// <summary>
		/// Filled by PreRestoreOperations from the chosen history entry; it stays null if the job
		/// fails earlier, which BuildOperationResult treats as zero files and zero bytes.
		/// </summary>
		protected List<BackupFile> RestoreFileList;
		protected BackupHistory BackupHistoryEntry;
		/// <summary>
		/// Created in DoWork before InitialiseParameters, which needs its FolderPath for the
		/// restore provider; PreRestoreOperations also passes it to the history manager.
		/// </summary>
		protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
		protected IRestoreProvider RestoreProvider;
		protected RestoreParameters RestoreParameters;
		protected IBackupHistoryManager BackupHistoryManager;
		/// <summary>
		/// Key for the encrypted backup, taken either from the parameters or from the preloaded
		/// config, depending on LoadDecryptionKeyFromConfig.
		/// </summary>
		protected string Password;
		/// <summary>
		/// Either supplied on the job or loaded by GetConfigurationData, then stored back on the
		/// job.
		/// </summary>
		protected RestorePreloadedConfig RestorePreloadedConfig;

		#endregion

		#region CTOR

		protected BaseRestoreController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "")
			: base(job,  providerFactory, logProvider, remote, remoteInvokerAddress)
		{
			// The trace is guarded because the logger argument may be null here, unlike in the
			// rest of the class, which uses Logger directly.
			if (logProvider != null) logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"), "Instantiating BaseRestoreController");
		}

		#endregion

		#region PROTECTED METHODS

		/// <summary>
		/// Called by DoWork only after PreRestoreOperations and
		/// PlatformSpecificPreRestoreOperations, so VmBackupFolder, RestoreProvider, Password,
		/// BackupHistoryEntry and RestoreFileList are already set when it runs.
		/// </summary>
		protected abstract void MainRestoreOperations();

		/// <summary>
		/// Initialises the BaseRestoreController object's various properties using the details held in Job
		/// (e.g. RestoreFrom, RestoreTo, Option flags etc.)
		/// </summary>
		private void InitialiseParameters()
		{
			// Captured once so the later log lines carry this method's name.
			string thisMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

			// Prepare progress stuff...
			ProgressObject = new BaseProgressObject { AllowAbort = false, AllowPause = false, ShowMarquee = true, CurrentOperationCode = "RESTORE", CurrentSubOperationCode = "PREPARING" };
			// The initial progress state allows neither abort nor pause and shows a marquee while
			// preparing.
			SetProgressObject(ProgressObject);

			// Check what's in the PreloadedConfig
			RestorePreloadedConfig = Job.PreloadedConfig as RestorePreloadedConfig;
			// A null here means either the job had no preloaded config or it held another config
			// type; both cases fall back to loading from config.
			if (RestorePreloadedConfig == null)
			{
				Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
				// The cast holds because GetConfigurationData always builds a
				// RestorePreloadedConfig.
				RestorePreloadedConfig = (RestorePreloadedConfig)GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider, Logger);
				Job.PreloadedConfig = RestorePreloadedConfig;
			}
			Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "PreloadedConfig cast to RestorePreloadedConfig");

			// Instantiate class wide variables that are shared between backup and restore.
			if (Job.OperationParameters == null)
				throw new ArgumentNullException(Job.GetType().ToString(), "BaseOperationParameters are not not set to an instance");

			// Exact type comparison, so a subclass of RestoreParameters is rejected here even
			// though the "as" cast below would accept it.
			if (Job.OperationParameters.GetType() != typeof(RestoreParameters))
				throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters");

			RestoreParameters = Job.OperationParameters as RestoreParameters;

			if (RestoreParameters == null)
				throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters");

			#region Restore parameter checking / overriding

			// A missing source location ends the job: restore-triggered jobs get the coded error
			// 010, all others a NullReferenceException.
			if (RestoreParameters.RestoreFromLocation == null)
			{
				// If we have a restore trigger then something must have gone wrong...
				if (Job.TriggerType == TriggerType.RestoreTrigger)
					throw new Exception("ALTERR_BASERESTORECONTROLLER_010");

				throw new NullReferenceException("RestoreParameters.RestoreFromLocation");
			}
			else if (RestoreParameters.RestoreFromLocation is ServerBackupLocation)
			{
				// Server backup locations are refused with coded error 001 before any folder or
				// provider work is done.
				Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Cannot restore from a Server Backup Location. Use Offsite Restore instead");
				throw new Exception("ALTERR_BASERESTORECONTROLLER_001");
			}

			// Log all the job parameters - mainly used during debugging
			Job.OperationRetrospective = new RestoreRetrospective
				{
					OriginalHost = new Host { ID = Job.HostId, HostName = Job.HostName, HostLabel = Job.HostLabel, HostType = Job.HostType },
					RestoreToHost = RestoreParameters.RestoreToHost,
					OriginalVirtualMachine = new VirtualMachine { ID = Job.VirtualMachineDbId, VirtualMachineSystemId = Job.VirtualMachineSystemId },
					RestoredAsVirtualMachine = new VirtualMachine { VirtualMachineName = RestoreParameters.NewRestoreVmName },
					RestoredFromLocation = RestoreParameters.RestoreFromLocation
				};

			Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");

			// Now log the restore parameters out too...
			if (Logger != null)
			{
				Log(thisMethodName, "RestoreParams VM Name: " + RestoreParameters.OldRestoreVmName);
				Log(thisMethodName, "RestoreParams NewRestoreVmName: " + RestoreParameters.NewRestoreVmName);
				Log(thisMethodName, "RestoreParams Version: " + RestoreParameters.VersionTime.ToLongDateString() + " " + RestoreParameters.VersionTime.ToLongTimeString());
				Log(thisMethodName, "RestoreParams Overwrite: " + RestoreParameters.Overwrite);
				Log(thisMethodName, "RestoreParam DataStoreName: " + RestoreParameters.DataStoreName);
				// Only whether a key is present is logged, never the key itself.
				Log(thisMethodName, "RestoreParam DecryptionKey populated: " + (string.IsNullOrEmpty(RestoreParameters.DecryptionKey) == false));
				Log(thisMethodName, "RestoreParam DisableNicCard: " + RestoreParameters.DisableNicCard);
				Log(thisMethodName, "RestoreParam FreeSpaceOverride: " + RestoreParameters.FreeSpaceOverride);
				Log(thisMethodName, "RestoreParam LoadDecryptionKeyFromConfig: " + RestoreParameters.LoadDecryptionKeyFromConfig);
				Log(thisMethodName, "RestoreParam MainRestorePath: " + RestoreParameters.MainRestorePath);
				Log(thisMethodName, "RestoreParam VhdRestorePath: " + RestoreParameters.VhdRestorePath);
				Log(thisMethodName, "RestoreParam Overwrite: " + RestoreParameters.Overwrite);
				Log(thisMethodName, "RestoreParam RestoreFromLocation: " + RestoreParameters.RestoreFromLocation);
				Log(thisMethodName, "RestoreParam RestoreToHost: " + RestoreParameters.RestoreToHost);
				Log(thisMethodName, "RestoreParam SandboxRestore: " + RestoreParameters.SandboxRestore);
			}

			#endregion

			#region Encryption key

			// Should we attempt to use an encryption key stored in config?
			if (RestoreParameters.LoadDecryptionKeyFromConfig == false)
			{
				// Nope.  We use the one we're passed or we bail
				Password = RestoreParameters.DecryptionKey;
				Log(thisMethodName, "Password set from parameters");
			}
			else
			{
				// Yes - Configuration was provided by the invoker
				if (RestorePreloadedConfig != null)
				{
					// GetConfigurationData fills EncryptionKey only when
					// LoadDecryptionKeyFromConfig is set, which matches this branch.
					Password = RestorePreloadedConfig.EncryptionKey;
					Log(thisMethodName, "Password loaded from config");
				}
				else
				{
					Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
					throw new Exception("ALTERR_BASERESTORECONTROLLER_002");
				}
			}

			#endregion

			#region Derive the backup folder

			Log(thisMethodName, "Preparing backup location...");
			// Must run before PrepareBackupLocation and before VmBackupFolder is derived, since it
			// may replace RestoreFromLocation with a shared network location.
			this.ConvertLocalSharedLocationsToNetworkLocations();

			ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider, Logger, RestoreParameters.RestoreFromLocation);

			// The folder path is the location's ToString result, so the kind of location chosen
			// above decides the path format.
			VmBackupFolder = ((BackupLocation)RestoreParameters.RestoreFromLocation).ToString();

			Log(thisMethodName, "Calculated VM backup folder as: " + VmBackupFolder);

			#endregion

			// The provider gets the temporary folder path, so TemporaryFolderProvider has to be
			// created before this method is called.
			RestoreProvider = ProviderFactory.GetIRestoreProvider(VmBackupFolder, RestoreParameters.RestoreFromLocation, Logger, TemporaryFolderProvider.FolderPath);

			Log(thisMethodName, "Exiting " + thisMethodName);
		}

		private void ConvertLocalSharedLocationsToNetworkLocations()
		{
			// Local runs keep the location as it is; only a controller invoked remotely needs a
			// path the target can reach.
			if (Remote == false)
			{
				Logger.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Controller is not running remotely.  No need to use shared path");
				return;
			}

			// Only local locations are converted; network and other kinds pass through unchanged.
			if (RestoreParameters.RestoreFromLocation != null &&
				this.Remote == true &&
				RestoreParameters.RestoreFromLocation is LocalBackupLocation)
			{
				var restoreFromLocalLocation = RestoreParameters.RestoreFromLocation as LocalBackupLocation;

				var convertedLocation = ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(ProviderFactory.DriveProvider, ProviderFactory.ShareableLocationProvider, Logger, restoreFromLocalLocation, RestoreParameters.RestoreToHost, RemoteInvokerAddress);
				// The parameters are changed in place, so every later step, and the logged
				// retrospective location already captured, refer to different objects: the
				// retrospective keeps the location from before the conversion.
				RestoreParameters.RestoreFromLocation = convertedLocation;

				if (RestoreParameters.RestoreFromLocation is NetworkBackupLocation)
				{
					var restoreFromNetworkLocation = RestoreParameters.RestoreFromLocation as NetworkBackupLocation;
					// Logged only when the conversion produced a network location, which has a UNC
					// path.
					Logger.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, $"UncPath: {restoreFromNetworkLocation.UncPath}");
				}
			}
		}

		/// <summary>
		/// Logs and consolidates various information into an operation result
		/// </summary>
		/// <param name="result">BaseResult - 1=SUCCESS, 2=FAIL, 3=ABORTED</param>
		/// <returns>BaseOperationResult</returns>
		protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
		{
			// Called on every exit path of DoWork, including after an early failure where the file
			// list is still null.
			Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Building restore result: " + result);

			// Calculate total operation time...
			StopActiveTime();
			DateTime endTime = DateTime.Now;

			// For example, OperationTime 10:00:00 and end 10:05:30 give TotalDuration 330; three
			// updated files, one of them under the config path key, give FilesProcessedCount 2.
			BaseOperationResult opResult = new BaseOperationResult
				{
					TimeEnded = endTime,
					TimeStarted = Job.OperationTime,
					ActiveDuration = (long)ActiveTime.TotalSeconds,
					JobResult = result,
					TotalDuration = (long)endTime.Subtract(Job.OperationTime).TotalSeconds,
					FilesProcessedCount = (RestoreFileList == null) ? 0 : RestoreFileList.Count(file => (file.Updated && file.Key != FileAndFolderNames.ConfigPath)),
					OriginalSizeProcessed = (RestoreFileList == null) ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
					TreatedSizeProcessed = (RestoreFileList == null) ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
					HasWarnings = warningIcon
				};

			return opResult;
		}

		/// <summary>
		/// Loads backup configuration and prepares for restore.
		/// </summary>
		protected void PreRestoreOperations()
		{
			Log(MethodBase.GetCurrentMethod().Name, "Pre-restore operations...");

			#region Check for rollback

			// Must be created before the rollback provider, which works through this manager on
			// the same backup folder.
			BackupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstance(VmBackupFolder, TemporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProvider.BackupDataDbFileName, Logger);
			var rollbackProvider = ProviderFactory.GetIRollbackProvider(BackupHistoryManager, VmBackupFolder, Logger);

			// Any rollback runs before backup data is read, so the history used for the restore
			// reflects the rolled-back state.
			if (rollbackProvider.IsRollbackRequired())
			{
				Log(MethodBase.GetCurrentMethod().Name, "ROLLBACK REQUIRED");

				ProgressObject.CurrentSubOperationCode = "ROLLBACK";
				ProgressObject.ShowMarquee = true;
				ProgressObject.AllowAbort = false;
				SetProgressObject(ProgressObject);

				Log(MethodBase.GetCurrentMethod().Name, "Starting rollback now...");
				rollbackProvider.PerformRollback();
				Log(MethodBase.GetCurrentMethod().Name, "Rollback completed successfully");
			}
			else
			{
				Log(MethodBase.GetCurrentMethod().Name, "Rollback not required");
			}

			#endregion

			#region Init Progress object

			Log(MethodBase.GetCurrentMethod().Name, "Preparing restore data...");
			ProgressObject.CurrentSubOperationCode = "PREPARING";
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;
			SetProgressObject(ProgressObject);

			// DoWork's finally calls SetBackupData on this manager whenever it exists, and logs a
			// failure there as being unable to unlock the backup data DB.
			BackupHistoryManager.GetBackupData(true);
			// Picks the history entry whose actual timestamp matches the requested version time.
			BackupHistoryEntry = BackupHistoryManager.GetHistoryEntry(RestoreParameters.VersionTime, TimestampType.Actual, true);

			// Check if user is attempting to restore a V4 migrated history entry with checksum verifications
			// This functionality is not supported by V5 so show error message
			if (BackupHistoryEntry.Label == "V4MIGRATED" && RestoreParameters.RestoreWithChecksumVerifications)
			{
				throw new Exception("ALTERR_VERIFICATION_BACKCOMP_001");
			}					

			RestoreFileList = BackupHistoryManager.GetRestoreFileList(BackupHistoryEntry).ToList();

			// FileTotal leaves out the config path entry but Total includes every updated file's
			// size; updated files of 100, 50 and a config of 1 give FileTotal 2 and Total 151.
			ProgressObject.FileTotal = RestoreFileList.Count(file => (file.Updated && file.Key != FileAndFolderNames.ConfigPath));
			ProgressObject.Total = RestoreFileList.Where(file => file.Updated).Sum(file => file.OriginalSize);
			ProgressObject.Current = 0;
			ProgressObject.FileCurrent = 0;
			SetProgressObject(ProgressObject);

			#endregion

			#region Initial encrypted backup checks

			// Check we don't have encryption enabled but not required AND we have an encrypted backup...
			// If we ARE required then we know we have a password and can never get as far as this point...
			// We know that if a password is populated now, a password policy is enabled and we have an encrypted backup, we must bail...
			var hasher = new HashTools();
			// The check runs only when a key was passed in the parameters and the entry has a
			// stored hash; the stored hash must equal a hash of the upper-cased VM system ID with
			// that key, else the restore stops with coded error 004.
			if (string.IsNullOrEmpty(RestoreParameters.DecryptionKey) == false &&
				(string.IsNullOrEmpty(BackupHistoryEntry.ECHash) == false) &&
				BackupHistoryEntry.ECHash != hasher.HashPassword(Job.VirtualMachineSystemId.ToUpperInvariant(), RestoreParameters.DecryptionKey))
			{
				throw new Exception("ALTERR_BASERESTORECONTROLLER_004");
			}
			#endregion
		}

		/// <summary>
		/// Resets the progress state for the final phase; FileTotal goes back to 0 so no file count
		/// is shown.
		/// </summary>
		protected virtual void PostRestoreOperations()
		{
			Log(MethodBase.GetCurrentMethod().Name, "Post restore operations...");

			ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
			ProgressObject.ShowMarquee = true;
			ProgressObject.AllowAbort = false;
			ProgressObject.FileTotal = 0;
			SetProgressObject(ProgressObject);
		}

		/// <summary>
		/// Empty by default; subclasses can override it to run work between PreRestoreOperations
		/// and MainRestoreOperations.
		/// </summary>
		protected virtual void PlatformSpecificPreRestoreOperations()
		{
		}

		#endregion

		#region ABSTRACT METHOD IMPLEMENTATIONS - BaseOperationController

        protected override BaseOperationResult DoWork()
        {
            string thisMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

            ErrorMessage topLevelError = null;
            BaseOperationResult opResult = null;

            // Reset so the finally block sees null, and skips disposal, if the job fails before
            // the folder is created.
            TemporaryFolderProvider = null;

            try
            {
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), thisMethodName), "Restore Controller: Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");
                StartActiveTime();

                // A job cancelled before starting skips all work: the thrown exception is caught
                // below and turned into an Aborted result with the warning flag.
                if (Job.Cancelled)
                {
                    ProgressObject = new BaseProgressObject {AllowAbort = false, AllowPause = false, ShowMarquee = true, CurrentOperationCode = "RESTORE", CurrentSubOperationCode = "CANCELLING"};
                    throw new OperationCanceledException();
                }

                TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);
                Log(thisMethodName, "Using temporary folder: " + TemporaryFolderProvider.FolderPath);

                // Runs after the temporary folder exists because the restore provider it builds
                // needs that folder path.
                InitialiseParameters();

                Logger.DebugLogFileList(VmBackupFolder, "Pre-local restore file list");

                // When the operation is not allowed, topLevelError comes from the out argument and
                // is added to the job's errors in the finally block.
                if (AllowOperation(RestoreParameters.RestoreToHost, null, RestoreParameters.RestoreFromLocation, null, VmBackupFolder, out topLevelError) == false)
                {
                    opResult = BuildOperationResult(BaseResult.Fail);
                }
                else
                {
                    PreRestoreOperations();
                    PlatformSpecificPreRestoreOperations();
                    MainRestoreOperations();
                    PostRestoreOperations();
                    // The warning flag comes from WarningIcon, which the subclass's steps may have
                    // set.
                    opResult = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
            }
            catch (ControllerException ex)
            {
                // A ControllerException brings its own error message and result; the generic error
                // 006 is added on top as a top-level item.
                topLevelError = ex.ErrorMessage;
                topLevelError.AddTopLevelItem("ALTERR_BASERESTORECONTROLLER_006", ErrorMessageOperationType.Invalid);
                opResult = BuildOperationResult(ex.BaseResult);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is recorded as a warning-level error 007, and the result is Aborted
                // rather than Fail.
                topLevelError = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_007"), Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.Warning, true);
                opResult = BuildOperationResult(BaseResult.Aborted, true);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", ex);
                // Any other exception is wrapped as error 008, with the original kept as the inner
                // exception.
                topLevelError = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_008", ex), Job.ID, ErrorMessageOperationType.Restore);
                opResult = BuildOperationResult(BaseResult.Fail);
            }
            finally
            {
                try
                {
                    // Add any relevant top level error messages...
                    if (topLevelError != null)
                    {
                        // Null host and VM details are stored as empty strings so the error record
                        // is always filled.
                        topLevelError.HostGuid = Job.HostId ?? "";
                        topLevelError.HostName = Job.HostName ?? "";
                        topLevelError.VmGuid = Job.VirtualMachineSystemId ?? "";
                        topLevelError.VmName = Job.VmName ?? "";
                        Log(thisMethodName, "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(topLevelError);
                    }

                    try
                    {
                        // Runs whatever the outcome, as long as the manager was created in
                        // PreRestoreOperations; a failure here is only a warning and does not
                        // change the result.
                        if (BackupHistoryManager != null)
                        {
                            BackupHistoryManager.SetBackupData();
                        }
                    }
                    catch (Exception exUnlock)
                    {
                        Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), thisMethodName), "ADDITIONAL EXCEPTION (WARNING): Cannot unlock backup data DB after restore", exUnlock);
                        var errMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_005", exUnlock), Job.ID, ErrorMessageOperationType.Restore);
                        errMessage.Severity = ErrorMessageSeverity.Warning;
                        AddErrorMessage(errMessage);
                    }

                    // The temporary folder is disposed only on success; after a failure or abort
                    // it is left in place.
                    if (TemporaryFolderProvider != null && opResult != null && opResult.JobResult == BaseResult.Success)
                    {
                        TemporaryFolderProvider.Dispose();
                    }

                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, opResult != null && opResult.JobResult == BaseResult.Success ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");
                    var errMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_009", ex), Job.ID, ErrorMessageOperationType.Restore);
                    AddErrorMessage(errMessage);

                    // Only change the controller result result if there was no error in the main oepr.
                    if (opResult != null && opResult.JobResult == BaseResult.Success)
                    {
                        opResult = BuildOperationResult(BaseResult.Fail);
                    }
                }
                finally
                {
                    // Closes the log region opened at the start of DoWork, even if the inner
                    // finally work fails.
                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), thisMethodName), "Restore Controller");

                    if (opResult != null) Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + opResult.JobResult);
                }
            }

            Log(thisMethodName, "Exiting DoWork");

            return opResult;
        }

		/// <summary>
		/// Static so the invoker can preload config before the controller runs; it assumes
		/// OperationParameters is a RestoreParameters.
		/// </summary>
		public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, ILogProvider logProvider)
		{
			logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");
			var preloadedConfig = new Lannoto.Contracts.Data.Jobs.PreloadedConfig.RestorePreloadedConfig();

			using (var configCtx = config.DbContext)
			using (var uow = configCtx.CreateUnitOfWork())
			{
				#region get applicable encryption key

				// Always pull the currently effective encryption key back.  
				// Should we use it or not, is decided later
				if (((RestoreParameters)job.OperationParameters).LoadDecryptionKeyFromConfig)
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieving decryption key from config db");
					preloadedConfig.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
				}
				#endregion

				#region get source and destination licence details

				// Any failure in the source lookup is caught and logged, so the job goes on with
				// whatever value the license field held when the failure happened.
				try
				{
					var sourceHostLicenseDetails = uow.Hosts.Get(job.HostId, false);
					preloadedConfig.LicenseDetailsOfSourceHost = uow.Licenses.Get(sourceHostLicenseDetails.LicenseKeyId);

					// Licensed editions are verified, and the verified details returned by the
					// licensing provider replace the stored record; unlicensed or missing records
					// are kept as read.
					if (preloadedConfig.LicenseDetailsOfSourceHost != null && preloadedConfig.LicenseDetailsOfSourceHost.Edition != LicenseKeyEdition.Unlicensed)
					{
						// Verify the license key
						LicenseDetails destLicenseWithEdition;
						CannotUseLicenseKeyReason reason;

						licensingProvider.VerifyLicenseKey(preloadedConfig.LicenseDetailsOfSourceHost.SignedLicenseKey, preloadedConfig.LicenseDetailsOfSourceHost.Deactivated, preloadedConfig.LicenseDetailsOfSourceHost.DeactivationDate, out destLicenseWithEdition, out reason);

						preloadedConfig.LicenseDetailsOfSourceHost = destLicenseWithEdition;
					}
				}
				catch (Exception) // Host id is null or not populated - OK
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to get source host license details.  For now we will NULL the key only.");
				}

				try
				{
					if (job.OperationParameters != null && job.OperationParameters is RestoreParameters)
					{
						var restoreParameters = job.OperationParameters as RestoreParameters;

						// The destination host is looked up only when it has an ID; an empty ID
						// leaves the destination license unset.
						if (string.IsNullOrEmpty(restoreParameters.RestoreToHost.ID) == false)
						{
							var destHostLicenseDetails = uow.Hosts.Get(restoreParameters.RestoreToHost.ID, false);
							preloadedConfig.LicenseDetailsOfDestHost = uow.Licenses.Get(destHostLicenseDetails.LicenseKeyId);

							if (preloadedConfig.LicenseDetailsOfDestHost != null && preloadedConfig.LicenseDetailsOfDestHost.Edition != LicenseKeyEdition.Unlicensed)
							{
								// Verify the license key
								LicenseDetails destLicenseWithEdition;
								CannotUseLicenseKeyReason reason;

								licensingProvider.VerifyLicenseKey(preloadedConfig.LicenseDetailsOfDestHost.SignedLicenseKey, preloadedConfig.LicenseDetailsOfDestHost.Deactivated, preloadedConfig.LicenseDetailsOfDestHost.DeactivationDate, out destLicenseWithEdition, out reason);

								preloadedConfig.LicenseDetailsOfDestHost = destLicenseWithEdition;
							}
						}
					}
				}
				catch (Exception)
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to get dest host license details.  For now we will NULL the key only.");
				}

				#endregion
			}

			return preloadedConfig;
		}

		/// <summary>
		/// Returns at most one location: the restore-from location, and only when it is local and
		/// the provider says it must be shared with the target host.
		/// </summary>
		public static IEnumerable<BackupLocationIsPrimary> GetShareableBackupLocations(Job job, IConfig config, IShareableLocationProvider shareableLocationProvider, ILogProvider logProvider)
		{
			var retVal = new List<BackupLocationIsPrimary>();
			var thisMethodName = MethodBase.GetCurrentMethod().Name;

			logProvider.Trace(thisMethodName, "Getting local backup locations to check for required sharing");

			var restoreParameters = (RestoreParameters)job.OperationParameters;

			if (restoreParameters.RestoreFromLocation != null && restoreParameters.RestoreFromLocation is LocalBackupLocation)
			{
				var restoreFromLoc = (LocalBackupLocation)restoreParameters.RestoreFromLocation;

				if (shareableLocationProvider.MustShare(restoreParameters.RestoreToHost, restoreFromLoc))
					retVal.Add(new BackupLocationIsPrimary { BackupLocation = restoreFromLoc });
			}

			return retVal;
		}

		/// <summary>
		/// Takes the shared versions of locations and swaps the job's restore-from location for the
		/// one with the same ID, compared ignoring case.
		/// </summary>
		public static void SetShareableBackupLocations(Job job, IConfig config, IEnumerable<LocalBackupLocation> updatedBackupLocations, ILogProvider logProvider)
		{
			var thisMethodName = MethodBase.GetCurrentMethod().Name;

			logProvider.Trace(thisMethodName, "Updating local locations with shared details and saving them to config");

			// Get the selected local backup locations wi the sharing details and save them to config...
			var locationsToUpdateWithSharingDetails = new List<LocalBackupLocation>();
			var restoreParameters = (RestoreParameters)job.OperationParameters;

			foreach (var updatedLocation in updatedBackupLocations)
			{
				if (restoreParameters.RestoreFromLocation != null &&
					restoreParameters.RestoreFromLocation.ID.Equals(updatedLocation.ID, StringComparison.OrdinalIgnoreCase))
				{
					restoreParameters.RestoreFromLocation = updatedLocation;
					locationsToUpdateWithSharingDetails.Add(updatedLocation);
				}
			}

			using (var ctx = config.DbContext)
			using (var uow = ctx.CreateUnitOfWork(false))
			{
				// Saves only the matched locations; with no match an empty list is passed and
				// SaveChanges still runs.
				uow.BackupLocations.SetSharingDetails(locationsToUpdateWithSharingDetails);
				uow.SaveChanges();
			}
		}

		#endregion 
	}
}
