/*
 * Runs a verification job for one virtual machine's deduplicated backup: it restores a chosen
 * backup version into in-memory streams and reports the outcome as an operation result. DoWork
 * drives the run. It creates a temporary folder, then calls InitialiseParameters to validate the
 * job's parameters, resolve the password and open the repository. If AllowOperation permits, it
 * runs the pre, main and post verification steps in that order before building the result. The
 * steps share state through protected fields, each set by an earlier step and read by a later one.
 * Two static helpers let a job processor fetch preloaded configuration and shareable local
 * locations without running the controller.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.EventArgs;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.ControllersV5;
using Lannoto.Providers.ControllersV7.Helpers;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV7.LocalControllers
{
    public class ReadOnlySandboxController : BaseOperationController
    {
        /// <summary>
        /// Passed as the last argument to GetHistoryEntry when PreVerificationOperations picks the
        /// backup version. Being a const, it is the same for every run.
        /// </summary>
        private const bool skipCorruption = true;
        /// <summary>
        /// Set by SetVmBackupFolder from the selected realm's path provider. Later used for the
        /// restore provider, the backup history manager and the AllowOperation check.
        /// </summary>
        protected string VmBackupFolder;
        protected string RealmDataFolder;

        /// <summary>
        /// Handed to RestoreVm as its restored-file list. Nothing in this class reads it back.
        /// </summary>
        private readonly List<string> restoredFileList = new List<string>();
        
        /// <summary>
        /// Filled by PreVerificationOperations and read by MainVerificationOperations and
        /// BuildOperationResult. It stays null if the run fails before that step, which
        /// BuildOperationResult treats as zero files and zero bytes.
        /// </summary>
        protected List<BackupFile> RestoreFileList;
        /// <summary>
        /// The history entry matching the requested version time. Its ECHash decides whether a
        /// password is required.
        /// </summary>
        protected BackupHistory BackupHistoryEntry;
        
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
        protected IRestoreProvider RestoreProvider;
        protected VerificationParameters VerificationParameters;

        protected IBackupHistoryManager BackupHistoryManager;
        /// <summary>
        /// Resolved in InitialiseParameters, either from the job parameters or from the preloaded
        /// config. Empty or null is only rejected later, and only when the chosen backup is
        /// encrypted.
        /// </summary>
        protected string Password;
        protected VerificationPreloadedConfig VerificationPreloadedConfig;
        /// <summary>
        /// Stays null for unencrypted backups, and is passed as-is into the RestoreDescriptor.
        /// </summary>
        protected EncryptionKey EncKey;
        protected string CustomerId;
        protected IConfigurationProvider ConfigurationProvider;
        /// <summary>
        /// Created and opened in SetVmBackupFolder, so InitialiseParameters must run before
        /// MainVerificationOperations, which passes it to RestoreVm.
        /// </summary>
        protected RepositoryProvider RepoProvider;

        public ReadOnlySandboxController(
            Job job, 
            IProviderFactory providerFactory,
            ILogProvider logProvider, 
            bool remote, 
            string remoteInvokerAddress = "") : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            // The null-conditional call lets construction proceed with no log provider.
            logProvider?.Trace(
                logProvider.GetTypeMethodLabel(this.GetType().ToString(), 
                "ctor"), "Instantiating VerificationController");
        }

        /// <summary>
        /// Records an Info-level coded message rather than failing the job. WarningIcon is what
        /// DoWork passes as HasWarnings when the run succeeds.
        /// </summary>
        protected void AddCorruptionWarning()
        {
            AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RESTORECORRUPTION_001"), Job.ID,
                ErrorMessageOperationType.Verification, ErrorMessageSeverity.Info, false));
            WarningIcon = true;
        }
        
        /// <summary>
        /// Needs ConfigurationProvider, TemporaryFolderProvider and VerificationParameters to be
        /// set first. Inside, the order matters: the realm folder must be opened before the health
        /// check. Both must happen before SelectedRealmPathProvider is read for the VM and data
        /// folders.
        /// </summary>
        private void SetVmBackupFolder()
        {
            RepoProvider = new RepositoryProvider(ConfigurationProvider, TemporaryFolderProvider.FolderPath, Logger);
            RepoProvider.OpenRealmFolder(VerificationParameters.VerificationLocation.ToString());
            // Checks the VM's health in the opened realm for the exact version time being
            // verified, before any folder is derived from it.
            RepoProvider.CheckVmHealthForRestore(CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, VerificationParameters.VersionTime);
            VmBackupFolder = RepoProvider.SelectedRealmPathProvider.GetVmFolder(CustomerId, Job.ClusterId, Job.VirtualMachineSystemId);
            RealmDataFolder = RepoProvider.SelectedRealmPathProvider.DataFolder;

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Calculated VM backup folder as: " + VmBackupFolder);
        }
        
        /// <summary>
        /// Validates and loads everything the later steps need. It throws a coded exception for
        /// invalid input, which DoWork turns into an error result. Steps run in dependency order:
        /// config, then parameter checks, password, configuration provider, location preparation,
        /// folders and restore provider.
        /// </summary>
        private void InitialiseParameters()
        {
            string thisMethod = MethodBase.GetCurrentMethod().Name;
            
            // A fresh progress object replaces any earlier one. Abort and pause are disabled while
            // parameters are prepared.
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "VERIFICATIONOP",
                CurrentSubOperationCode = "PREPARING"
            };
            SetProgressObject(ProgressObject);

            // Set config data in Job Object
            VerificationPreloadedConfig = Job.PreloadedConfig as VerificationPreloadedConfig;
            // A job can arrive without preloaded config. In that case the config is fetched here
            // and stored back on the Job, so later reads see the same object.
            if (VerificationPreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
                VerificationPreloadedConfig = (VerificationPreloadedConfig) GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider, Logger);
                Job.PreloadedConfig = VerificationPreloadedConfig;
            }

            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException(Job.GetType().ToString(), "BaseOperationParameters are not not set to an instance");
            }

            // The exact-type comparison rejects other parameter types and also any subclass of
            // VerificationParameters.
            if (Job.OperationParameters.GetType() != typeof(VerificationParameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type VerificationParameters");
            }

            VerificationParameters = Job.OperationParameters as VerificationParameters;
            if (VerificationParameters == null)
            {
                throw new InvalidCastException("BaseOperationParameters are not of type VerificationParameters");
            }

            // A missing location is reported with a coded error when a backup triggered the job.
            // Otherwise a NullReferenceException naming the parameter is thrown.
            if (VerificationParameters.VerificationLocation == null)
            {
                if (Job.TriggerType == TriggerType.Backup)
                {
                    throw new Exception("ALTERR_VERIFICATIONCONTROLLER_010");
                }
                // Else, assume controller was manually instantiated and error accordingly
                throw new NullReferenceException("VerificationParameters.RestoreFromLocation");
            }

            // Server and cloud backup locations are rejected here, each with its own coded error.
            // Only other location kinds go on to be prepared.
            if (VerificationParameters.VerificationLocation is ServerBackupLocation)
            {
                throw new Exception("ALTERR_VERIFICATIONCONTROLLER_002");
            }

            if (VerificationParameters.VerificationLocation is CloudBackupLocation)
            {
                throw new Exception("ALTERR_VERIFICATIONCONTROLLER_012");
            }

            // Generate operation retrospective object
            Job.OperationRetrospective = new VerificationRetrospective
            {
                VirtualMachine = new VirtualMachine
                {
                    ID = Job.VirtualMachineDbId,
                    VirtualMachineSystemId = Job.VirtualMachineSystemId
                },
                VerificationLocation = VerificationParameters.VerificationLocation
            };
            // SpecifyKind only relabels the value as UTC without shifting the clock. For example,
            // 14:00 with kind Unspecified stays 14:00 but is then treated as 14:00 UTC by the
            // history lookup and restore descriptor.
            VerificationParameters.VersionTime = DateTime.SpecifyKind(VerificationParameters.VersionTime, DateTimeKind.Utc);

            if (Logger != null)
            {
                Log(thisMethod, "VerificationParameters Verification Location: " + VerificationParameters.VerificationLocation);
                Log(thisMethod, "VerificationParameters Version: " + VerificationParameters.VersionTime.ToLongDateString() + " " + VerificationParameters.VersionTime.ToLongTimeString());
                Log(thisMethod, "VerificationParameters Load Key from Config: " + VerificationParameters.LoadDecryptionKeyFromConfig);
        }

            CustomerId = VerificationParameters.CustomerId;
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Customer Id: " + CustomerId);

            // The flag picks the password source. False takes the key supplied in the parameters.
            // True takes the key from the preloaded config, which GetConfigurationData fills only
            // when this same flag is set.
            if (!VerificationParameters.LoadDecryptionKeyFromConfig)
            {
                Password = VerificationParameters.DecryptionKey;
                Log(thisMethod, "Password set from parameters");
            }
            else if (VerificationPreloadedConfig != null)
            {
                Password = VerificationPreloadedConfig.EncryptionKey;
                Log(thisMethod, "Password loaded from config");
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
                throw new Exception("ALTERR_VERIFICATIONCONTROLLER_007");
            }

            // Must exist before SetVmBackupFolder, which builds the RepositoryProvider from it.
            // MainVerificationOperations later reads MaximumCorruptedBlocks from it.
            ConfigurationProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(ProviderFactory.ProfileFolderProvider, Logger);

            Log(thisMethod, "Preparing backup location...");

            // Conversion runs before PrepareBackupLocation, so a remotely run controller prepares
            // the shared network location rather than the host-local one.
            ConvertLocalSharedLocationsToNetworkLocations();
            ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider, Logger,
                VerificationParameters.VerificationLocation, false);

            SetVmBackupFolder();
            Log(thisMethod, "Calculated VM backup folder as: " + VmBackupFolder);

            // Created only after VmBackupFolder is known, because the folder is one of its
            // arguments.
            RestoreProvider = ProviderFactory.GetIRestoreProvider(VmBackupFolder, VerificationParameters.VerificationLocation, Logger, TemporaryFolderProvider.FolderPath);

            Log(thisMethod, "Exiting " + thisMethod);
        }

        /// <summary>
        /// Only acts when the controller runs remotely and the location is a local one attached to
        /// a host. It then replaces VerificationParameters.VerificationLocation with whatever the
        /// pool manager returns. That value may or may not be a NetworkBackupLocation; only the
        /// network case is logged.
        /// </summary>
        private void ConvertLocalSharedLocationsToNetworkLocations()
        {
            if(!this.Remote)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Controller is not running remotely.  No need to use shared path");
                return;
            }

            if (VerificationParameters.VerificationLocation != null && this.Remote && VerificationParameters.VerificationLocation is LocalBackupLocation local)
            {
                if (local.ConnectedToHost != null)
                {
                    BackupLocation shared = ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(ProviderFactory.DriveProvider, ProviderFactory.ShareableLocationProvider, Logger, local, BackupLocationParentHost.CopyAsHost(local.ConnectedToHost), RemoteInvokerAddress);
                    VerificationParameters.VerificationLocation = shared;
                    if (VerificationParameters.VerificationLocation is NetworkBackupLocation networkBackupLocation)
                    {
                        Logger.Trace(MethodBase.GetCurrentMethod().Name, "Converted successfully to UncPath: " + networkBackupLocation.UncPath);
                    }
                }
            }
        }

        /// <summary>
        /// Calls StopActiveTime, so the active timer ends at the first call to this method.
        /// Durations are whole seconds truncated by the long cast. For example, a job started at
        /// 10:00:00.0 and ended at 10:01:30.9 gets TotalDuration 90.
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Building verification result: " + result);

            StopActiveTime();
            var endTime = DateTime.Now;

            return new BaseOperationResult
            {
                TimeEnded = endTime,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long) ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long) endTime.Subtract(Job.OperationTime).TotalSeconds,
                HasWarnings = warningIcon,
                FilesProcessedCount = RestoreFileList == null ? 0 : RestoreFileList.Count(file => file.Updated && file.Key != FileAndFolderNames.ConfigPath),
                OriginalSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
                TreatedSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize)
            };
        }

        /// <summary>
        /// Reads the backup database, picks the entry for the requested version time and builds the
        /// file list. If the backup is encrypted, it also checks that the password produces the
        /// stored key check value. Any failure throws a coded exception before any data is
        /// restored.
        /// </summary>
        protected void PreVerificationOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Pre-verification operations...");

            // Created here, so DoWork's finally block calls SetBackupData only when this step was
            // reached.
            BackupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstance(VmBackupFolder, TemporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProviderV7.BackupDataDbFileName, Logger);

            Log(MethodBase.GetCurrentMethod().Name, "Preparing restore data...");

            ProgressObject.CurrentSubOperationCode = "PREPARING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject);

            BackupHistoryManager.GetBackupData(true);
            // Prepare restore data.
            BackupHistoryEntry = BackupHistoryManager.GetHistoryEntry(VerificationParameters.VersionTime, TimestampType.Dedup, skipCorruption);
            // Entries labelled V4MIGRATED are refused with a coded error instead of being
            // verified.
            if (BackupHistoryEntry.Label == "V4MIGRATED")
            {
                throw new Exception("ALTERR_VERIFICATION_BACKCOMP_001");
            }
            RestoreFileList = BackupHistoryManager.GetRestoreFileList(BackupHistoryEntry).ToList();

            // The initial progress total covers only non-excluded files of a delta source type,
            // sized by OriginalSize. MainVerificationOperations later resets this total and
            // recomputes it on a different basis.
            ProgressObject.Total = RestoreFileList.Where(file => !file.Excluded && SourceFileTypes.IsFileDeltaType(file.SourceFilePath)).Sum(file => file.OriginalSize);
            ProgressObject.Current = 0;
            SetProgressObject(ProgressObject);

            // Check that if backup is encrypted, that a key has been specified and that it matches the original one.
            if (!string.IsNullOrEmpty(BackupHistoryEntry.ECHash))
            {
                // An encrypted backup with no password fails here, before any key derivation is
                // attempted.
                if (string.IsNullOrEmpty(Password))
                {
                    throw new Exception("ALTERR_VERIFICATIONCONTROLLER_001");
                }

                // The key is derived from the password with the fixed algorithm, pepper and
                // numeric argument shown. Its key check value must equal the stored ECHash string
                // exactly, otherwise a coded mismatch error is thrown.
                EncKey = EncryptionKey.Create(EncryptionAlgorithm.Aes256, Password, Constants.DedupPwdPepper, 100000);
                if (BackupHistoryEntry.ECHash != EncKey.GenerateKeyCheckValue().ToString())
                {
                    throw new Exception("ALTERR_VERIFICATIONCONTROLLER_011");
                }
            }
        }

        /// <summary>
        /// Only updates the progress display to the completing stage. It clears FileTotal and keeps
        /// abort disabled.
        /// </summary>
        protected void PostVerificationOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post verification operations...");

            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Builds one restore target per backed-up file, runs the deduplicated restore of the VM
        /// against them, and forwards progress while it runs. Abort is checked before the loop and
        /// once per file. A cancellation throws from CheckControllerAbort, which DoWork handles.
        /// </summary>
        protected void MainVerificationOperations()
        {
            bool restoreSuccessful = false;

            Log(MethodBase.GetCurrentMethod().Name, "Main verification operations...");

            CheckControllerAbort();

            Log(MethodBase.GetCurrentMethod().Name, "Starting to process file list...");

            ProgressObject.CurrentSubOperationCode = "VERIFYING";
            // Reset before the loop, which rebuilds the total from each file's
            // OriginalDiskCapacity.
            ProgressObject.Total = 0;
            SetProgressObject(ProgressObject);

            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Starting to process file list...");

                ProgressObject.CurrentSubOperationCode = "VERIFYING";
                ProgressObject.Current = 0;
                SetProgressObject(ProgressObject);

                RestoreDescriptor restoreDescriptor =
                    new RestoreDescriptor(VerificationParameters.VersionTime, CustomerId, Job.ClusterId,
                        Job.VirtualMachineSystemId, TemporaryFolderProvider.FolderPath, EncKey,
                        Logger);
                
                List<Lannoto.Providers.Deduplication.Contracts.TargetDescriptor> targetDescriptorList = new List<Lannoto.Providers.Deduplication.Contracts.TargetDescriptor>();
                
                // The config entry is skipped, the same entry BuildOperationResult leaves out of
                // its count.
                foreach (BackupFile file in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    CheckControllerAbort();

                    // The stream factory ignores the backup file name and returns a new
                    // MemoryStream each time. Restored contents therefore go to memory and not to
                    // any destination file.
                    targetDescriptorList.Add(new Lannoto.Providers.Deduplication.Contracts.TargetDescriptor(file.SourceFilePath, (backupFilename) =>
                    {
                        return new MemoryStream();
                    }, file.Key));

                    // The total grows per target. For example, files with capacities of 10 and 20
                    // units give a total of 30 before the restore starts.
                    ProgressObject.Total += file.OriginalDiskCapacity;
                }

                PrimaryRestore dedupRestore = new PrimaryRestore
                {
                    Progress = ProgressObject
                };
                // Progress from the restore engine is relayed through OnProgressEvent to
                // SetProgressObject.
                dedupRestore.ProgressEvent += OnProgressEvent;
                
                // The restore context takes its limit from the configuration provider's
                // MaximumCorruptedBlocks.
                RestoreContext context = new RestoreContext(ConfigurationProvider.MaximumCorruptedBlocks);

                // The using block disposes the control events after the restore, whether RestoreVm
                // returns or throws.
                using (ControlEvents controlEvents = new ControlEvents(this, Logger))
                {
                    controlEvents.StateChange += DataTransferProgressEvent;
                    try
                    {
                        // Abort is enabled only for the duration of RestoreVm and is turned back
                        // off once it returns.
                        ProgressObject.AllowAbort = true;
                        ProgressObject.ShowMarquee = true;
                        SetProgressObject(ProgressObject);

                        dedupRestore.RestoreVm(
                            this.RepoProvider, 
                            restoreDescriptor, 
                            targetDescriptorList.ToArray(), 
                            this.restoredFileList, 
                            controlEvents, 
                            VerificationParameters.DeepVerification, 
                            true,
                            context,
                                ProviderFactory.GetDataVerificationProvider(null,
                                    this.ConfigurationProvider,
                                    restoreDescriptor.SessionFolder, Logger),
                            true,
                            true);

                        ProgressObject.ShowMarquee = true;
                        ProgressObject.AllowAbort = false;
                        SetProgressObject(ProgressObject);
                    }
                    finally
                    {
                        // The handler is detached in finally, so it is removed even when RestoreVm
                        // throws.
                        controlEvents.StateChange -= DataTransferProgressEvent;
                    }
                }

                // Reached only if the whole restore block completed without an exception. The
                // cleanup below reads this flag.
                restoreSuccessful = true;
            }
            finally
            {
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
                    // Rethrows only after a successful restore. When the restore already failed,
                    // the cleanup error is just logged, so it does not replace the exception that
                    // is already propagating out of the finally block.
                    if (restoreSuccessful)
                        throw;
                    Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", ex);
                }
            }

            ProgressObject.AllowAbort = false;
            ProgressObject.ShowMarquee = true;
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Pushes the progress object carried by the restore engine's event into the controller's
        /// progress reporting.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress);
        }

        /// <summary>This method performs the heavy lifting in the operation. The operation will start an active timer, which will end
        /// once this method has finished. As such, only the actual operation should occur within the DoWork method.</summary>
        /// <returns>A BaseOperationResult that contains the result of the operation and any other data that relates to the operation.</returns>
        protected override BaseOperationResult DoWork()
        {
            // Holds whichever error message the run produces, whether from AllowOperation, the
            // catch block or a cancellation. The finally block adds it to the job once.
            ErrorMessage verificationErrorMessage = null;
            BaseOperationResult operationResult = null;
            try
            {
                Logger.StartRegion(
                    Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Verification Controller. Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");
                // Start timing the time spent on the job.
                StartActiveTime();

                // Check to see if job has been cancelled
                if (Job.Cancelled)
                {
                    // A job already cancelled gets a cancelling progress state. It then throws, so
                    // the catch block below builds the Cancelled result.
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

                // Must be created before InitialiseParameters, which reads FolderPath for the
                // repository provider and restore provider.
                TemporaryFolderProvider =
                    ProviderFactory.GetIDisposableTempFolderProvider(Logger);

                Log(MethodBase.GetCurrentMethod().Name,
                    "Using temporary folder: " + TemporaryFolderProvider.FolderPath);

                InitialiseParameters();

                Logger.DebugLogFileList(VmBackupFolder, "Pre-local verification VM file list");
                Logger.DebugLogFileList(RealmDataFolder, "Pre-local verification realm data file list");

                // Ensure that the controller is allowed to start. 
                if (AllowOperation(backupLocation: VerificationParameters.VerificationLocation, vmBackupFolder:VmBackupFolder, errorMessage: out verificationErrorMessage))
                {
                    // The three steps run in a fixed order. Pre sets RestoreFileList and EncKey,
                    // which Main needs, and Post only updates progress.
                    PreVerificationOperations();

                    MainVerificationOperations();

                    PostVerificationOperations();

                    operationResult = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
                else
                {
                    // When AllowOperation refuses, the run ends with an Error result. The message
                    // it returned through the out parameter is added in the finally block.
                    operationResult = BuildOperationResult(BaseResult.Error);
                }
            }
            catch (Exception exception)
            {
                // Unwrap is applied before the type checks below, so the checks see the result of
                // Unwrap rather than the exception as caught.
                Exception ex = exception.Unwrap();

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "MAIN EXCEPTION IN CONTROLLER",
                    ex);

                OperationCanceledException operationCanceledException = ex as OperationCanceledException;
                ControllerException controllerException = ex as ControllerException;
                // Checks are made in order. A ControllerException keeps its own message and
                // BaseResult. A cancellation becomes an Info message with a Cancelled result that
                // has warnings set. Anything else becomes a Fatal message wrapping the cause, with
                // an Error result.
                if (controllerException != null)
                {
                    verificationErrorMessage = controllerException.ErrorMessage;
                    verificationErrorMessage.AddTopLevelItem("ALTERR_VERIFICATIONCONTROLLER_003");
                    operationResult = BuildOperationResult(controllerException.BaseResult);
                }
                else if (operationCanceledException != null)
                {
                    verificationErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_VERIFICATIONCONTROLLER_004"), Job.ID, ErrorMessageOperationType.Verification, ErrorMessageSeverity.Info, true);
                    operationResult = BuildOperationResult(BaseResult.Cancelled, true);
                }
                else
                {
                    verificationErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_VERIFICATIONCONTROLLER_005", ex), Job.ID, ErrorMessageOperationType.Verification, ErrorMessageSeverity.Fatal, false);
                    operationResult = BuildOperationResult(BaseResult.Error);
                }
            }
            finally
            {
                try
                {
                    if (verificationErrorMessage != null)
                    {
                        // Null host and VM identifiers are replaced with empty strings before the
                        // message is recorded.
                        verificationErrorMessage.HostGuid = Job.HostId ?? "";
                        verificationErrorMessage.HostName = Job.HostName ?? "";
                        verificationErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        verificationErrorMessage.VmName = Job.VmName ?? "";

                        Log(MethodBase.GetCurrentMethod().Name,
                            "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(verificationErrorMessage);
                    }

                    // BackupHistoryManager is non-null only if PreVerificationOperations got far
                    // enough to create it. The backup data is then written back even after a
                    // failure.
                    if (BackupHistoryManager != null)
                    {
                        try
                        {
                            BackupHistoryManager.SetBackupData();
                        }
                        catch (Exception ex)
                        {
                            Logger.Trace(
                                Logger.GetTypeMethodLabel(this.GetType().ToString(),
                                    MethodBase.GetCurrentMethod().Name),
                                "ADDITIONAL EXCEPTION: Cannot unlock backup data DB after verification",
                                ex);

                            // Built as Fatal and then lowered to Info, so a failure to write back
                            // the backup data is reported without being recorded as fatal.
                            ErrorMessage additionErrorMessage = ErrorMessageHandler.BuildFromException(
                                DateTime.Now, new Exception("ALTERR_VERIFICATIONCONTROLLER_008", ex), Job.ID,
                                ErrorMessageOperationType.Verification, ErrorMessageSeverity.Fatal, false);
                            additionErrorMessage.Severity = ErrorMessageSeverity.Info;
                            AddErrorMessage(additionErrorMessage);
                        }
                    }

                    // The temporary folder is disposed only after a successful result. After an
                    // error or cancellation it is left in place.
                    if (TemporaryFolderProvider != null && operationResult != null && operationResult.JobResult == BaseResult.Success)
                    {
                        TemporaryFolderProvider.Dispose();
                    }

                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject);

                    Logger.EndRegion(
                        Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        "Verification Controller");
                    if (operationResult != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + operationResult.JobResult);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during cleanup is logged and recorded as an extra Fatal-level
                    // message.
                    Log(MethodBase.GetCurrentMethod().Name, operationResult != null && operationResult.JobResult == BaseResult.Success ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");

                    ErrorMessage additionErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_VERIFICATIONCONTROLLER_009", ex), Job.ID,
                        ErrorMessageOperationType.Verification, ErrorMessageSeverity.Fatal, false);
                    AddErrorMessage(additionErrorMessage);
                    // A Success result is replaced by an Error result. Other results keep their
                    // original value.
                    if (operationResult != null && operationResult.JobResult == BaseResult.Success)
                    {
                        operationResult = BuildOperationResult(BaseResult.Error);
                    }
                }
            }

            Log(MethodBase.GetCurrentMethod().Name, "Exiting DoWork");
            return operationResult;
        }

        /// <summary>
        /// Static so a job processor can fill preloaded config before any controller exists. It
        /// casts job.OperationParameters to VerificationParameters. The config context and unit of
        /// work are disposed when the using blocks end.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, ILogProvider logProvider)
        {
            var prelodedConfig = new VerificationPreloadedConfig();

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");
            using (IConfigContext dbContext = config.DbContext)
            using (IConfigUow uow = dbContext.CreateUnitOfWork(true))
            {
                // The master key is read only when the parameters ask for it. Because this read
                // sits outside the try block, any exception from it leaves the method.
                if (((VerificationParameters)job.OperationParameters).LoadDecryptionKeyFromConfig)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieving decryption key from config db");
                    prelodedConfig.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                }
                // Any exception from the host or license lookup is only traced. The config is
                // still returned, with whatever LicenseDetails was set before the exception.
                try
                {
                    Host host = uow.Hosts.Get(job.HostId, false);
                    prelodedConfig.LicenseDetails = uow.Licenses.Get(host.LicenseKeyId);
                    // Only a present license with an edition other than NoLicense is verified. The
                    // validated details from VerifyLicenseKey then replace the stored ones.
                    if (prelodedConfig.LicenseDetails != null && prelodedConfig.LicenseDetails.Edition != LicenseKeyEdition.NoLicense)
                    {
                        licensingProvider.VerifyLicenseKey(prelodedConfig.LicenseDetails.SignedLicenseKey, prelodedConfig.LicenseDetails.Deactivated, prelodedConfig.LicenseDetails.DeactivationDate, out LicenseDetails validatedLicenseDetails, out CannotUseLicenseKeyReason reason);
                        prelodedConfig.LicenseDetails = validatedLicenseDetails;
                    }
                }
                catch(Exception e)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to get source host license details.  For now we will NULL the key only.", e);
                }                
            }

            return prelodedConfig;
        }

        ///<summary>This method is used by the job processor to populate a list of Local backup locations which may require
        /// sharing.
        /// Given this data is not contained within the preloaded configuration, the only alternative would be to instantiate a controller
        /// </summary>
        public static IEnumerable<LocalBackupLocation> GetShareableBackupLocations(Job job, IConfig config, IShareableLocationProvider shareableLocationProvider, ILogProvider logProvider)
        {
            // Returns at most one location: the job's own verification location. It is included
            // only when that location is local, attached to a host, and the provider says it must
            // be shared.
            var backupLocations = new List<LocalBackupLocation>();
            string thisMethod = MethodBase.GetCurrentMethod().Name;

            logProvider.Trace(thisMethod, "Getting local backup locations to check for required sharing");

            // The cast assumes the job carries VerificationParameters.
            var operationParameters = (VerificationParameters)job.OperationParameters;
            if (operationParameters.VerificationLocation != null && operationParameters.VerificationLocation is LocalBackupLocation local)
            {
                if (local.ConnectedToHost != null && shareableLocationProvider.MustShare(BackupLocationParentHost.CopyAsHost(local.ConnectedToHost), local))
                {
                    backupLocations.Add(local);
                }
            }

            return backupLocations;
        }

    }
}
