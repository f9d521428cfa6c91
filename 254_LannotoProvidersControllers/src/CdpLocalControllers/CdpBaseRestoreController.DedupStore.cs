/*
 * Runs a virtual-machine restore job as a fixed pipeline around an abstract MainRestoreOperations
 * step. DoWork checks for cancellation and creates a temporary folder. InitialiseParameters then
 * resolves the preloaded config and restore parameters, turns a local source location into an
 * accessible share, opens the repository and finds the VM backup folder. PreRestoreOperations
 * loads the backup history entry and file list and checks the decryption password. After that the
 * derived class's main step and PostRestoreOperations run. The protected fields are filled in that
 * order and later steps read them. Every outcome becomes a BaseOperationResult plus an error
 * message, and the finally block removes the share, clears the key and disposes the temporary
 * folder. Two static helpers read licence and key data from the config database and save sharing
 * details for backup locations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.Errors;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Base;
using Lannoto.Providers.Controllers.Base;
using Lannoto.Providers.Deduplication.Controllers;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.HyperV.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV.HostManagement;
using System.Reflection;

using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Licensing;

using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using C_Constants=Lannoto.Resources.Strings.FileAndFolderNames;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Licensing;

namespace Lannoto.Providers.Controllers.CDPLocalControllers
{
    /// <summary>
    /// Derived controllers must implement MainRestoreOperations. They may override
    /// PostRestoreOperations, PlatformSpecificPreRestoreOperations and BuildOperationResult, while
    /// DoWork fixes the order in which these run.
    /// </summary>
    public abstract class CdpBaseRestoreController : BaseOperationController
    {
        /// <summary>
        /// Required by the constructor. It shares a local source location before the restore and
        /// removes that share in DoWork's finally block.
        /// </summary>
        readonly IDriveSharing driveSharing;

        /// <summary>
        /// Set by SetVmBackupFolder from the selected realm path provider. It is then passed to the
        /// restore provider, the backup history manager and AllowOperation, so it must be set
        /// before any of them is used.
        /// </summary>
        protected string VmBackupFolder;

        /// <summary>
        /// Only read by the debug file listing in DoWork.
        /// </summary>
        protected string RealmDataFolder;

        /// <summary>
        /// Filled in PreRestoreOperations. If the job fails before that point it stays null, and
        /// BuildOperationResult then reports zero files and zero sizes.
        /// </summary>
        protected List<BackupFile> RestoreFileList;

        /// <summary>
        /// The history entry matched to RestoreParameters.VersionTime. A non-empty ECHash on it
        /// turns on the password check.
        /// </summary>
        protected BackupHistory BackupHistoryEntry;

        /// <summary>
        /// Created in DoWork before InitialiseParameters runs. Its FolderPath is handed to the
        /// repository provider, the restore provider and the backup history manager, so none of
        /// those can be built earlier.
        /// </summary>
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;

        /// <summary>
        /// Built at the end of InitialiseParameters for use by derived controllers.
        /// </summary>
        protected IRestoreProvider RestoreProvider;

        /// <summary>
        /// When the job carries DiskRestoreParameters, this field and DiskRestorePareameters refer
        /// to the same object. For plain RestoreParameters, DiskRestorePareameters stays null.
        /// </summary>
        protected RestoreParameters RestoreParameters;
        protected DiskRestoreParameters DiskRestorePareameters;

        /// <summary>
        /// Created in PreRestoreOperations on the VM backup folder.
        /// </summary>
        protected IBackupHistoryManager BackupHistoryManager;

        /// <summary>
        /// Holds either the decryption key from the parameters or the key from the preloaded
        /// config. It may be null or empty, which only fails the job when the history entry has an
        /// ECHash.
        /// </summary>
        protected string Password;

        /// <summary>
        /// Taken from Job.PreloadedConfig, or loaded through GetConfigurationData and written back
        /// onto the job.
        /// </summary>
        protected RestorePreloadedConfig RestorePreloadedConfig;

        /// <summary>
        /// Derived from Password in PreRestoreOperations. It is cleared and set to null in DoWork's
        /// finally block whatever the outcome.
        /// </summary>
        protected EncryptionKey EncKey;

        /// <summary>
        /// Copied from RestoreParameters.CustomerId. It is used for the VM health check and to
        /// locate the VM folder.
        /// </summary>
        protected string CustomerId;

        /// <summary>
        /// Created in InitialiseParameters before SetVmBackupFolder, which passes it to the
        /// RepositoryProvider.
        /// </summary>
        protected IConfigurationProvider ConfigurationProvider;

        /// <summary>
        /// Opened on the restore-from location in SetVmBackupFolder. Its SelectedRealmPathProvider
        /// supplies the VM and data folder paths.
        /// </summary>
        protected RepositoryProvider RepoProvider;
        /// <summary>
        /// Keeps the original local location after ConvertLocalSharedLocationsToNetworkLocations
        /// replaces it in RestoreParameters. It stays null for non-local sources, yet DoWork's
        /// finally passes it to DeleteTemporaryRestoreShare in every case.
        /// </summary>
        protected LocalBackupLocation UnsharedLocalRestoreFromLocation;

        /// <summary>
        /// Error category to use when restoring.
        /// </summary>
        protected ErrorMessageOperationType RestoreErrorMessageOperationType = ErrorMessageOperationType.Restore_All;

        /// <summary>
        /// Where the magic happens
        /// </summary>
        protected abstract void MainRestoreOperations();


        /// <summary>
        /// Hands everything except driveSharing to the base controller. driveSharing is mandatory
        /// here, while logProvider is only used if it is present.
        /// </summary>
        protected CdpBaseRestoreController(
            Job job,
            Lannoto.Contracts.Interfaces.IProviderFactory providerFactory,
            IDriveSharing driveSharing,
            IControllerLoggerPathBuilder controllerLoggerPathBuilder,
            ILogProviderFactory logProviderFactory,
            ILogProvider logProvider)
            : base(
                job,
                providerFactory,
                controllerLoggerPathBuilder,
                logProviderFactory,
                logProvider)
        {
            // Fails construction immediately, so no controller exists without a drive sharing
            // service for the finally block in DoWork.
            if (driveSharing == null)
            {
                throw new ArgumentNullException("driveSharing");
            }

            this.driveSharing = driveSharing;

            // The trace is skipped when no log provider was supplied.
            if (logProvider != null)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(
                        GetType().ToString(), "ctor", null), 
                        "Instantiating BaseRestoreController");
            }
        }

        /// <summary>
        /// Records a non-fatal warning with the job ID and the current error category. It also sets
        /// WarningIcon, which DoWork passes as HasWarnings when it builds a Success result, so a
        /// restore that called this still succeeds but is flagged.
        /// </summary>
        protected void AddCorruptionWarning()
        {
            AddErrorMessage(
                ErrorMessageHandler.BuildFromException(
                    DateTime.Now,
                    new Exception("ALTERR_RESTORECORRUPTION_001"),
                    this.Job.ID, 
                    this.RestoreErrorMessageOperationType,
                    ErrorMessageSeverity.Warning,
                    false),
                false);

            this.WarningIcon = true;
        }

        /// <summary>
        /// Requires ConfigurationProvider, TemporaryFolderProvider, RestoreParameters and
        /// CustomerId to be set, which InitialiseParameters does before calling it. The realm is
        /// opened and the VM health is checked before any path is read from the selected realm.
        /// </summary>
        void SetVmBackupFolder()
        {
            this.RepoProvider = new RepositoryProvider(
                ConfigurationProvider,
                TemporaryFolderProvider.FolderPath,
                Logger);

            // Uses the location's string form, which by now may be the network location produced
            // by sharing rather than the original local one.
            this.RepoProvider.OpenRealmFolder(this.RestoreParameters.RestoreFromLocation.ToString());

            // Checks the VM at the requested version time before any folder is computed. Anything
            // thrown here reaches DoWork's catch and ends the job.
            this.RepoProvider.CheckVmHealthForRestore(
                this.CustomerId,
                this.Job.ClusterId,
                this.Job.VirtualMachineSystemId,
                this.RestoreParameters.VersionTime);

            this.VmBackupFolder =
                this.RepoProvider.SelectedRealmPathProvider.GetVmFolder(this.CustomerId, this.Job.ClusterId, this.Job.VirtualMachineSystemId);

            this.RealmDataFolder = this.RepoProvider.SelectedRealmPathProvider.DataFolder;

            Logger.Trace(this, MethodInfo.GetCurrentMethod(), 
                "Calculated VM backup folder as: " + this.VmBackupFolder);
        }

        /// <summary>
        /// Validates and normalises the job's inputs and builds the providers the later steps need.
        /// Every failure here is an exception, which DoWork turns into a failed result.
        /// </summary>
        void InitialiseParameters()
        {
            var currentMethod =
                MethodInfo.GetCurrentMethod().Name;

            // initialize controller progress object
            ProgressObject = new BaseProgressObject()
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "RESTORE",
                CurrentSubOperationCode = "PREPARING"
            };

            // Published straight away so the job shows the preparing state while the steps below
            // run.
            this.SetProgressObject(ProgressObject);

            // Extract the restore data from preloaded config
            // Most methods programmed to work with v6 will have this cast
            this.RestorePreloadedConfig =
                Job.PreloadedConfig as RestorePreloadedConfig;

            // Loads the config from the database when the job arrived without one. It stores the
            // result back on the job so later readers see the same object.
            if (this.RestorePreloadedConfig == null)
            {
                this.Log(MethodInfo.GetCurrentMethod().Name,
                    "PreloadedConfig is NULL. Must call GetConfigurationData");
                this.RestorePreloadedConfig = (RestorePreloadedConfig)
                    GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider, Logger);
                this.Job.PreloadedConfig = this.RestorePreloadedConfig;
            }

            this.Log(MethodInfo.GetCurrentMethod().Name,
                "PreloadedConfig cast to RestorePreloadedConfig");

            // Initialised via DiskRestoreParameters or via RestoreParameters?
            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException(Job.GetType().ToString(),
                    "BaseOperationParameters are not not set to an instance");
            }

            var typeBaseOperationParameters =
                Job.OperationParameters.GetType();

            // Compares exact runtime types. A type derived from RestoreParameters, other than
            // DiskRestoreParameters itself, therefore reaches the InvalidCastException branch.
            if ((typeBaseOperationParameters == typeof(RestoreParameters)))
            {
                this.RestoreParameters = Job.OperationParameters as RestoreParameters;
            }
            else if ((typeBaseOperationParameters == typeof(DiskRestoreParameters)))
            {
                // DiskRestoreParameters is also stored as RestoreParameters, so all later code can
                // read the common properties through one field.
                this.DiskRestorePareameters = Job.OperationParameters as DiskRestoreParameters;
                this.RestoreParameters = this.DiskRestorePareameters;
            }
            else
            {
                {
                    throw new InvalidCastException(
                        "BaseOperationParameters are not of type RestoreParameters or DiskRestoreParameters ");
                }
            }

            // quick fix for reporting restore errors - would be better set earlier
            if (Job.JobType.OperationType == JobOperationType.Restore_VirtualDisk)
                this.RestoreErrorMessageOperationType = ErrorMessageOperationType.VirtualDiskRestore;

            if (this.RestoreParameters == null)
            {
                throw new InvalidCastException(
                "BaseOperationParameters are not of type RestoreParameters");
            }

            // Recover-triggered jobs get a coded error message, and any other trigger gets a
            // NullReferenceException naming the property.
            if (RestoreParameters.RestoreFromLocation == null)
            {
                if (Job.TriggerType == TriggerType.Recover)
                    throw new Exception("ALTERR_BASERESTORECONTROLLER_010");

                else
                    throw new NullReferenceException("RestoreParameters.RestoreFromLocation");
            }

            // Server backup locations are refused outright, before any sharing or repository work.
            if (RestoreParameters.RestoreFromLocation is ServerBackupLocation)
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Cannot restore from a Server Backup Location. Use Offsite Restore instead");
                throw new Exception("ALTERR_BASERESTORECONTROLLER_001");
            }


            // SpecifyKind relabels the value without shifting it. For example, 10:00 Unspecified
            // becomes 10:00 UTC rather than being converted from local time, and this value feeds
            // both the health check and the history lookup.
            this.RestoreParameters.VersionTime = DateTime.SpecifyKind(this.RestoreParameters.VersionTime, DateTimeKind.Utc);

            // Records the source host and VM, the target host, the new VM name and the source
            // location on the job for reporting. The source location is captured before sharing
            // may replace it.
            Job.OperationRetrospective =
                new RestoreRetrospective
                {
                    OriginalHost = new Host
                    {
                        ID = Job.HostId,
                        HostName = Job.HostName,
                        HostLabel = Job.HostLabel,
                        HostType = Job.HostType
                    },
                    RestoreToHost =
                        RestoreParameters.RestoreToHost,
                    OriginalVirtualMachine = new VirtualMachine
                    {
                        ID = Job.VirtualMachineDbId,
                        VirtualMachineSystemId = Job.VirtualMachineSystemId,
                    },
                    RestoredAsVirtualMachine = new VirtualMachine
                    {
                        VirtualMachineName = RestoreParameters.NewRestoreVmName,
                    },
                    RestoredFromLocation = RestoreParameters.RestoreFromLocation

                };

            this.Log(MethodInfo.GetCurrentMethod().Name, "Job OperationRetrospective set");

            if (this.Logger != null)
            {
                this.Log(currentMethod, "RestoreParams VM Name: " + this.RestoreParameters.OldRestoreVmName);
                this.Log(currentMethod, "RestoreParams NewRestoreVmName: " + this.RestoreParameters.NewRestoreVmName);
                this.Log(currentMethod, "RestoreParams Version: " + this.RestoreParameters.VersionTime.ToLongDateString() + " " + this.RestoreParameters.VersionTime.ToLongTimeString());
                this.Log(currentMethod, "RestoreParams Overwrite: " + this.RestoreParameters.Overwrite.ToString());
                this.Log(currentMethod, "RestoreParams DataStoreName: " + this.RestoreParameters.DataStoreName);
                // Only whether a decryption key was supplied is logged, never the key itself.
                this.Log(currentMethod, "RestoreParams DecryptionKey populated: " + (!string.IsNullOrEmpty(this.RestoreParameters.DecryptionKey)).ToString());
                this.Log(currentMethod, "RestoreParams DisableNicCard: " + this.RestoreParameters.DisableNicCard.ToString());
                this.Log(currentMethod, "RestoreParams FreeSpaceOverride: " + this.RestoreParameters.FreeSpaceOverride.ToString());
                this.Log(currentMethod, "RestoreParams LoadDecryptionKeyFromConfig: " + this.RestoreParameters.LoadDecryptionKeyFromConfig.ToString());
                this.Log(currentMethod, "RestoreParams MainRestorePath: " + this.RestoreParameters.MainRestorePath);
                this.Log(currentMethod, "RestoreParams VhdRestorePath: " + this.RestoreParameters.VhdRestorePath);
                this.Log(currentMethod, "RestoreParams Overwrite: " + this.RestoreParameters.Overwrite.ToString());
                this.Log(currentMethod, "RestoreParams RestoreFromLocation: " + this.RestoreParameters.RestoreFromLocation?.ToString());
                this.Log(currentMethod, "RestoreParams RestoreToHost: " + this.RestoreParameters.RestoreToHost.HostName);
                this.Log(currentMethod, "RestoreParams SandboxRestore: " + this.RestoreParameters.SandboxRestore.ToString());
                this.Log(currentMethod, "RestoreParams Customer ID: " + this.RestoreParameters.CustomerId);
            }

            this.CustomerId = this.RestoreParameters.CustomerId;

            // A key passed in the parameters wins unless LoadDecryptionKeyFromConfig is set. When
            // the flag is set, GetConfigurationData has filled EncryptionKey from the master
            // encryption key.
            if (!this.RestoreParameters.LoadDecryptionKeyFromConfig)
            {
                this.Password = RestoreParameters.DecryptionKey;
                this.Log(currentMethod, "Password set from parameters");
            }
            else if (this.RestorePreloadedConfig != null)
            {
                this.Password = this.RestorePreloadedConfig.EncryptionKey;

                this.Log(currentMethod, "Password loaded from config");
            }
            else
            {
                this.Log(MethodInfo.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
                throw new Exception("ALTERR_BASERESTORECONTROLLER_002");
            }

            // Must exist before SetVmBackupFolder, which builds its RepositoryProvider from it.
            this.ConfigurationProvider =
                ProviderFactory.DedupProvider.CreateConfigurationProvider(ProviderFactory.ProfileFolderProvider, Logger);

            this.Log(currentMethod, "Preparing backup location...");

            // Runs before PrepareBackupLocation and SetVmBackupFolder so that both work on the
            // accessible, possibly shared, location.
            ConvertLocalSharedLocationsToNetworkLocations();

            // Checking remote repository path
            this.ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(
                ProviderFactory.DriveProvider,
                Logger,
                RestoreParameters.RestoreFromLocation,
                false,
                 false);

            // Must follow PrepareBackupLocation, because it opens the realm folder on the prepared
            // location.
            this.SetVmBackupFolder();
            this.Log(currentMethod, "Calculated VM backup folder as: " + this.VmBackupFolder);

            // Built last because it needs the VM backup folder that SetVmBackupFolder has just
            // computed.
            this.RestoreProvider =
                ProviderFactory.GetIRestoreProvider(
                    VmBackupFolder,
                    RestoreParameters.RestoreFromLocation,
                    Logger,
                    TemporaryFolderProvider.FolderPath);

            this.Log(currentMethod, "Exiting " + currentMethod);
        }


        /// <summary>
        /// Only acts on a LocalBackupLocation. It replaces RestoreFromLocation with whatever
        /// location driveSharing returns for the target host's address, and keeps the original so
        /// the share can be deleted afterwards.
        /// </summary>
        void ConvertLocalSharedLocationsToNetworkLocations()
        {
            if (RestoreParameters.RestoreFromLocation is LocalBackupLocation)
            {
                UnsharedLocalRestoreFromLocation = (LocalBackupLocation)RestoreParameters.RestoreFromLocation;

                RestoreParameters.RestoreFromLocation =
                    this.driveSharing.PerformSharingIfNecessaryAndGetAccessibleLocation(
                        UnsharedLocalRestoreFromLocation,
                        Job.HostType,
                        Job.HostOperatingSystem,
                        Job.HostId,
                        RestoreParameters.RestoreToHost.HostAddress,
                        true,
                        true,
                        true);

                // Only a network result is logged, with its UNC path. Any other returned type is
                // used as it is.
                if (RestoreParameters.RestoreFromLocation is NetworkBackupLocation)
                {
                    var network = (NetworkBackupLocation)RestoreParameters.RestoreFromLocation;
                    this.Logger.Trace("ConvertLocalSharedLocationsToNetworkLocations", "UncPath: " + network.UncPath);
                }
            }
        }


        /// <summary>
        /// Stops the active-time clock and converts durations to whole seconds by truncation. For
        /// example, a start at 10:00:00 and an end at 10:02:30.9 give a TotalDuration of 150.
        /// FilesProcessedCount counts only updated files whose key differs from the config path.
        /// Both size totals add OriginalSize over every file in the list, updated or not.
        /// </summary>
        protected virtual BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodInfo.GetCurrentMethod().Name, "Building restore result: " + result);

            this.StopActiveTime();

            DateTime endTime = DateTime.Now;

            return new BaseOperationResult
            {
                TimeEnded = endTime,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)(ActiveTime.TotalSeconds),
                JobResult = result,
                TotalDuration = (long)(endTime.Subtract(Job.OperationTime).TotalSeconds),
                FilesProcessedCount = RestoreFileList == null ? 0 : RestoreFileList.Count(file => file.Updated && file.Key != C_Constants.ConfigPath),
                OriginalSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
                TreatedSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
                HasWarnings = warningIcon
            };
        }


        /// <summary>
        /// Must run after InitialiseParameters, because it needs VmBackupFolder, the temporary
        /// folder, RestoreParameters and Password.
        /// </summary>
        protected void PreRestoreOperations()
        {
            Log(MethodInfo.GetCurrentMethod().Name, "Pre-restore operations...");

            this.BackupHistoryManager =
                ProviderFactory.GetIBackupHistoryManagerInstance(
                    this.VmBackupFolder,
                    this.TemporaryFolderProvider.FolderPath,
                    ProviderFactory.BackupPathProviderV7.BackupDataDbFileName,
                    this.Logger);

            // Loads the backup data before any history entry or file list is requested from the
            // manager.
            BackupHistoryManager.GetBackupDataForRestore();

            // Selects the history entry for the requested version, matched on its start time.
            BackupHistoryEntry =
                BackupHistoryManager.GetHistoryEntry(RestoreParameters.VersionTime, TimestampType.StartTime, true);

            // Entries labelled V4MIGRATED cannot be restored when checksum verification is
            // requested, and the job fails before any file is read.
            if (BackupHistoryEntry.Label == "V4MIGRATED"
                && RestoreParameters.RestoreWithChecksumVerifications)
            {
                throw new Exception("ALTERR_VERIFICATION_BACKCOMP_001");
            }


            // Materialised once so that the progress total and BuildOperationResult read the same
            // list.
            this.RestoreFileList =
                this.BackupHistoryManager.GetRestoreFileList(this.BackupHistoryEntry).ToList();
            
            // We calculate the total here now, so we can safely skip
            // files which are not Updated.
            this.ProgressObject.Total =
                RestoreFileList.Where(file => file.Updated)
                .Sum(file => file.OriginalSize);


            this.ProgressObject.Current = 0;

            this.SetProgressObject(ProgressObject);


            // Backups without an ECHash skip the password check entirely, and EncKey then stays
            // null.
            if (!string.IsNullOrEmpty(BackupHistoryEntry.ECHash))
            {
                if (string.IsNullOrEmpty(Password))
                {
                    throw new Exception("ALTERR_BASERESTORECONTROLLER_004");
                }

                // Derives the key from the password with a fixed algorithm, the pepper constant
                // and a fixed numeric value. The same inputs always yield the same key, which is
                // what makes the comparison below possible.
                EncKey = EncryptionKey.Create(
                    EncryptionAlgorithm.Aes256Cbc,
                    Password,
                    Constants.DedupPwdPepper,
                    100000);
    
                // The key check value is compared in its string form with the stored hash. A wrong
                // password therefore fails the job here, before any data is restored.
                if (BackupHistoryEntry.ECHash != EncKey.GenerateKeyCheckValue().ToString())
                {
                    throw new Exception("ALTERR_BASERESTORECONTROLLER_011");
                }
            }
        }


        /// <summary>
        /// Switches progress to the completing state with a marquee and no abort.
        /// </summary>
        protected virtual void PostRestoreOperations()
        {
            Log(MethodInfo.GetCurrentMethod().Name, "Post restore operations...");

            this.ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
            this.ProgressObject.ShowMarquee = true;
            this.ProgressObject.AllowAbort = false;
            this.ProgressObject.FileTotal = 0;

            this.SetProgressObject(ProgressObject);
        }


        /// <summary>
        /// Empty by default. It runs after PreRestoreOperations and before MainRestoreOperations,
        /// so overrides can rely on the history entry and file list being loaded.
        /// </summary>
        protected virtual void PlatformSpecificPreRestoreOperations()
        {
        }


        /// <summary>
        /// Do the actual work for this job.
        /// </summary>
        /// <returns>BaseOperationResult</returns>
        protected override BaseOperationResult DoWork()
        {
            // Every path sets returnVal, and errorMessage is only filled on failure or
            // cancellation. The finally block relies on both when it cleans up and reports.
            var currentMethod = MethodInfo.GetCurrentMethod().Name;
            ErrorMessage errorMessage = null;
            BaseOperationResult returnVal = null;

            // Reset so the finally block sees null, and disposes nothing, if the job fails before
            // the folder is created.
            TemporaryFolderProvider = null;

            try
            {
                // Wrap trace output in a region for easier reading
                this.Logger.StartRegion(this.Logger.GetTypeMethodLabel(
                    GetType().ToString(), currentMethod, null), 
                    "Restore Controller: Virtual Machine = " + this.Job.VirtualMachineSystemId + " (" + this.Job.VmName + ")");

                // Started here and stopped in BuildOperationResult, so ActiveDuration covers
                // everything from this point.
                this.StartActiveTime();

                // A job cancelled before it starts throws straight away. The catch below turns
                // this into a Cancelled result with warnings, and no folder, share or key is
                // created.
                if (this.Job.Cancelled)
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

                // Created before InitialiseParameters, whose providers all need its FolderPath.
                this.TemporaryFolderProvider =
                    ProviderFactory.GetIDisposableTempFolderProvider(this.Logger);

                Log(currentMethod, "Using temporary folder: " + TemporaryFolderProvider.FolderPath);

                this.InitialiseParameters();

                // VERBOSE LOGGING: Log C&F properties
                Logger.DebugLogFileList(VmBackupFolder, "Pre-local restore VM file list");
                Logger.DebugLogFileList(RealmDataFolder, "Pre-local restore realm data file list");

                // check destination host is accessible and has enough free space
                if (!AllowOperation(RestoreParameters.RestoreToHost, null,
                    this.RestoreParameters.RestoreFromLocation, null, this.VmBackupFolder, out errorMessage))
                {
                    returnVal = this.BuildOperationResult(BaseResult.Failure);
                }
                else
                {
                    //Pre-restore stuff
                    PreRestoreOperations();

                    PlatformSpecificPreRestoreOperations();

                    //The actual restore
                    MainRestoreOperations();

                    //Finalising
                    PostRestoreOperations();

                    returnVal = this.BuildOperationResult(BaseResult.Success, this.WarningIcon);
                }
            }
            catch (Exception ex)
            {
                // Unwrapped first so the type checks below see the real exception rather than a
                // wrapper.
                var unwrapped = WrappedException.Unwrap(ex);

                this.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "MAIN EXCEPTION IN CONTROLLER", unwrapped);

                OperationCanceledException operationCanceledException = unwrapped as OperationCanceledException;
                ControllerException controllerException = unwrapped as ControllerException;

                // A ControllerException keeps its own message and result, with one more top-level
                // item added.
                if (controllerException != null)
                {
                    errorMessage = controllerException.ErrorMessage;
                    errorMessage.AddTopLevelItem("ALTERR_BASERESTORECONTROLLER_006");

                    returnVal = this.BuildOperationResult(controllerException.BaseResult);
                }
                else if (operationCanceledException != null)
                {
                    // Cancellation is reported as a warning and gives a Cancelled result flagged
                    // with warnings.
                    errorMessage = ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_BASERESTORECONTROLLER_007"),
                         this.Job.ID, 
                         this.RestoreErrorMessageOperationType,
                        ErrorMessageSeverity.Warning,
                        true);

                    returnVal = this.BuildOperationResult(BaseResult.Cancelled, true);
                }
                else
                {
                    // Any other exception becomes an error-severity message that wraps the
                    // unwrapped exception, and the job fails.
                    errorMessage = ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_BASERESTORECONTROLLER_008", unwrapped),
                        this.Job.ID, 
                        this.RestoreErrorMessageOperationType,
                        ErrorMessageSeverity.Error,
                        false);

                    returnVal = this.BuildOperationResult(BaseResult.Failure);
                }

            }
            finally
            {
                // Cleanup has its own try so that a failure here can still be reported and can
                // downgrade the result.
                try
                {
                    // Runs on every path, including when UnsharedLocalRestoreFromLocation is null
                    // because the source was not local.
                    driveSharing.DeleteTemporaryRestoreShare(this.UnsharedLocalRestoreFromLocation,Job.HostOperatingSystem);

                    // Clear the encryption key
                    if (EncKey != null)
                    {
                        EncKey.Clear();
                        EncKey = null;
                    }

                    // Adds host and VM identifiers to the message, using empty strings when the
                    // job's values are null.
                    if (errorMessage != null)
                    {
                        errorMessage.HostGuid = Job.HostId ?? "";
                        errorMessage.HostName = Job.HostName ?? "";
                        errorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        errorMessage.VmName = Job.VmName ?? "";

                        Log(currentMethod, "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(errorMessage, false);
                    }
                    // The temporary folder is only disposed after a successful restore. After a
                    // failure or cancellation it is not disposed here.
                    if (TemporaryFolderProvider != null 
                            && returnVal != null 
                            && returnVal.JobResult == BaseResult.Success)
                    {
                        TemporaryFolderProvider.Dispose();
                    }

                    // Set last so the final published state is COMPLETED whatever the outcome.
                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject);
                }
                catch (Exception additionalException)
                {
                    Log(MethodInfo.GetCurrentMethod().Name,
                        (returnVal != null
                         && returnVal.JobResult ==
                         BaseResult.Success
                             ? "MAIN EXCEPTION: "
                             : "ADDITIONAL EXCEPTION: ")
                        + "Adding error message encountered in finally block:");

                    var innerEx =
                        ErrorMessageHandler.BuildFromException(
                            System.DateTime.Now,
                            new Exception("ALTERR_BASERESTORECONTROLLER_009", additionalException),
                            this.Job.ID,
                            this.RestoreErrorMessageOperationType); // aggregated exception

                    AddErrorMessage(innerEx, false);

                    // if no killer exceptions were thrown, then transform the result to a failure
                    if (returnVal != null && returnVal.JobResult == BaseResult.Success)
                    {
                        returnVal =
                            this.BuildOperationResult(BaseResult.Failure);
                    }
                }
                finally
                {
                    // Always closes the log region opened at the start of DoWork, even when
                    // cleanup itself threw.
                    this.Logger.EndRegion(this.Logger.GetTypeMethodLabel(GetType().ToString(), currentMethod, null), "Restore Controller");

                    if (returnVal != null)
                    {
                        Log(
                            MethodInfo.GetCurrentMethod().Name,
                            "CONTROLLER RESULT = " + returnVal.JobResult);
                    }
                }
            }

            Log(currentMethod, "Exiting DoWork");
            return returnVal;
        }

        /// <summary>
        /// Static so it can be called before a controller has initialised. It builds a
        /// RestorePreloadedConfig from the config database with the master key when requested and
        /// verified source and target licences. Licence lookup failures are traced and swallowed,
        /// so only the key lookup and the parameter cast can make it throw.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(
            Job job, 
            IConfig config,
            ILicensing licensingProvider,
            ILogProvider logProvider)
        {
            logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Getting Configuration Data");

            RestorePreloadedConfig configData = new RestorePreloadedConfig();

            using (var ctx = config.DbContext)
            {
                using (var uow = ctx.CreateUnitOfWork(true))
                {
                    // Casts without a check, so the job's OperationParameters must be
                    // RestoreParameters or a derived type.
                    if (((RestoreParameters) job.OperationParameters).LoadDecryptionKeyFromConfig == true)
                    {
                        logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Retrieving decryption key from config db");
                        // Fills the key that InitialiseParameters later copies into Password when
                        // LoadDecryptionKeyFromConfig is set.
                        configData.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;

                        logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Retrieved master encryption key");
                    }

                    // may fail in restore to existing vm scenario where vm has since been deleted
                    try
                    {
                        // If the VM record or its licence cannot be read, the catch below leaves
                        // LicenseDetailsOfSourceHost with whatever had been assigned before the
                        // failure.
                        var virtualMachine = uow.VirtualMachines.Get(job.VirtualMachineDbId);

                        configData.LicenseDetailsOfSourceHost = uow.Licenses.Get(virtualMachine.LicenseId);

                        // Only registered licences are verified, and the stored record is replaced
                        // by the verified details. The reason returned by verification is not
                        // used.
                        if (configData.LicenseDetailsOfSourceHost != null
                            && configData.LicenseDetailsOfSourceHost.Edition != LicenseKeyEdition.NotRegistered)
                        {
                            LicenseDetails licenseDetails;
                            CannotUseLicenseKeyReason reason;

                            licensingProvider.VerifyLicenseKey(
                                configData.LicenseDetailsOfSourceHost.SignedLicenseKey,
                                configData.LicenseDetailsOfSourceHost.Deactivated,
                                configData.LicenseDetailsOfSourceHost.DeactivationDate,
                                out licenseDetails,
                                out reason);


                            configData.LicenseDetailsOfSourceHost = licenseDetails;
                        }
                    }
                    catch (Exception)
                    {
                        // not much we can do here as no license reported from a deleted vm
                        // failing fast at licensing (with correct license conditions) for now
                        logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Failed to get source host license details.  For now we will NULL the key only.");
                    }

                    // The target host's licence is only looked up when RestoreToHost has a
                    // non-empty ID. A lookup failure is swallowed in the same way as for the
                    // source host.
                    try
                    {
                        if (job.OperationParameters != null
                            && job.OperationParameters is RestoreParameters)
                        {
                            var restoreParameters = job.OperationParameters as RestoreParameters;

                            if (!string.IsNullOrEmpty(restoreParameters.RestoreToHost.ID))
                            {
                                var destHost = uow.Hosts.Get(restoreParameters.RestoreToHost.ID);

                                configData.LicenseDetailsOfDestHost = uow.Licenses.Get(destHost.LicenseKeyId);

                                if (configData.LicenseDetailsOfDestHost != null
                                    && configData.LicenseDetailsOfDestHost.Edition != LicenseKeyEdition.NotRegistered)
                                {
                                    LicenseDetails licenseDetails;
                                    CannotUseLicenseKeyReason reason;

                                    licensingProvider.VerifyLicenseKey(
                                        configData.LicenseDetailsOfDestHost.SignedLicenseKey,
                                        configData.LicenseDetailsOfDestHost.Deactivated,
                                        configData.LicenseDetailsOfDestHost.DeactivationDate,
                                        out licenseDetails,
                                        out reason);


                                    // As for the source host, the verified details replace the
                                    // stored record and the reason is discarded.
                                    configData.LicenseDetailsOfDestHost = licenseDetails;

                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // not much we can do here as no license reported from a deleted vm
                        // failing fast at licensing (with correct license conditions) for now
                        logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Failed to get dest host license details.  For now we will NULL the key only.");
                    }
                }
            }

            return configData;
        }

        /// <summary>
        /// Points the job's restore-from location at the updated copy whose ID matches, compared
        /// case-insensitively, and saves the sharing details of the matches to config. If several
        /// updated locations share that ID, the last one becomes RestoreFromLocation and all of
        /// them are saved. An empty input saves an empty list.
        /// </summary>
        public static void SetShareableBackupLocations(
            Job job,
            IConfig config, 
            IEnumerable<LocalBackupLocation> updatedBackupLocations,
            ILogProvider logProvider)
        {
            var currentMethod =
                MethodInfo.GetCurrentMethod().Name;

            logProvider.Trace(currentMethod, "Updating local locations with shared details and saving them to config");

            var sharedLocations = new List<LocalBackupLocation>();

            // Casts without a check, so this throws unless OperationParameters is
            // RestoreParameters or a derived type.
            var parameters = (RestoreParameters)job.OperationParameters;

            foreach (LocalBackupLocation backupLocation in updatedBackupLocations)
            {
                if (parameters.RestoreFromLocation != null 
                    && parameters.RestoreFromLocation.ID.Equals(backupLocation.ID,StringComparison.OrdinalIgnoreCase))
                {
                    parameters.RestoreFromLocation = backupLocation;
                    sharedLocations.Add(backupLocation);
                }
            }

            using (var ctx = config.DbContext)
            {
                // SaveChanges after SetSharingDetails is what persists the sharing details for the
                // matched locations.
                using (var uow = ctx.CreateUnitOfWork(false))
                {
                    uow.BackupLocations.SetSharingDetails(sharedLocations);
                    uow.SaveChanges();
                }
            }
        }

    }
}
