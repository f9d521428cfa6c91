/*
 * Runs a local restore of one virtual machine's backup as a fixed sequence, with subclasses
 * supplying the actual restore in MainRestoreOperations. DoWork first gets a temporary folder,
 * then InitialiseParameters resolves the parameters, password, backup location and VM folder.
 * PreRestoreOperations then loads the backup history entry, the file list and the encryption key,
 * followed by the platform hook, the main restore and PostRestoreOperations. Each step reads
 * protected fields that the earlier steps filled, so the order cannot change. The finally block
 * clears the key, records errors and stores the history data back. Static helpers build the
 * preloaded config from the config database and find and save local backup locations that must be
 * shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.ConfigRelated;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Providers.ControllersV5;
using Lannoto.Providers.Deduplication.Data;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV7.LocalControllers
{
    /// <summary>
    /// Abstract restore controller: subclasses implement MainRestoreOperations and may override the
    /// pre/post hooks and BuildOperationResult, reading the protected fields DoWork has filled by
    /// the time each hook runs.
    /// </summary>
    public abstract class BaseRestoreController : BaseOperationController
    {
        /// <summary>
        /// Path of this VM's folder inside the selected realm, set by SetVmBackupFolder; used for
        /// the history DB, the restore provider and the AllowOperation check.
        /// </summary>
        protected string VmBackupFolder;
        protected string RealmDataFolder;
        /// <summary>
        /// Files of the chosen backup version; stays null until PreRestoreOperations, and
        /// BuildOperationResult reports zero counts and sizes while it is null.
        /// </summary>
        protected List<BackupFile> RestoreFileList;
        protected BackupHistory BackupHistoryEntry;
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
        protected IRestoreProvider RestoreProvider;
        protected RestoreParameters RestoreParameters;
        /// <summary>
        /// Set only for DiskRestoreParameters jobs, and then it refers to the same object as
        /// RestoreParameters.
        /// </summary>
        protected DiskRestoreParameters DiskRestorePareameters;
        protected IBackupHistoryManager BackupHistoryManager;
        /// <summary>
        /// Comes from RestoreParameters.DecryptionKey or from the preloaded config's EncryptionKey;
        /// it must be non-empty when the history entry carries an ECHash.
        /// </summary>
        protected string Password;
        protected RestorePreloadedConfig RestorePreloadedConfig;
        /// <summary>
        /// Derived in PreRestoreOperations only for entries with an ECHash; DoWork's finally clears
        /// and nulls it on every outcome.
        /// </summary>
        protected EncryptionKey EncKey;
        protected string CustomerId;
        protected IConfigurationProvider ConfigurationProvider;
        /// <summary>
        /// Built in SetVmBackupFolder from ConfigurationProvider and the temporary folder path, so
        /// both must be set before that call.
        /// </summary>
        protected RepositoryProvider RepoProvider;

        /// <summary>
        /// Operation type stamped on built error messages; InitialiseParameters switches it to
        /// RestoreFromLocation for instant restores, so errors raised before that point keep
        /// NonBackupJob.
        /// </summary>
        protected ErrorMessageOperationType RestoreErrorMessageOperationType = ErrorMessageOperationType.NonBackupJob;

        /// <summary>
        /// logProvider may be null here, so the constructor trace is guarded.
        /// </summary>
        protected BaseRestoreController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            if (logProvider != null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"),
                    "Instantiating BaseRestoreController");
            }
        }

        /// <summary>
        /// Adds a warning-level message with the corruption code rather than failing the job;
        /// WarningIcon then flows into HasWarnings of the completed result built by DoWork.
        /// </summary>
        protected void AddCorruptionWarning()
        {
            AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RESTORECORRUPTION_001"), Job.ID, RestoreErrorMessageOperationType, ErrorMessageSeverity.Warning, false));
            WarningIcon = true;
        }

        /// <summary>
        /// Opens the realm at the source location's string form and checks VM health for the
        /// requested version time, then takes the VM folder and realm data folder from the selected
        /// realm's path provider. It relies on ConfigurationProvider, TemporaryFolderProvider,
        /// RestoreParameters and CustomerId, which InitialiseParameters sets before calling it.
        /// </summary>
        private void SetVmBackupFolder()
        {
            RepoProvider = new RepositoryProvider(ConfigurationProvider, TemporaryFolderProvider.FolderPath, Logger);
            RepoProvider.OpenRealmFolder(RestoreParameters.RestoreFromLocation.ToString());
            RepoProvider.CheckVmHealthForRestore(CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, RestoreParameters.VersionTime);

            VmBackupFolder = RepoProvider.SelectedRealmPathProvider.GetVmFolder(CustomerId, Job.ClusterId,
                Job.VirtualMachineSystemId);
            RealmDataFolder = RepoProvider.SelectedRealmPathProvider.DataFolder;
            
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Calculated VM backup folder as: " + VmBackupFolder);
        }

        private void InitialiseParameters()
        {
            string label = MethodBase.GetCurrentMethod().Name;

            // The preparing phase shows a marquee with abort and pause disabled.
            ProgressObject = new BaseProgressObject()
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "RESTORE",
                CurrentSubOperationCode = "PREPARING"
            };

            SetProgressObject(ProgressObject);

            // The as-cast gives null both when no preloaded config exists and when it is another
            // type; either way the config is loaded from the database and stored back on the job
            // for later readers.
            RestorePreloadedConfig = Job.PreloadedConfig as RestorePreloadedConfig;

            if (RestorePreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "PreloadedConfig is NULL. Must call GetConfigurationData", null);
                RestorePreloadedConfig = (RestorePreloadedConfig)GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider,Logger);
                Job.PreloadedConfig = RestorePreloadedConfig;
            }

            Log(MethodBase.GetCurrentMethod().Name,
                "PreloadedConfig cast to RestorePreloadedConfig", null);

            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException(Job.GetType().ToString(),
                    "BaseOperationParameters are not not set to an instance");
            }

            // Exact type comparison, so only RestoreParameters or DiskRestoreParameters themselves
            // are accepted; any other type ends in InvalidCastException.
            Type operationParamType = Job.OperationParameters.GetType();
            if (operationParamType == typeof(RestoreParameters))
            {
                RestoreParameters = Job.OperationParameters as RestoreParameters;
            }
            else if (operationParamType == typeof(DiskRestoreParameters))
            {
                DiskRestorePareameters = Job.OperationParameters as DiskRestoreParameters;
                RestoreParameters = DiskRestorePareameters;
            }
            else
            {
                throw new InvalidCastException(
                    "BaseOperationParameters are not of type RestoreParameters or DiskRestoreParameters ");
            }

            // Instant restores tag all later error messages as RestoreFromLocation.
            if (Job.JobType.OperationType == JobOperationType.InstantRestore)
            {
                RestoreErrorMessageOperationType = ErrorMessageOperationType.RestoreFromLocation;
            }

            if (RestoreParameters == null)
            {
                throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters");
            }

            // A missing source location gives a coded error for manually triggered jobs and a
            // NullReferenceException naming the property for any other trigger.
            if (RestoreParameters.RestoreFromLocation == null)
            {
                if (this.Job.TriggerType == TriggerType.Manual)
                {
                    throw new Exception("ALTERR_BASERESTORECONTROLLER_010");
                }

                throw new NullReferenceException("RestoreParameters.RestoreFromLocation");
            }
            // Server backup locations are refused here with a coded error.
            if (RestoreParameters.RestoreFromLocation is ServerBackupLocation)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "Cannot restore from a Server Backup Location. Use Offsite Restore instead", null);
                throw new Exception("ALTERR_BASERESTORECONTROLLER_001");
            }

            // SpecifyKind relabels the value without shifting it, so 10:00 Unspecified becomes
            // 10:00 UTC; the history lookup later asks for a UTC timestamp.
            RestoreParameters.VersionTime = DateTime.SpecifyKind(RestoreParameters.VersionTime, DateTimeKind.Utc);

            // RestoredFromLocation takes the location object held now, before
            // ConvertLocalSharedLocationsToNetworkLocations may replace
            // RestoreParameters.RestoreFromLocation, so the retrospective keeps the location the
            // job was given.
            this.Job.OperationRetrospective = new RestoreRetrospective()
            {
                OriginalHost = new Host()
                {
                    ID = this.Job.HostId,
                    HostName = this.Job.HostName,
                    HostLabel = this.Job.HostLabel,
                    HostType = this.Job.HostType
                },
                RestoreToHost = RestoreParameters.RestoreToHost,
                OriginalVirtualMachine = new VirtualMachine()
                {
                    ID = Job.VirtualMachineDbId,
                    VirtualMachineSystemId = Job.VirtualMachineSystemId
                },
                RestoredAsVirtualMachine = new VirtualMachine()
                {
                    VirtualMachineName = this.RestoreParameters.NewRestoreVmName
                },
                RestoredFromLocation = RestoreParameters.RestoreFromLocation
            };

            Log(MethodBase.GetCurrentMethod().Name,
                "Job OperationRetrospective set", null);

            if (Logger != null)
            {
                Log(label, "RestoreParams VM Name: " + RestoreParameters.OldRestoreVmName, null);
                Log(label, "RestoreParams NewRestoreVmName: " + RestoreParameters.NewRestoreVmName, null);
                Log(label, "RestoreParams Version: " + RestoreParameters.VersionTime.ToLongDateString() + " " + RestoreParameters.VersionTime.ToLongTimeString(), null);
                Log(label, "RestoreParams Overwrite: " + RestoreParameters.Overwrite.ToString(), null);
                Log(label, "RestoreParams DataStoreName: " + RestoreParameters.DataStoreName, null);
                // Only whether a decryption key is present is logged, not the key itself.
                Log(label, "RestoreParams DecryptionKey populated: " + (!string.IsNullOrEmpty(RestoreParameters.DecryptionKey)).ToString(), null);
                Log(label, "RestoreParams DisableNicCard: " + RestoreParameters.DisableNicCard.ToString(), null);
                Log(label, "RestoreParams FreeSpaceOverride: " + RestoreParameters.FreeSpaceOverride.ToString(), null);
                Log(label, "RestoreParams LoadDecryptionKeyFromConfig: " + RestoreParameters.LoadDecryptionKeyFromConfig.ToString(), null);
                Log(label, "RestoreParams MainRestorePath: " + RestoreParameters.MainRestorePath, null);
                Log(label, "RestoreParams VhdRestorePath: " + RestoreParameters.VhdRestorePath, null);
                Log(label, "RestoreParams Overwrite: " + RestoreParameters.Overwrite.ToString(), null);
                Log(label, "RestoreParams RestoreFromLocation: " + RestoreParameters.RestoreFromLocation, null);
                Log(label, "RestoreParams RestoreToHost: " + RestoreParameters.RestoreToHost, null);
                Log(label, "RestoreParams SandboxRestore: " + RestoreParameters.SandboxRestore.ToString(), null);
                

                Log(label, "RestoreParams Customer ID: " + RestoreParameters.CustomerId, null);
            }
            // CustomerId must be set here because SetVmBackupFolder uses it for the health check
            // and the VM folder path.
            CustomerId = RestoreParameters.CustomerId;
            // With LoadDecryptionKeyFromConfig false the key comes from the parameters and may be
            // empty; PreRestoreOperations only rejects that when the history entry has an ECHash.
            if (!RestoreParameters.LoadDecryptionKeyFromConfig)
            {
                Password = RestoreParameters.DecryptionKey;
                Log(label, "Password set from parameters", null);
            }
            else
            {
                // GetConfigurationData fills EncryptionKey only when LoadDecryptionKeyFromConfig
                // was true while it ran, so a config loaded earlier under other parameters can
                // leave Password null here.
                if (RestorePreloadedConfig != null)
                {
                    Password = RestorePreloadedConfig.EncryptionKey;
                    Log(label, "Password loaded from config", null);
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        "Cannot set password from config with a null PreloadedConfig", null);
                    throw new Exception("ALTERR_BASERESTORECONTROLLER_002");
                }
            }

            // Must exist before SetVmBackupFolder, which passes it to the RepositoryProvider.
            ConfigurationProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(ProviderFactory.ProfileFolderProvider, Logger);

            Log(label, "Preparing backup location...", null);
            // Runs before PrepareBackupLocation and SetVmBackupFolder so both work on the network
            // form of a local location when the controller is remote.
            ConvertLocalSharedLocationsToNetworkLocations();
            ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider,Logger, RestoreParameters.RestoreFromLocation, false);
         
            SetVmBackupFolder();
            Log(label, "Calculated VM backup folder as: " + VmBackupFolder, null);

            // Uses the VM folder and the possibly converted source location, so it has to follow
            // SetVmBackupFolder.
            RestoreProvider = ProviderFactory.GetIRestoreProvider(VmBackupFolder, RestoreParameters.RestoreFromLocation, Logger, TemporaryFolderProvider.FolderPath);

            Log(label, "Exiting " + label, null);
        }


        /// <summary>
        /// Acts only when running remotely with a LocalBackupLocation source: the pool manager's
        /// returned location replaces RestoreParameters.RestoreFromLocation, and a
        /// NetworkBackupLocation result has its UNC path traced. Local runs leave the location
        /// unchanged.
        /// </summary>
        private void ConvertLocalSharedLocationsToNetworkLocations()
        {
            if (!Remote)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Controller is not running remotely.  No need to use shared path");
                return;
            }

            // Remote is already known to be true here, so this condition turns on the source being
            // a non-null LocalBackupLocation.
            if (RestoreParameters.RestoreFromLocation != null && Remote && RestoreParameters.RestoreFromLocation is LocalBackupLocation)
            {
                LocalBackupLocation localBackupLocation = (LocalBackupLocation)RestoreParameters.RestoreFromLocation;
                BackupLocation sharedNetworkBackupLocDestination = ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(ProviderFactory.DriveProvider,ProviderFactory.ShareableLocationProvider, Logger, localBackupLocation, RestoreParameters.RestoreToHost, RemoteInvokerAddress);
                RestoreParameters.RestoreFromLocation = sharedNetworkBackupLocDestination;
                if (RestoreParameters.RestoreFromLocation is NetworkBackupLocation)
                {
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "UncPath: " + ((NetworkBackupLocation)RestoreParameters.RestoreFromLocation).UncPath);
                }
            }
        }


        /// <summary>
        /// Stops the active timer and turns both durations into whole seconds by truncation; for
        /// example, an OperationTime of 10:00:00 and an end of 10:02:30.9 give TotalDuration 150.
        /// </summary>
        protected virtual BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Building restore result: " + result, null);
            this.StopActiveTime();
            DateTime endTime = DateTime.Now;

         // FilesProcessedCount counts updated files except the config path entry, while both size
         // totals add OriginalSize over every listed file, updated or not.
         return new BaseOperationResult
                {
                    TimeEnded = endTime,
                    TimeStarted = Job.OperationTime,
                    ActiveDuration = (long)this.ActiveTime.TotalSeconds,
                    JobResult = result,
                    TotalDuration = (long)endTime.Subtract(Job.OperationTime).TotalSeconds,
                    FilesProcessedCount = (RestoreFileList == null ? 0 : RestoreFileList.Count(file => (file.Updated && file.Key != FileAndFolderNames.ConfigPath))),
                    OriginalSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
                    TreatedSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
                    HasWarnings = warningIcon
                };
        }

        /// <summary>
        /// Loads the backup history DB from the VM folder, picks the entry for the UTC version time
        /// and expands it into the restore file list. It then sets the progress total and checks
        /// the password against the entry when the entry is encrypted.
        /// </summary>
        protected void PreRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Pre-restore operations...", null);

            BackupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstance(VmBackupFolder, TemporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProviderV7.BackupDataDbFileName, Logger);
            // Once the manager exists, DoWork's finally calls SetBackupData on every outcome,
            // including failures after this point.
            BackupHistoryManager.GetBackupData(true);
            BackupHistoryEntry = BackupHistoryManager.GetHistoryEntry(RestoreParameters.VersionTime, TimestampType.Utc, true);

            // History entries labelled V4MIGRATED cannot be restored with checksum verification.
            if (BackupHistoryEntry.Label == "V4MIGRATED" && RestoreParameters.RestoreWithChecksumVerifications)
            {
                throw new Exception("ALTERR_VERIFICATION_BACKCOMP_001");
            }

            RestoreFileList = BackupHistoryManager.GetRestoreFileList(BackupHistoryEntry).ToList();

            // Progress total is the bytes of updated files only: files of 100, 200 and 50 bytes
            // with only the first two updated give 300.
            ProgressObject.Total = RestoreFileList.Where(file => (file.Updated)).Sum(file => file.OriginalSize);
            ProgressObject.Current = 0;
            SetProgressObject(ProgressObject);

            // An entry with an ECHash needs a password. The key is derived from it with the fixed
            // pepper and arguments shown, and the string form of its check value must equal the
            // stored hash; otherwise coded error 011 is raised, and an empty password raises 004.
            if (!String.IsNullOrEmpty(BackupHistoryEntry.ECHash))
            {
                if (String.IsNullOrEmpty(Password))
                {
                    throw new Exception("ALTERR_BASERESTORECONTROLLER_004");
                }

                EncKey = EncryptionKey.Create(EncryptionAlgorithm.AES256, Password, Constants.DedupPwdPepper, 100000);
                if (BackupHistoryEntry.ECHash != EncKey.GenerateKeyCheckValue().ToString())
                {
                    throw new Exception("ALTERR_BASERESTORECONTROLLER_011");
                }
            }
        }

        protected virtual void PostRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post restore operations...", null);

            // Switches progress to the completing phase with a marquee, no abort and a zero file
            // total.
            ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Empty hook; runs after PreRestoreOperations and before MainRestoreOperations, when the
        /// history entry, file list and key are loaded.
        /// </summary>
        protected virtual void PlatformSpecificPreRestoreOperations()
        { }

        /// <summary>
        /// Subclass restore work; exceptions thrown here go to DoWork's catch, and
        /// AddCorruptionWarning can be used to finish with warnings instead of failing.
        /// </summary>
        protected abstract void MainRestoreOperations();

        /// <summary>
        /// Returns a result on success, on failure, on cancellation and on a blocked operation;
        /// exceptions are turned into error messages rather than propagated.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            string callingMethodLabel = MethodBase.GetCurrentMethod().Name;
            ErrorMessage errorMessage = null;
            BaseOperationResult result = null;
            // Reset so the finally block's null check cannot act on a provider left from an
            // earlier run.
            TemporaryFolderProvider = null;

            try
            {
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), callingMethodLabel),
                        "Restore Controller: Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");

                StartActiveTime();

                // A job cancelled before starting gets a cancelling progress object and throws, so
                // the catch produces an OperationCancelled result.
                if (Job.Cancelled)
                {
                    ProgressObject = new BaseProgressObject()
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "RESTORE",
                        CurrentSubOperationCode = "CANCELLING"
                    };
                    throw new OperationCanceledException();
                }

                // Must come before InitialiseParameters, because SetVmBackupFolder and the restore
                // provider use this folder's path.
                TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);
                Log(callingMethodLabel, "Using temporary folder: " + TemporaryFolderProvider.FolderPath, null);

                InitialiseParameters();

                Logger.DebugLogFileList(VmBackupFolder, "Pre-local restore VM file list");
                Logger.DebugLogFileList(RealmDataFolder, "Pre-local restore realm data file list");

                // When AllowOperation refuses, the job fails without any restore step, and an
                // error message it filled through ref is recorded in the finally block.
                if (!AllowOperation(RestoreParameters.RestoreToHost, null, RestoreParameters.RestoreFromLocation, null, VmBackupFolder, ref errorMessage))
                {
                    result = BuildOperationResult(BaseResult.OperationFailed);
                }
                else
                {
                    PreRestoreOperations();
                    PlatformSpecificPreRestoreOperations();

                    MainRestoreOperations();

                    PostRestoreOperations();

                    result = BuildOperationResult(BaseResult.OperationCompleted, WarningIcon);
                }
            }
            catch (Exception e)
            {
                // Unwraps the exception so the type checks below see the underlying one.
                Exception ex = WrappedException.Unwrap(e);

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "MAIN EXCEPTION IN CONTROLLER", ex);

                OperationCanceledException canceledException = ex as OperationCanceledException;

                // ControllerException keeps its own message and result with a top-level item
                // added. Cancellation gives a warning, OperationCancelled and HasWarnings true.
                // Anything else gives a critical message wrapping the exception and
                // OperationFailed.
                ControllerException controllerException = ex as ControllerException;
                if (controllerException != null)
                {
                    errorMessage = controllerException.ErrorMessage;
                    errorMessage.AddTopLevelItem("ALTERR_BASERESTORECONTROLLER_006", ErrorMessageOperationType.Local, null);
                    result = BuildOperationResult(controllerException.BaseResult);
                }
                else if (canceledException != null)
                {
                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_007"), Job.ID, RestoreErrorMessageOperationType, ErrorMessageSeverity.Warning, true);
                    result = BuildOperationResult(BaseResult.OperationCancelled, true);
                }
                else
                {
                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_008", ex), Job.ID, RestoreErrorMessageOperationType, ErrorMessageSeverity.Critical, false);
                    result = BuildOperationResult(BaseResult.OperationFailed);
                }
            }
            finally
            {
                try
                {
                    // The derived key is cleared whatever the outcome.
                    if (EncKey != null)
                    {
                        EncKey.Clear();
                        EncKey = null;
                    }

                    // Host and VM identity are stamped on the main message, with empty strings in
                    // place of nulls.
                    if (errorMessage != null)
                    {
                        errorMessage.HostGuid = Job.HostId ?? "";
                        errorMessage.HostName = Job.HostName ?? "";
                        errorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        errorMessage.VmName = Job.VmName ?? "";
                        Log(callingMethodLabel, "MAIN EXCEPTION: Adding main error message object:", null);
                        AddErrorMessage(errorMessage);
                    }

                    // Own try so a failing SetBackupData adds a message downgraded from critical
                    // to warning without changing the job result.
                    if (BackupHistoryManager != null)
                    {
                        try
                        {
                            BackupHistoryManager.SetBackupData();
                        }
                        catch (Exception unexpected)
                        {
                            Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), callingMethodLabel),
                                "ADDITIONAL EXCEPTION (WARNING): Cannot unlock backup data DB after restore", unexpected);

                            ErrorMessage extraError = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_005", unexpected), Job.ID, RestoreErrorMessageOperationType, ErrorMessageSeverity.Critical, false);
                            extraError.Severity = ErrorMessageSeverity.Warning;
                            AddErrorMessage(extraError);
                        }
                    }

                    // The temporary folder is disposed only for a completed result; failed or
                    // cancelled runs leave it in place.
                    if (TemporaryFolderProvider != null && (result != null && result.JobResult == BaseResult.OperationCompleted))
                    {
                        TemporaryFolderProvider.Dispose();
                    }

                    // The progress object is marked completed on every outcome, including
                    // cancellation and failure.
                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject);
                }
                catch (Exception unexpected2)
                {
                    // Any exception during cleanup adds a critical message, and a completed result
                    // is rebuilt as failed; failed or cancelled results are kept.
                    Log(MethodBase.GetCurrentMethod().Name,
                        (result != null && result.JobResult == BaseResult.OperationCompleted) ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:", null);
                    //If there is an exception at this point make sure we let the user know of their issue when we have a result but also regardless we should let them know that some error happened in the finally block
                    ErrorMessage extraError = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASERESTORECONTROLLER_009", unexpected2), Job.ID, RestoreErrorMessageOperationType, ErrorMessageSeverity.Critical, false);
                    AddErrorMessage(extraError);

                    if (result != null && result.JobResult == BaseResult.OperationCompleted)
                    {
                        result = BuildOperationResult(BaseResult.OperationFailed);
                    }
                }
                finally
                {
                    // Inner finally, so the log region is closed even when cleanup itself threw.
                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), callingMethodLabel), "Restore Controller");
                    if (result != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + result.JobResult, null);
                    }
                }
            }

            Log(callingMethodLabel, "Exiting DoWork", null);
            return result;
        }

        /// <summary>
        /// Builds a RestorePreloadedConfig inside one config unit of work, casting
        /// job.OperationParameters straight to RestoreParameters. The master encryption key is read
        /// only when LoadDecryptionKeyFromConfig is set. Source and destination license lookups
        /// each sit in their own try, whose catch only traces, so a failing lookup leaves that
        /// field as last assigned, possibly null.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, 
                                                                            ILogProvider logProvider)
        {

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");

            RestorePreloadedConfig restorePreloadedConfig = new RestorePreloadedConfig();
            using (IConfigContext ctx = config.DbContext)
            using (IConfigUow uow = ctx.CreateUnitOfWork(true))
            {
                if (((RestoreParameters)job.OperationParameters).LoadDecryptionKeyFromConfig)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Retrieving decryption key from config db");
                    restorePreloadedConfig.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Retrieved master encryption key");
                }

                try
                {
                    Host sourceHost = uow.Hosts.Get(job.HostId, false);
                    restorePreloadedConfig.LicenseDetailsOfSourceHost = uow.Licenses.Get(sourceHost.LicenseKeyId);
                    // Non-trial licenses are replaced by the details VerifyLicenseKey returns
                    // through ref, which stay null if it never sets them; trial licenses are kept
                    // as stored.
                    if (restorePreloadedConfig.LicenseDetailsOfSourceHost != null &&
                        restorePreloadedConfig.LicenseDetailsOfSourceHost.Edition !=
                        LicenseKeyEdition.Trial)
                    {
                        LicenseDetails updatedLicenseDetail = null;
                        CannotUseLicenseKeyReason cannotUseLicReason = CannotUseLicenseKeyReason.Unknown;
                        licensingProvider.VerifyLicenseKey(restorePreloadedConfig.LicenseDetailsOfSourceHost.SignedLicenseKey,
                            restorePreloadedConfig.LicenseDetailsOfSourceHost.Deactivated,
                            restorePreloadedConfig.LicenseDetailsOfSourceHost.DeactivationDate,
                            ref updatedLicenseDetail, ref cannotUseLicReason);
                        restorePreloadedConfig.LicenseDetailsOfSourceHost = updatedLicenseDetail;
                    }
                }
                catch (Exception)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Failed to get source host license details.  For now we will NULL the key only.");
                }

                try
                {
                    if (job.OperationParameters != null &&
                       job.OperationParameters is RestoreParameters)
                    {
                        RestoreParameters restoreOpConfig =
                            job.OperationParameters as RestoreParameters;
                        // The destination license is looked up only when the target host has an
                        // ID; a null RestoreToHost throws here and is swallowed by the catch
                        // below.
                        if (!String.IsNullOrEmpty(restoreOpConfig.RestoreToHost.ID))
                        {
                            Host destHost = uow.Hosts.Get(restoreOpConfig.RestoreToHost.ID, false);
                            restorePreloadedConfig.LicenseDetailsOfDestHost = uow.Licenses.Get(destHost.LicenseKeyId);
                            if (restorePreloadedConfig.LicenseDetailsOfDestHost != null && restorePreloadedConfig.LicenseDetailsOfDestHost.Edition != LicenseKeyEdition.Trial)
                            {
                                LicenseDetails updatedLicenseDetail = null;
                                CannotUseLicenseKeyReason cannotUseLicReason = CannotUseLicenseKeyReason.Unknown;
                                licensingProvider.VerifyLicenseKey(restorePreloadedConfig.LicenseDetailsOfDestHost.SignedLicenseKey,
                                    restorePreloadedConfig.LicenseDetailsOfDestHost.Deactivated,
                                    restorePreloadedConfig.LicenseDetailsOfDestHost.DeactivationDate,
                                    ref updatedLicenseDetail, ref cannotUseLicReason);
                                restorePreloadedConfig.LicenseDetailsOfDestHost = updatedLicenseDetail;
                            }
                        }
                            
                    }
                }
                catch (Exception)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Failed to get dest host license details.  For now we will NULL the key only.");
                }
            }
            return restorePreloadedConfig;
        }

        /// <summary>
        /// Returns at most one location: the source, when it is a LocalBackupLocation that the
        /// shareable location provider says must be shared with the target host.
        /// </summary>
        public static IEnumerable<LocalBackupLocation> GetShareableBackupLocations(Job job, IConfig config, IShareableLocationProvider shareableLocationProvider, ILogProvider logProvider)
        {
            List<LocalBackupLocation> backupLocations = new List<LocalBackupLocation>();
            string methodName = MethodBase.GetCurrentMethod().Name;

            logProvider.Trace(methodName, "Getting local backup locations to check for required sharing");
            RestoreParameters restoreOpConfig =
                 (RestoreParameters)job.OperationParameters;
            if (restoreOpConfig.RestoreFromLocation != null && restoreOpConfig.RestoreFromLocation is LocalBackupLocation)
            {
                LocalBackupLocation localBackupLocation =
                    restoreOpConfig.RestoreFromLocation as LocalBackupLocation;
                if (shareableLocationProvider.MustShare(restoreOpConfig.RestoreToHost, localBackupLocation))
                {
                    backupLocations.Add(localBackupLocation);
                }
            }

            return backupLocations;
        }

        /// <summary>
        /// Each updated location whose ID matches the job's source ID, ignoring case, replaces the
        /// job's source location and is collected. Only the collected ones have their sharing
        /// details saved, and an empty list is still saved when none match.
        /// </summary>
        public static void SetShareableBackupLocations(Job job, IConfig config, IEnumerable<LocalBackupLocation> updatedBackupLocations,
            ILogProvider logProvider)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            logProvider.Trace(methodName, "Updating local locations with shared details and saving them to config");

            List<LocalBackupLocation> updatedBackuplocationDetails = new List<LocalBackupLocation>();
            RestoreParameters restoreOpConfig =
                 (RestoreParameters)job.OperationParameters;
            foreach (LocalBackupLocation localBackupLocation in updatedBackupLocations)
            {

                if (restoreOpConfig.RestoreFromLocation != null &&
                    restoreOpConfig.RestoreFromLocation.ID.Equals(localBackupLocation.ID,
                        StringComparison.OrdinalIgnoreCase))
                {
                    restoreOpConfig.RestoreFromLocation = localBackupLocation;
                    updatedBackuplocationDetails.Add(localBackupLocation);
                }

            }

            // Opens a unit of work created with false, unlike the lookups in GetConfigurationData,
            // and SaveChanges commits the sharing details written through it.
            using (IConfigContext ctx = config.DbContext)
            using (IConfigUow uow = ctx.CreateUnitOfWork(false))
            {
                uow.BackupLocations.SetSharingDetails(updatedBackuplocationDetails);
                uow.SaveChanges();
            }

        }

    }
}
