/*
 * Checks that one backup version of a virtual machine, stored in a local or network dedup
 * repository, can be fully restored. It runs a real restore whose output streams throw the data
 * away. DoWork drives everything in a fixed order: create a temporary folder, run
 * InitialiseParameters, check AllowOperation, then run the pre, main and post verification steps,
 * and finally build the operation result. The steps share state through the protected fields. Each
 * step reads fields that an earlier step filled in (location, password, repository, file list,
 * encryption key), so the order cannot be changed. Any exception is turned into an error message
 * and a Cancelled or Error result instead of propagating.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Controllers.Helpers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Restore;
using Lannoto.Contracts.Data.StagingStatus;
using Lannoto.Contracts.Data.Versioning;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Backups;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveIterator;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.FileTransfer;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Resources.Strings;
using Lannoto.Providers.Controllers.Common.v7;
using Lannoto.Providers.Controllers.DedupControllers;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.Deduplication.Coding;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Data;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Service;
using Lannoto.Providers.Deduplication.Stores;
using Lannoto.Providers.Deduplication.Stores.Container;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using static Lannoto.Contracts.Interfaces.Logging.LogProviderExtension;

namespace Lannoto.Providers.Controllers.CDPLocalControllers
{
    /// <inheritdoc />
    public class CdpReadOnlySandboxController : BaseOperationController
    {
        /// <summary>
        /// Only needed to turn a local backup location into one reachable over the network before
        /// the repository is opened. The constructor rejects null.
        /// </summary>
        private readonly IDriveSharing driveSharing;

        private const bool SkipCorruption = true;

        /// <summary>
        /// Folder of this VM inside the selected realm, set by SetVmBackupFolder. It is then passed
        /// to the restore provider, the backup history manager and the AllowOperation check.
        /// </summary>
        protected string VmBackupFolder;

        /// <summary>
        /// Realm data folder, set together with VmBackupFolder. In this class it is only used to
        /// log its file list before verification.
        /// </summary>
        protected string RealmDataFolder;

        /// <summary>
        /// Files belonging to the chosen backup version, filled in PreVerificationOperations. It
        /// stays null if a failure happens earlier, and BuildOperationResult then reports zero
        /// counts and sizes.
        /// </summary>
        protected List<BackupFile> RestoreFileList;

        /// <summary>
        /// History entry whose version time matches the requested one. Its label and ECHash decide
        /// whether verification may continue and whether a key is needed.
        /// </summary>
        protected BackupHistory BackupHistoryEntry;

        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;

        protected IRestoreProvider RestoreProvider;

        /// <summary>
        /// Job.OperationParameters cast to its exact type by InitialiseParameters.
        /// VerificationParameters.VerificationLocation may be replaced later by the
        /// network-accessible location.
        /// </summary>
        protected VerificationParameters VerificationParameters;

        protected IBackupHistoryManager BackupHistoryManager;

        /// <summary>
        /// Comes either from the job parameters or from the preloaded config, depending on
        /// LoadDecryptionKeyFromConfig. It may be empty; that only fails later if the backup
        /// version is encrypted.
        /// </summary>
        protected string Password;

        protected VerificationPreloadedConfig VerificationPreloadedConfig;

        /// <summary>
        /// Derived from Password only when the history entry has an ECHash. Otherwise it stays null
        /// and is passed to RestoreDescriptor as null.
        /// </summary>
        protected EncryptionKey EncKey;

        protected string CustomerId;

        protected IConfigurationProvider ConfigurationProvider;

        /// <summary>
        /// Opened on the verification location in SetVmBackupFolder. The restore in
        /// MainVerificationOperations reads the backup data through it.
        /// </summary>
        protected RepositoryProvider RepoProvider;

        /// <summary>
        /// Collection handed to RestoreVm during the main verification. This class only passes it
        /// along.
        /// </summary>
        private readonly List<string> _restoredFileList = new List<string>();

        /// <summary>
        ///     Instantiate a new CdpReadOnlySandboxController object
        /// </summary>
        /// <param name="job">The job to be processed</param>
        /// <param name="providerFactory">Provides access to the factory for the retrieval of data and utilty providers</param>
        /// <param name="driveSharing">Provides access to the drive sharing for converting locally paths to share folders</param>
        /// <param name="controllerLoggerPathBuilder">Provides access to a logging path builder</param>
        public CdpReadOnlySandboxController(Job job, IProviderFactory providerFactory, IDriveSharing driveSharing,
            IControllerLoggerPathBuilder controllerLoggerPathBuilder, ILogProviderFactory logProviderFactory, ILogProvider logProvider)
            : base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            // The base constructor runs first, so a null driveSharing is only rejected after the
            // base has already been set up.
            if (driveSharing == null)
            {
                throw new ArgumentNullException("driveSharing");
            }
            this.driveSharing = driveSharing;
            if (logProvider != null) logProvider.Trace(logProvider.GetTypeMethodLabel((this.GetType().ToString()), "ctor", null), "Instantiating VerificationController");
        }

        /// <summary>
        /// Adds a warning-severity message and sets WarningIcon. DoWork passes WarningIcon into the
        /// Success result, so the job still succeeds but is marked as having warnings.
        /// </summary>
        protected void AddCorruptionWarning()
        {
            AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RESTORECORRUPTION_001"),
                Job.ID, ErrorMessageOperationType.CdpRestoreOperation, ErrorMessageSeverity.Warning, false), false);
            WarningIcon = true;
        }

        /// <summary>
        /// Needs ConfigurationProvider, TemporaryFolderProvider, VerificationParameters and
        /// CustomerId to be set already, which is why InitialiseParameters calls it near its end.
        /// The VM health check runs before the folder is resolved, so an unhealthy VM stops the job
        /// before any folder is used.
        /// </summary>
        private void SetVmBackupFolder()
        {
            RepoProvider = new RepositoryProvider(ConfigurationProvider, TemporaryFolderProvider.FolderPath,Logger);
            RepoProvider.OpenRealmFolder(VerificationParameters.VerificationLocation.ToString());
            RepoProvider.CheckVmHealthForRestore(CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, VerificationParameters.VersionTime);
            VmBackupFolder = RepoProvider.SelectedRealmPathProvider.GetVmFolder(CustomerId, Job.ClusterId, Job.VirtualMachineSystemId);
            RealmDataFolder = RepoProvider.SelectedRealmPathProvider.DataFolder;
            Trace(Logger, this, MethodBase.GetCurrentMethod(), "Calculated VM backup folder as: " + VmBackupFolder);
        }

        private void InitialiseParameters()
        {
            // The method name is captured once here and reused as the log label for most messages
            // in this method.
            string methodName = MethodBase.GetCurrentMethod().Name;

            // Shows an indeterminate marquee with abort and pause disabled while setup runs. The
            // later steps change the sub-operation code on this same object.
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "VERIFICATIONOP",
                CurrentSubOperationCode = "PREPARING"
            };

            SetProgressObject(ProgressObject, false);

            // Reuses config already attached to the job if it has the right type. Otherwise it
            // loads the config from the database and stores it back on the job, so later reads
            // find it there.
            VerificationPreloadedConfig = Job.PreloadedConfig as VerificationPreloadedConfig;

            if (VerificationPreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
                VerificationPreloadedConfig =
                    (VerificationPreloadedConfig)GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider,Logger);
                Job.PreloadedConfig = VerificationPreloadedConfig;
            }

            // Three checks in a row: parameters must exist, must be exactly VerificationParameters
            // (a derived type fails the GetType comparison), and must cast successfully.
            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException(Job.GetType().ToString(),
                    "BaseOperationParameters are not not set to an instance");
            }
            if (Job.OperationParameters.GetType() != typeof(VerificationParameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type VerificationParameters");
            }
            VerificationParameters = Job.OperationParameters as VerificationParameters;
            if (VerificationParameters == null)
            {
                throw new InvalidCastException("BaseOperationParameters are not of type VerificationParameters");
            }

            // Rejects an unsupported backup format before any location or repository work is done.
            // It needs the cast parameters from above.
            PerformBackupVersionFormatCompatibilityTest();

            // A missing location raises a different error code for jobs with the Every30 trigger
            // type than for other jobs.
            if (VerificationParameters.VerificationLocation == null)
            {
                if (Job.TriggerType == TriggerType.Every30)
                {
                    throw new Exception("ALTERR_VERIFICATIONCONTROLLER_010");
                }
                throw new NullReferenceException("VerificationParameters.RestoreFromLocation");
            }

            // Server, cloud and S3 locations are rejected here. Any other location type goes on to
            // the sharing and preparation steps below.
            if (VerificationParameters.VerificationLocation is ServerBackupLocation)
            {
                throw new Exception("ALTERR_VERIFICATIONCONTROLLER_002");
            }

            if (VerificationParameters.VerificationLocation is CloudBackupLocation)
            {
                throw new Exception("ALTERR_VERIFICATIONCONTROLLER_012");
            }

            if (VerificationParameters.VerificationLocation is S3BackupLocation)
            {
                throw new Exception("ALTERR_VERIFICATIONCONTROLLER_012");
            }

            // Records which VM and location this verification covers. This happens before the
            // password and repository steps, so the record exists even if those steps fail.
            Job.OperationRetrospective = new VerificationRetrospective
            {
                VirtualMachine = new VirtualMachine
                {
                    ID = Job.VirtualMachineDbId,
                    VirtualMachineSystemId = Job.VirtualMachineSystemId
                },
                VerificationLocation = VerificationParameters.VerificationLocation
            };

            // SpecifyKind relabels the value without shifting the clock. For example, 10:00 with
            // kind Local becomes 10:00 UTC. Later history lookups and the restore descriptor
            // compare against this UTC-labelled time.
            VerificationParameters.VersionTime = DateTime.SpecifyKind(VerificationParameters.VersionTime, DateTimeKind.Utc);

            if (Logger != null)
            {
                Log(methodName, "VerificationParameters Verification Location: " + VerificationParameters.VerificationLocation?.ToString());
                Log(methodName, "VerificationParameters Version: " + VerificationParameters.VersionTime.ToLongDateString() + " " +
                    VerificationParameters.VersionTime.ToLongTimeString());
                Log(methodName,
                    "VerificationParameters Load Key from Config: " + VerificationParameters.LoadDecryptionKeyFromConfig);
            }

            CustomerId = VerificationParameters.CustomerId;
            Trace(Logger, this, MethodBase.GetCurrentMethod(), "Customer Id: " + CustomerId);

            // If the flag is false, the key comes straight from the job parameters. If it is true,
            // the preloaded config must be present, or the step fails with error 007.
            if (VerificationParameters.LoadDecryptionKeyFromConfig == false)
            {
                Password = VerificationParameters.DecryptionKey;
                Log(methodName, "Password set from parameters");
            }
            else
            {
                if (VerificationPreloadedConfig != null)
                {
                    Password = VerificationPreloadedConfig.EncryptionKey;
                    Log(methodName, "Password loaded from config");
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
                    throw new Exception("ALTERR_VERIFICATIONCONTROLLER_007");
                }
            }

            // Must exist before SetVmBackupFolder, which passes it to RepositoryProvider. The main
            // step also reads its maximum corrupted block count from it.
            ConfigurationProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(ProviderFactory.ProfileFolderProvider,Logger);

            Log(methodName, "Preparing backup location...");

            // The conversion has to happen before PrepareBackupLocation and SetVmBackupFolder, so
            // that both work with the network-accessible location rather than the local path.
            ConvertLocalSharedLocationsToNetworkLocations();

            ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider, Logger,
                VerificationParameters.VerificationLocation, false, false);

            SetVmBackupFolder();

            Log(methodName, "Calculated VM backup folder as: " + VmBackupFolder);

            // Built from the folder and location resolved just above, so it must come after
            // SetVmBackupFolder.
            RestoreProvider = ProviderFactory.GetIRestoreProvider(VmBackupFolder,
                VerificationParameters.VerificationLocation, Logger, TemporaryFolderProvider.FolderPath);

            Log(methodName, "Exiting " + methodName);
        }

        /// <summary>
        ///     Convert local path backup/dedup locations to SMB locations
        /// </summary>
        private void ConvertLocalSharedLocationsToNetworkLocations()
        {
            // Only local locations are converted. Whatever the drive sharing call returns replaces
            // the stored location. The UNC path is logged only when the result is a network
            // location. This step depends on HostMachine in the preloaded config being loaded.
            if (VerificationParameters.VerificationLocation is LocalBackupLocation)
            {
                var location = (LocalBackupLocation)VerificationParameters.VerificationLocation;

                VerificationParameters.VerificationLocation =
                    driveSharing.PerformSharingIfNecessaryAndGetAccessibleLocation(location,
                        Job.HostType,
                        Job.HostOperatingSystem,
                        Job.HostId,
                        VerificationPreloadedConfig.HostMachine.HostAddress,
                        true,
                        true,
                        true);

                if (VerificationParameters.VerificationLocation is NetworkBackupLocation)
                {
                    var networkLocation = (NetworkBackupLocation)VerificationParameters.VerificationLocation;
                    Logger.Trace(MethodBase.GetCurrentMethod().Name, "UncPath: " + networkLocation.UncPath);
                }
            }
        }

        /// <summary>
        /// Stops the active-time timer, so it is meant to be called once, when the job finishes.
        /// Durations are whole seconds, cut off rather than rounded. For example, a start at
        /// 10:00:00 and an end at 10:02:30.7 give TotalDuration 150. FilesProcessedCount counts
        /// updated files and skips the config-path entry.
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log("BuildOperationResult",
                "Building verification result: " + result);

            StopActiveTime();

            DateTime endTime = DateTime.Now;
            var rtn = new BaseOperationResult
            {
                TimeEnded = endTime,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)endTime.Subtract(Job.OperationTime).TotalSeconds,
                HasWarnings = warningIcon,
                FilesProcessedCount = RestoreFileList == null ? 0 : RestoreFileList.Count(file => file.Updated && file.Key != FileAndFolderNames.ConfigPath),
                OriginalSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
                TreatedSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize)
            };

            return rtn;
        }

        protected void PreVerificationOperations()
        {
            // Must run after InitialiseParameters, because it reads VmBackupFolder, the temporary
            // folder and the version time that step set up.
            Log(MethodBase.GetCurrentMethod().Name, "Pre-verification operations...");

            BackupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstance(VmBackupFolder,
                TemporaryFolderProvider.FolderPath,
                ProviderFactory.BackupPathProviderV7.BackupDataDbFileName,Logger);

            Log(MethodBase.GetCurrentMethod().Name, "Preparing restore data...");

            ProgressObject.CurrentSubOperationCode = "PREPARING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject, false);

            // Backup data is loaded before the history lookup, so GetHistoryEntry can search the
            // loaded entries for the requested version time.
            BackupHistoryManager.GetBackupDataForRestore();
            BackupHistoryEntry = BackupHistoryManager.GetHistoryEntry(VerificationParameters.VersionTime);

            // Versions with this label are refused with a backward-compatibility error, before the
            // file list is read.
            if (BackupHistoryEntry.Label == "V4MIGRATED")
            {
                throw new Exception("ALTERR_VERIFICATION_BACKCOMP_001");
            }

            RestoreFileList = BackupHistoryManager.GetRestoreFileList(BackupHistoryEntry).ToList();
            // The first progress total is the original size of non-excluded delta-type files.
            // MainVerificationOperations later resets it to a disk-capacity total.
            ProgressObject.Total = RestoreFileList.Where(file => !file.Excluded && file.SourceFilePath.IsFileDeltaType())
                .Sum(file => file.OriginalSize);
            ProgressObject.Current = 0;
            SetProgressObject(ProgressObject, false);

            // An entry with an ECHash needs a password. A key is derived from the password with
            // AES-256 and the fixed constants, and its check value must equal the stored hash. A
            // wrong password therefore fails with error 011 before any data is read.
            if (!string.IsNullOrEmpty(BackupHistoryEntry.ECHash))
            {
                if (String.IsNullOrEmpty(Password))
                {
                    throw new Exception("ALTERR_VERIFICATIONCONTROLLER_001");
                }

                EncKey = EncryptionKey.Create(EncryptionAlgorithm.AES256, Password, Constants.DedupPwdPepper, 100000);

                if (BackupHistoryEntry.ECHash != EncKey.GenerateKeyCheckValue().ToString())
                {
                    throw new Exception("ALTERR_VERIFICATIONCONTROLLER_011");
                }
            }
        }

        /// <summary>
        /// Only switches the progress display to the completing state and clears the file total. It
        /// does no data work.
        /// </summary>
        protected void PostVerificationOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post verification operations...");

            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject, false);
        }
         
        protected void MainVerificationOperations()
        {
            // Becomes true only after RestoreVm and the event cleanup finish without throwing. The
            // cleanup block below uses it to decide whether to rethrow.
            bool seenException = false;

            Log(MethodBase.GetCurrentMethod().Name, "Main verification operations...");

            // Gives a pending abort request a chance to stop the job before any restore objects
            // are built.
            CheckControllerAbort();

            Log(MethodBase.GetCurrentMethod().Name, "Starting to process file list...");

            ProgressObject.CurrentSubOperationCode = "VERIFYING";
            // The total is rebuilt from zero below as a sum of disk capacities. For example, disks
            // of 40 GB and 60 GB give a total of 100 GB.
            ProgressObject.Total = 0;
            SetProgressObject(ProgressObject, false);

            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Starting to process file list...");
                ProgressObject.CurrentSubOperationCode = "VERIFYING";
                ProgressObject.Current = 0;
                SetProgressObject(ProgressObject, false);

                // Describes the version to read (time, customer, cluster, VM) and carries the
                // encryption key, which may be null for unencrypted versions.
                var backupDescriptor = new RestoreDescriptor(VerificationParameters.VersionTime,
                    CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, TemporaryFolderProvider.FolderPath,EncKey,Logger);

                var targets = new List<TargetDescriptor>();

                // The config-path entry is left out of the restore targets, just as it is left out
                // of FilesProcessedCount.
                foreach (var file in RestoreFileList.Where(file=>file.Key != FileAndFolderNames.ConfigPath))
                {
                    // Checked once per file, so an abort request is honoured while the target list
                    // is being built.
                    CheckControllerAbort();

                    targets.Add(new TargetDescriptor(file.SourceFilePath,
                        (backupFilename) => Stream.Null, file.Key));
                    ProgressObject.Total += file.OriginalDiskCapacity;
                }

                // The restore shares the same progress object. Its progress events are routed
                // through OnProgressEvent back to the controller.
                PrimaryRestore primaryRestore = new PrimaryRestore
                {
                    Progress = ProgressObject
                };

                primaryRestore.ProgressEvent += OnProgressEvent;

                // The restore context is limited by the maximum number of corrupted blocks set in
                // the dedup configuration.
                var cdpRestoreContext = new RestoreContext(ConfigurationProvider.MaximumCorruptedBlocks);

                ControlEvents events = null;
                // The handler is subscribed before the restore. The finally block unsubscribes it
                // and disposes the events object even if RestoreVm throws.
                try
                {
                    events = new ControlEvents(this, Logger);
                    events.StateChange += DataTransferProgressEvent;

                    // Abort is allowed only while RestoreVm runs and is turned off again right
                    // after it returns.
                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = true;
                    SetProgressObject(ProgressObject, false);
                    // Every target's stream factory returns Stream.Null, so each disk is read in
                    // full and the bytes are dropped as they are written. This confirms the
                    // data can be restored without writing anything to disk. The last two
                    // arguments set the corruption tolerance and the data verification used during
                    // the read.
                    primaryRestore.RestoreVm(RepoProvider, backupDescriptor, targets.ToArray(), _restoredFileList, events,
                        VerificationParameters.DeepVerification, true, cdpRestoreContext,
                        ProviderFactory.GetDataVerificationProvider(null, ConfigurationProvider,
                        backupDescriptor.SessionFolder, Logger));
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;
                    SetProgressObject(ProgressObject, false);
                }
                finally
                {
                    if (events != null)
                    {
                        events.StateChange -= DataTransferProgressEvent;

                        events.Dispose();
                    }
                }

                seenException = true;
            }
            finally
            {
                // The cleanup below only writes log messages. Each part has its own try block, so
                // one logging failure does not stop the next one.
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Closing keep alive timer");
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Keep alive timer could not be closed", ex);
                }
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Releasing restore");

                    Log(MethodBase.GetCurrentMethod().Name, "Done");
                }
                catch (Exception ex)
                {
                    // A failure while logging is rethrown only when the restore had completed.
                    // Otherwise it is logged as an additional error, and the original exception
                    // keeps propagating.
                    if (seenException)
                    {
                        throw;
                    }
                    Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", ex);
                }
            }

            // Leaves the progress display non-abortable with a marquee when the main step ends.
            ProgressObject.AllowAbort = false;
            ProgressObject.ShowMarquee = true;
            SetProgressObject(ProgressObject, false);
        }


        /// <summary>
        /// Replaces the controller's progress with the object carried in the event, so the
        /// restore's own progress updates reach the UI.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress, false);
        }

        /// <inheritdoc />
        protected override BaseOperationResult DoWork()
        {
            // Filled by AllowOperation or by the exception handling below. If it is non-null in
            // the finally block, it is added to the job's messages.
            ErrorMessage mainErrorMessage = null;
            BaseOperationResult result = null;

            try
            {
                Logger.StartRegion(
                    Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null),
                    "Verification Controller. Virtual Machine = " +
                    Job.VirtualMachineSystemId + " (" + Job.VmName + ")");

                StartActiveTime();

                // A job that is already cancelled gets a CANCELLING progress object and throws at
                // once. The catch below turns that into a Cancelled result with warnings.
                if (Job.Cancelled)
                {
                    ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "VERIFICATIONOP",
                        CurrentSubOperationCode = "CANCELLING"
                    };
                    throw new OperationCanceledException();
                }

                // Created before InitialiseParameters, because the repository, the restore
                // provider and the history manager all take its folder path.
                TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);

                Log(MethodBase.GetCurrentMethod().Name, "Using temporary folder: " + TemporaryFolderProvider.FolderPath);

                InitialiseParameters();

                // Lists the VM and realm folders in the debug log before anything is read, which
                // helps compare the repository state later.
                Logger.DebugLogFileList(VmBackupFolder, "Pre-local verification VM file list");
                Logger.DebugLogFileList(RealmDataFolder, "Pre-local verification realm data file list");

                // If the operation is not allowed, the pre, main and post steps are skipped. The
                // result is Error, and the error message from the out parameter is reported in the
                // finally block.
                if (!AllowOperation(VerificationPreloadedConfig.HostMachine, null,
                    VerificationParameters.VerificationLocation, null, VmBackupFolder, out mainErrorMessage))
                {
                    result = BuildOperationResult(BaseResult.Error);
                }
                else
                {
                    PreVerificationOperations();

                    MainVerificationOperations();

                    PostVerificationOperations();

                    result = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
            }
            catch (Exception exception0)
            {
                // The exception is unwrapped first, so a ControllerException or a cancellation
                // wrapped inside another exception is still recognised.
                var exception = WrappedException.Unwrap(exception0);
                Trace(Logger, this, MethodBase.GetCurrentMethod(), "MAIN EXCEPTION IN CONTROLLER", exception);
                var operationCanceledException = exception as OperationCanceledException;
                var e = exception as ControllerException;
                if (e != null)
                {
                    var ce = e;
                    mainErrorMessage = ce.ErrorMessage;
                    // A controller exception keeps its own error message, gets a top-level item
                    // added, and keeps its own result code.
                    mainErrorMessage.AddTopLevelItem("ALTERR_VERIFICATIONCONTROLLER_003", ErrorMessageOperationType.Undefined);
                    result = BuildOperationResult(ce.BaseResult);
                }
                else if (operationCanceledException != null)
                {
                    // Cancellation is reported as a warning and gives a Cancelled result with the
                    // warning flag set.
                    mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_VERIFICATIONCONTROLLER_004"),
                        Job.ID, ErrorMessageOperationType.CdpRestoreOperation, ErrorMessageSeverity.Warning, true);
                    result = BuildOperationResult(BaseResult.Cancelled, true);
                }
                else
                {
                    // Any other exception becomes error 005 with the original exception as the
                    // inner exception, and the result is Error.
                    mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_VERIFICATIONCONTROLLER_005", exception), Job.ID,
                        ErrorMessageOperationType.CdpRestoreOperation, ErrorMessageSeverity.Error, false);
                    result = BuildOperationResult(BaseResult.Error);
                }
            }
            finally
            {
                try
                {
                    if (mainErrorMessage != null)
                    {
                        // Null job identity fields are replaced with empty strings before the
                        // message is added.
                        mainErrorMessage.HostGuid = Job.HostId ?? "";
                        mainErrorMessage.HostName = Job.HostName ?? "";
                        mainErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        mainErrorMessage.VmName = Job.VmName ?? "";
                        Log(MethodBase.GetCurrentMethod().Name,
                            "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(mainErrorMessage, false);
                    }

                    // The temporary folder is disposed only after a successful run. After errors
                    // or cancellation it is left in place.
                    if (TemporaryFolderProvider != null && result != null &&
                        result.JobResult == BaseResult.Success)
                    {
                        TemporaryFolderProvider.Dispose();
                    }

                    // Runs even when result is null, for example when BuildOperationResult itself
                    // threw inside the catch.
                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject, false);

                    Logger.EndRegion(
                        Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null),
                        "Verification Controller");

                    if (result != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + result.JobResult);
                    }
                }
                catch (Exception ex)
                {
                    // A failure during cleanup is added as error 009. It turns a Success result
                    // into Error but leaves a non-success result unchanged.
                    Log(MethodBase.GetCurrentMethod().Name,
                        result != null && result.JobResult == BaseResult.Success
                            ? "MAIN EXCEPTION: Adding error message encountered in finally block:"
                            : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");
                    var additionalErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_VERIFICATIONCONTROLLER_009", ex), Job.ID, ErrorMessageOperationType.CdpRestoreOperation,
                        ErrorMessageSeverity.Error, false);
                    AddErrorMessage(additionalErrorMessage, false);

                    // don't change the result if in main exception
                    if (result != null && result.JobResult == BaseResult.Success)
                        result = BuildOperationResult(BaseResult.Error);
                }
            }

            Log(MethodBase.GetCurrentMethod().Name, "Exiting DoWork");

            // May return null if BuildOperationResult throws while handling an earlier exception.
            return result;
        }

        /// <summary>
        /// Must run after VerificationParameters has been cast. Backups in the V6 format are
        /// refused with error 013.
        /// </summary>
        private void PerformBackupVersionFormatCompatibilityTest()
        {
            if (VerificationParameters.BackupVersionFormat == BackupVersionFormat.V6)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "Verification on V6 format is not supported");
                throw new Exception("ALTERR_VERIFICATIONCONTROLLER_013");
            }
        }

        /// <summary>
        /// Static, so it can build the config without a controller instance. It opens one database
        /// context and one unit of work and fills a new VerificationPreloadedConfig from them.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job,
            IConfig config, ILicensing licensingProvider, ILogProvider logProvider)
        {
            var baseConfig = new VerificationPreloadedConfig();

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");

            using (var dataContext = config.DbContext)
            {
                using (var unitOfWork = dataContext.CreateUnitOfWork(true))
                {
                    // Casts the job parameters directly. InitialiseParameters calls this method
                    // before its own type checks, so the parameters must already be
                    // VerificationParameters.
                    if (((VerificationParameters)job.OperationParameters).LoadDecryptionKeyFromConfig)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieving decryption key from config db");
                        // This lookup is outside the try block below, so a failure to read the
                        // master key propagates to the caller.
                        baseConfig.EncryptionKey = unitOfWork.MasterEncryptionKeys.Get().Key;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                    }

                    try
                    {
                        // The VM record supplies the license id. The host record is stored for
                        // later use as HostMachine by the sharing and AllowOperation steps.
                        var virtualMachine = unitOfWork.VirtualMachines.Get(job.VirtualMachineDbId, false);
                        baseConfig.HostMachine = unitOfWork.Hosts.Get(job.HostId, false);
                        baseConfig.LicenseDetails = unitOfWork.Licenses.Get(virtualMachine.LicenseId, false);
                        // Non-evaluation licenses are checked by the licensing provider and
                        // replaced by the verified details it returns. Evaluation or missing
                        // licenses are stored as read.
                        if (baseConfig.LicenseDetails != null && baseConfig.LicenseDetails.Edition != LicenseKeyEdition.Evaluation)
                        {
                            LicenseDetails licenseDetails;
                            CannotUseLicenseKeyReason reason;
                            licensingProvider.VerifyLicenseKey(baseConfig.LicenseDetails.SignedLicenseKey,
                                baseConfig.LicenseDetails.Deactivated,
                                baseConfig.LicenseDetails.DeactivationDate, out licenseDetails, out reason);
                            baseConfig.LicenseDetails = licenseDetails;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures in this block are only traced. The config is still returned,
                        // with any fields that were not reached left unset.
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Failed to get source host license details.  For now we will NULL the key only.", ex);
                    }
                }
            }

            return baseConfig;
        }
    }
}
