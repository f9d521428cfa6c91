/*
 * Runs a verification job for one backed-up VM version by restoring its files from a local
 * repository into in-memory streams, so the backup data is read and checked without writing any
 * output files. DoWork drives a fixed sequence: it creates a temporary folder, then
 * InitialiseParameters validates the job, resolves the password and opens the repository, then
 * AllowOperation gates the run. After that, PreVerificationOperations, MainVerificationOperations
 * and PostVerificationOperations run in that order. These steps share state through the protected
 * fields, and each step reads fields set by the ones before it, so the order cannot change. Every
 * outcome, including failures and cancellation, becomes a BaseOperationResult plus error messages.
 * DoWork's finally block always tries to release the backup history database, and it deletes the
 * temporary folder only after a successful run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.DataTransfer.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Controllers.LocalControllers
{
    // Old software we don't support anymore - suppressing the compiler warnings
    #pragma warning disable 618, 612

    public class ReadOnlySandboxController : BaseOperationController
    {
        /// <summary>
        /// Passed to RestoreVm as its restored-file list; it is created once per controller
        /// instance and is not cleared anywhere in this class.
        /// </summary>
        private readonly List<string> restoredFileList = new List<string>();

        private const bool skipCorruption = true;
        /// <summary>
        /// These fields start out null and are filled in as DoWork progresses: InitialiseParameters
        /// and SetVmBackupFolder set the folders, parameters, password, customer id and providers,
        /// and PreVerificationOperations sets the history manager, entry, file list and key.
        /// </summary>
        protected string VmBackupFolder;
        protected string RealmDataFolder;
        /// <summary>
        /// Stays null until PreVerificationOperations runs; BuildOperationResult reports zero
        /// counts and sizes while it is null, for example when the job fails during initialisation.
        /// </summary>
        protected List<BackupFile> RestoreFileList;
        protected BackupHistory BackupHistoryEntry;
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
        protected IRestoreProvider RestoreProvider;
        protected VerificationParameters VerificationParameters;
        protected IBackupHistoryManager BackupHistoryManager;
        protected string Password;
        protected VerificationPreloadedConfig VerificationPreloadedConfig;
        /// <summary>
        /// Only created when the history entry carries an ECHash; for an unencrypted backup it
        /// stays null, and that null is passed into the RestoreDescriptor.
        /// </summary>
        protected EncryptionKey EncKey;
        protected string CustomerId;
        protected IConfigurationProvider ConfigurationProvider;
        protected RepositoryProvider RepoProvider;

        /// <summary>
        /// Only hands the dependencies to the base class; no job data is read here, since
        /// everything is loaded later in DoWork.
        /// </summary>
        public ReadOnlySandboxController(Job job, IProviderFactory providerFactory, IControllerLoggerPathBuilder controllerLoggerPathBuilder, ILogProviderFactory logProviderFactory, ILogProvider logProvider)
            : base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            logProvider?.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"), "Instantiating VerificationController");
        }

        /// <summary>
        /// Records a Warning-severity message whose exception text is the given code and sets
        /// WarningIcon; DoWork passes WarningIcon to BuildOperationResult on success, so the result
        /// is then marked HasWarnings.
        /// </summary>
        protected void AddCorruptionWarning()
        {
            AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RESTORECORRUPTION_001"), Job.ID, ErrorMessageOperationType.VerifyBackupData, ErrorMessageSeverity.Warning, false));
            WarningIcon = true;
        }

        /// <summary>
        /// Needs ConfigurationProvider, TemporaryFolderProvider, VerificationParameters and
        /// CustomerId to be set first, which is why InitialiseParameters calls it only after
        /// preparing those. RepoProvider is kept in a field because MainVerificationOperations
        /// later passes it to RestoreVm.
        /// </summary>
        private void SetVmBackupFolder()
        {
            RepoProvider = new RepositoryProvider(ConfigurationProvider, TemporaryFolderProvider.FolderPath, Logger);
            // The realm is opened from the location's string form before the health check and
            // before the path lookups that read SelectedRealmPathProvider.
            RepoProvider.OpenRealmFolder(VerificationParameters.VerificationLocation.ToString());
            // Checks the VM's health in the repository for the exact version time requested,
            // before any folder path is taken from it.
            RepoProvider.CheckVmHealthForRestore(CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, VerificationParameters.VersionTime);
            VmBackupFolder = RepoProvider.SelectedRealmPathProvider.GetVmFolder(CustomerId, Job.ClusterId, Job.VirtualMachineSystemId);
            RealmDataFolder = RepoProvider.SelectedRealmPathProvider.DataFolder;

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Calculated VM backup folder as: " + VmBackupFolder);
        }

        /// <summary>
        /// Validates the job and builds all the state that later steps read; any failure throws
        /// here, and DoWork's catch turns it into the job result.
        /// </summary>
        private void InitialiseParameters()
        {
            string CallerMethodName = MethodBase.GetCurrentMethod().Name;

            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "VERIFICATIONOP",
                CurrentSubOperationCode = ProgressSubOperationCodes.PREPARING
            };
            // Publishes an abort- and pause-disabled "preparing" marquee state before any slow
            // work starts.
            SetProgressObject(ProgressObject, immediate: false);

            // The as-cast yields null when the job has no preloaded config or has one of another
            // type; in either case the config is loaded from the database and stored on the Job so
            // later readers reuse it.
            VerificationPreloadedConfig = Job.PreloadedConfig as VerificationPreloadedConfig;
            if (VerificationPreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
                VerificationPreloadedConfig = (VerificationPreloadedConfig)GetConfigurationData(this.Job, this.ProviderFactory.Config, this.ProviderFactory.LicensingProvider, this.Logger);

                // Save to the job object
                this.Job.PreloadedConfig = VerificationPreloadedConfig;
            }
            
            if (Job.OperationParameters == null) throw new ArgumentNullException(Job.GetType().ToString(), "BaseOperationParameters are not not set to an instance");
            // This is an exact type comparison, so a subclass of VerificationParameters is
            // rejected as well.
            if (Job.OperationParameters.GetType() != typeof(VerificationParameters)) throw new InvalidCastException("BaseOperationParameters are not of type VerificationParameters");
            VerificationParameters = Job.OperationParameters as VerificationParameters;
            if (VerificationParameters == null)
            {
                throw new InvalidCastException("BaseOperationParameters are not of type VerificationParameters");
            }
            // A missing location is reported differently by trigger: automated runs throw the code
            // exception, and all other triggers throw a NullReferenceException naming the
            // parameter.
            if (VerificationParameters.VerificationLocation == null)
            {
                if (Job.TriggerType == TriggerType.Automated)
                {
                    throw new Exception("ALTERR_VERIFICATIONCONTROLLER_010");
                }
                else
                {
                    throw new NullReferenceException("VerificationParameters.RestoreFromLocation");
                }
            }
            // Server and cloud locations are refused; only the other kinds of backup location
            // reach the repository code below.
            if (VerificationParameters.VerificationLocation is ServerBackupLocation)
            {
                throw new Exception("ALTERR_VERIFICATIONCONTROLLER_002");
            }
            if (VerificationParameters.VerificationLocation is CloudBackupLocation)
            {
                throw new Exception("ALTERR_VERIFICATIONCONTROLLER_012");
            }

            // The retrospective is recorded before any repository work, so it names the VM and
            // location even when a later step fails.
            Job.OperationRetrospective = new VerificationRetrospective
            {
                VirtualMachine = new VirtualMachine
                {
                    ID = Job.VirtualMachineDbId,
                    VirtualMachineSystemId = Job.VirtualMachineSystemId
                },
                VerificationLocation = VerificationParameters.VerificationLocation
            };
            // SpecifyKind only relabels the kind and does not convert the clock value: for
            // example, 10:00 Unspecified becomes 10:00 Utc.
            VerificationParameters.VersionTime = DateTime.SpecifyKind(VerificationParameters.VersionTime, DateTimeKind.Utc);

            if (Logger != null)
            {
                Log(CallerMethodName, "VerificationParameters Verification Location: " + VerificationParameters.VerificationLocation?.ToString());
                Log(CallerMethodName, "VerificationParameters Version: " + VerificationParameters.VersionTime.ToLongDateString() + " " + VerificationParameters.VersionTime.ToLongTimeString());
                Log(CallerMethodName, "VerificationParameters Load Key from Config: " + VerificationParameters.LoadDecryptionKeyFromConfig);
            }
            
            CustomerId = VerificationParameters.CustomerId;
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Customer Id: " + CustomerId);

            // Get the encryption key
            if (VerificationParameters.LoadDecryptionKeyFromConfig == false)
            {
                this.Password = VerificationParameters.DecryptionKey;
                Log(CallerMethodName, "Password set from parameters");
            }
            else if (VerificationPreloadedConfig != null)
            {
                this.Password = VerificationPreloadedConfig.EncryptionKey;
                Log(CallerMethodName, "Password loaded from config");
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
                throw new Exception("ALTERR_VERIFICATIONCONTROLLER_007");
            }

            // Must be created before SetVmBackupFolder, since the RepositoryProvider is built from
            // it; its MaximumCorruptedBlocks value is also read later in
            // MainVerificationOperations.
            ConfigurationProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(ProviderFactory.ProfileFolderProvider, Logger);

            Log(CallerMethodName, "Preparing backup location...");

            // The backup location is prepared before the repository realm is opened from it in
            // SetVmBackupFolder.
            ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider, Logger, VerificationParameters.VerificationLocation, false, false);

            SetVmBackupFolder();
            
            Log(CallerMethodName, "Calculated VM backup folder as: " + VmBackupFolder);
            // Depends on VmBackupFolder, so it can only be created after SetVmBackupFolder has
            // run.
            RestoreProvider = ProviderFactory.GetIRestoreProvider(VmBackupFolder, VerificationParameters.VerificationLocation, Logger, TemporaryFolderProvider.FolderPath);

            Log(CallerMethodName, "Exiting " + CallerMethodName);
        }

        /// <summary>
        /// Stops the active timer and fills in both durations as whole seconds; the long cast
        /// truncates, so 90.7 seconds becomes 90. FilesProcessedCount counts only updated files
        /// other than the config path, while both size totals add up OriginalSize across every
        /// entry in the list.
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Building verification result: "+result.ToString());

            StopActiveTime();
            DateTime now = DateTime.Now;
            return new BaseOperationResult()
            {
                TimeEnded = now,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long) ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long) now.Subtract(Job.OperationTime).TotalSeconds,
                HasWarnings = warningIcon,
                FilesProcessedCount = RestoreFileList == null ? 0 : RestoreFileList.Count(file => file.Updated && file.Key != FileAndFolderNames.ConfigPath),
                OriginalSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum((file=>file.OriginalSize)),
                TreatedSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum((file=>file.OriginalSize))
            };
        }

        /// <summary>
        /// Requires VmBackupFolder, TemporaryFolderProvider and VerificationParameters from
        /// InitialiseParameters. It loads the history entry and file list for the requested version
        /// and checks the password before any data is read.
        /// </summary>
        protected void PreVerificationOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Pre-verification operations...");
            BackupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstance(VmBackupFolder, TemporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProviderV7.BackupDataDbFileName, Logger);
            Log(MethodBase.GetCurrentMethod().Name, "Preparing restore data...");

            // Set the progress object
            ProgressObject.CurrentSubOperationCode = ProgressSubOperationCodes.PREPARING;
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject, immediate: false);

            // Paired with SetBackupData(shouldSave: false) in DoWork's finally block, which runs
            // whenever BackupHistoryManager has been assigned, even if this step or a later one
            // throws.
            BackupHistoryManager.GetBackupData(true);
            BackupHistoryEntry = BackupHistoryManager.GetHistoryEntry(VerificationParameters.VersionTime, TimestampType.Local, readOnly: true);
            // Entries labelled V4MIGRATED cannot be verified by this controller and stop the job
            // with a code exception.
            if (BackupHistoryEntry.Label == "V4MIGRATED")
            {
                throw new Exception("ALTERR_VERIFICATION_BACKCOMP_001");
            }
            RestoreFileList = BackupHistoryManager.GetRestoreFileList(BackupHistoryEntry).ToList();
            // This total covers only non-excluded files whose source path is a file-delta type.
            // For example, files of 5 GB and 3 GB plus an excluded 2 GB file give a total of 8 GB.
            // MainVerificationOperations later replaces this total with its own.
            ProgressObject.Total = RestoreFileList
                .Where(file => file.Excluded == false && file.SourceFilePath.IsFileDeltaType())
                .Sum(file => file.OriginalSize);
            ProgressObject.Current = 0;
            SetProgressObject(ProgressObject, immediate: false);

            // Make sure we have enough info to correctly restore an encrypted backup.
            if (string.IsNullOrEmpty(BackupHistoryEntry.ECHash) == false)
            {
                // We have the key check value for this backup, so this is an encrypted backup
                if (string.IsNullOrEmpty(Password))
                {
                    throw new Exception("ALTERR_VERIFICATIONCONTROLLER_001");
                }
                // The key is derived from the password and the fixed pepper constant; its key
                // check value is then compared as a string with the stored ECHash, so a wrong
                // password fails here instead of during the restore.
                EncKey = EncryptionKey.Create(EncryptionAlgorithm.AES256, Password, Constants.DedupPwdPepper);

                if (BackupHistoryEntry.ECHash != EncKey.GenerateKeyCheckValue().ToString())
                {
                    throw new Exception("ALTERR_VERIFICATIONCONTROLLER_011");
                }
            }
        }

        /// <summary>
        /// Only switches the progress display to the completing state and resets FileTotal; no data
        /// is touched.
        /// </summary>
        protected void PostVerificationOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post verification operations...");
            ProgressObject.CurrentSubOperationCode = ProgressSubOperationCodes.COMPLETING;
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject, immediate: false);
        }

        /// <summary>
        /// Builds one restore target per file, skipping the config path, and runs a single
        /// RestoreVm call over all of them. Abort is only allowed while that call is running.
        /// </summary>
        protected void MainVerificationOperations()
        {
            bool restoreCompleted = false;
            Log(MethodBase.GetCurrentMethod().Name, "Main verification operations...");

            // abort earlier on if controller aborted
            CheckControllerAbort();

            Log(MethodBase.GetCurrentMethod().Name, "Starting to process file list...");

            // Make sure we are seen to be initialising before we start.
            
            // Set the progress object
            ProgressObject.CurrentSubOperationCode = ProgressSubOperationCodes.VERIFYING;
            // The total is rebuilt below from OriginalDiskCapacity rather than from the
            // OriginalSize sum set in PreVerificationOperations. For example, two files with
            // capacities of 10 GB and 20 GB give a total of 30 GB.
            ProgressObject.Total = 0;
            SetProgressObject(ProgressObject, immediate: false);            

            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Starting to process file list...");

                // Set the progress object
                ProgressObject.CurrentSubOperationCode = ProgressSubOperationCodes.VERIFYING;
                ProgressObject.Current = 0;
                SetProgressObject(ProgressObject, immediate: false);

                RestoreDescriptor restoreDescriptor = new RestoreDescriptor(VerificationParameters.VersionTime, CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, TemporaryFolderProvider.FolderPath, EncKey, Logger);

                var targetDescriptorList = new List<TargetDescriptor>();
                // The abort check inside the loop lets a cancellation stop the job between files
                // while the target list is still being built.
                foreach (var file in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    // Abort earlier on if the controller has been aborted
                    CheckControllerAbort();
                    // Each target's stream factory returns a fresh MemoryStream, so restored data
                    // goes to memory and is discarded rather than written to disk.
                    targetDescriptorList.Add(new TargetDescriptor(file.SourceFilePath, backupFilename => new MemoryStream(), file.Key));
                    ProgressObject.Total += file.OriginalDiskCapacity;
                }

                var restore = new PrimaryRestore
                {
                    Progress = ProgressObject,
                };

                // Add Event Handler to the Restore Progress event.
                restore.ProgressEvent += OnProgressEvent;
                // The corrupted-block limit read from the dedup configuration is handed to the
                // restore through this context.
                var restoreContext = new RestoreContext(ConfigurationProvider.MaximumCorruptedBlocks);

                ControlEvents controlEvents = null;

                try
                {
                    // Setup events for handling Active Transfer monitoring
                    controlEvents = new ControlEvents(this, Logger);

                    // This handler is unsubscribed and the events object disposed in the finally
                    // block below, so the subscription is released even if RestoreVm throws.
                    controlEvents.StateChange += DataTransferProgressEvent;

                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = true;
                    SetProgressObject(ProgressObject, immediate: false);

                    // DeepVerification is passed straight through from the job parameters, and the
                    // data verification provider is built on the descriptor's session folder.
                    restore.RestoreVm(RepoProvider, restoreDescriptor, targetDescriptorList.ToArray(), restoredFileList, controlEvents, VerificationParameters.DeepVerification,
                        true, restoreContext, ProviderFactory.GetDataVerificationProvider(null, ConfigurationProvider, restoreDescriptor.SessionFolder, Logger), true, true);

                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;
                    SetProgressObject(ProgressObject, immediate: false);
                }
                finally
                {
                    if (controlEvents != null)
                    {
                        controlEvents.StateChange -= DataTransferProgressEvent;
                        controlEvents.Dispose();
                    }
                }

                // Set only when RestoreVm returns normally. The outer finally uses it to decide
                // whether an error during release is rethrown or only logged, so that an exception
                // raised in the finally block never replaces the original restore failure.
                restoreCompleted = true;
            }
            finally
            {
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Closing keep alive timer");
                }
                catch (Exception e)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Keep alive timer could not be closed", e);
                }
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Releasing restore");
                    Log(MethodBase.GetCurrentMethod().Name, "Done");
                }
                catch (Exception e)
                {
                    if (restoreCompleted)
                    {
                        throw;
                    }
                    else
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", e);
                    }
                }
            }
            // Reached only after a successful restore; abort is turned off again for the remaining
            // steps.
            ProgressObject.AllowAbort = false;
            ProgressObject.ShowMarquee = true;
            SetProgressObject(ProgressObject, immediate: false);
        }

        /// <summary>
        /// Forwards each progress snapshot from PrimaryRestore to the controller's progress
        /// reporting.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            // Change the Run Controller Progress object
            SetProgressObject(args.Progress);
        }

        /// <summary>
        /// Entry point for the job. It always returns a result, with exceptions mapped to Abort or
        /// Aborted, and it does cleanup in finally whatever the outcome.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            ErrorMessage finalErrorMessage = null;
            BaseOperationResult opResult = null;

            try
            {
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Verification Controller. Virtual Machine = " + Job.VirtualMachineSystemId + " (" +
                    Job.VmName + ")");
                StartActiveTime();
                // A job cancelled before it starts shows a cancelling state and throws at once;
                // the catch below maps this to Aborted with warnings. TemporaryFolderProvider and
                // BackupHistoryManager are still null at this point, so their cleanup is skipped.
                if (Job.Cancelled)
                {
                    ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "VERIFICATIONOP",
                        CurrentSubOperationCode = ProgressSubOperationCodes.CANCELLING
                    };
                    throw new OperationCanceledException();
                }
                TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);
                Log(MethodBase.GetCurrentMethod().Name, "Using temporary folder: " + TemporaryFolderProvider.FolderPath);

                InitialiseParameters();
                Logger.DebugLogFileList(VmBackupFolder, "Pre-local verification VM file list");
                Logger.DebugLogFileList(RealmDataFolder, "Pre-local verification realm data file list");

                // When the operation is not allowed, the job ends with an Abort result, and the
                // error produced through the out parameter is reported in the finally block.
                if (AllowOperation(verificationLocation: VerificationParameters.VerificationLocation, verificationLocationFolder: VmBackupFolder, error: out finalErrorMessage) == false)
                {
                    opResult = BuildOperationResult(BaseResult.Abort);
                }
                else
                {
                    PreVerificationOperations();
                    MainVerificationOperations();
                    PostVerificationOperations();
                    opResult = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
            }
            catch (Exception unwrappedEx)
            {
                // The unwrapped exception picks one of three outcomes: a ControllerException keeps
                // its own message and result with an added top-level item; a cancellation becomes
                // a warning with Aborted and HasWarnings; anything else becomes an error wrapping
                // the cause, with an Abort result.
                Exception genericException = WrappedException.Unwrap(unwrappedEx);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "MAIN EXCEPTION IN CONTROLLER", genericException);
                OperationCanceledException canceledEx = genericException as OperationCanceledException;
                ControllerException controllerException = genericException as ControllerException;
                if (controllerException != null)
                {
                    finalErrorMessage = controllerException.ErrorMessage;
                    finalErrorMessage.AddTopLevelItem("ALTERR_VERIFICATIONCONTROLLER_003", default(ErrorMessageOperationType));
                    opResult = BuildOperationResult(controllerException.BaseResult);
                }
                else if (canceledEx != null)
                {
                    finalErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VERIFICATIONCONTROLLER_004"), Job.ID, ErrorMessageOperationType.VerifyBackupData, ErrorMessageSeverity.Warning, true);
                    opResult = BuildOperationResult(BaseResult.Aborted, true);
                }
                else
                {
                    finalErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VERIFICATIONCONTROLLER_005", genericException), Job.ID, ErrorMessageOperationType.VerifyBackupData, ErrorMessageSeverity.Error);
                    opResult = BuildOperationResult(BaseResult.Abort);
                }
            }
            finally
            {
                try
                {
                    if (finalErrorMessage != null)
                    {
                        // Null job identifiers are replaced with empty strings before the message
                        // is added.
                        finalErrorMessage.HostGuid = Job.HostId ?? "";
                        finalErrorMessage.HostName = Job.HostName ?? "";
                        finalErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        finalErrorMessage.VmName = Job.VmName ?? "";

                        Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(finalErrorMessage);
                    }
                    // Runs whenever the history manager was created, whether the job succeeded or
                    // failed. A failure here is logged and reported as a warning rather than
                    // changing the result.
                    if (BackupHistoryManager != null)
                    {
                        try
                        {
                            // Unlock the server DB from verification int (don't save changes because we didn't change anything)
                            BackupHistoryManager.SetBackupData(shouldSave: false);
                        }
                        catch (Exception e)
                        {
                            Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "ADDITIONAL EXCEPTION: Cannot unlock backup data DB after verification", e);
                            ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VERIFICATIONCONTROLLER_008", e), Job.ID, ErrorMessageOperationType.VerifyBackupData, ErrorMessageSeverity.Error);
                            // The message is built with Error severity and then lowered to
                            // Warning, so an unlock failure alone does not appear as an error.
                            errorMessage.Severity = ErrorMessageSeverity.Warning;
                            AddErrorMessage(errorMessage);
                        }
                    }
                    // Abort and Aborted results keep the folder on disk; if the job was cancelled
                    // before the folder was created, the provider is still null and nothing is
                    // disposed.
                    if (TemporaryFolderProvider != null && opResult != null && opResult.JobResult == BaseResult.Success)
                    {
                        // Only delete the temp folder if there are no errors. We leave it intact if there are errors so that devs can examine it
                        TemporaryFolderProvider.Dispose();
                    }

                    // Make sure we change the status, to indicate Controller Completed
                    ProgressObject.CurrentSubOperationCode = ProgressSubOperationCodes.COMPLETED;
                    SetProgressObject(ProgressObject, immediate: false);

                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Verification Controller");
                    if (opResult != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + opResult.JobResult);
                    }
                }
                catch (Exception e)
                {
                    Log(MethodBase.GetCurrentMethod().Name, opResult != null && opResult.JobResult == BaseResult.Success ? "MAIN EXCEPTION: Adding error message encountered in finally block:"
                        : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");
                    ErrorMessage finallyErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VERIFICATIONCONTROLLER_009", e), Job.ID, ErrorMessageOperationType.VerifyBackupData, ErrorMessageSeverity.Error);
                    AddErrorMessage(finallyErrorMessage);
                    if (opResult != null && opResult.JobResult == BaseResult.Success)
                    {
                        opResult = BuildOperationResult(BaseResult.Abort);
                    }
                }
            }

            Log(MethodBase.GetCurrentMethod().Name, "Exiting DoWork");
            return opResult;
        }

        /// <summary>
        /// Static loader for the verification config. It reads the master encryption key only when
        /// the parameters ask for it, and it refreshes the VM's license details. The direct cast
        /// requires job.OperationParameters to be VerificationParameters and throws otherwise.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, ILogProvider logProvider)
        {
            // We create a VerificationPreloadedConfig object
            VerificationPreloadedConfig ret = new VerificationPreloadedConfig();

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");

            // The context and unit of work are disposed by the using blocks, even if a lookup
            // throws.
            using (IConfigContext context = config.DbContext)
            {
                using (IConfigUow uow = context.CreateUnitOfWork(true))
                {
                    if (((VerificationParameters) job.OperationParameters).LoadDecryptionKeyFromConfig)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieving decryption key from config db");

                        // Retrieve the encryption key from the config database
                        ret.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;

                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                    }
                    // Failures in the VM or license lookups are only traced, so the config is
                    // still returned; LicenseDetails is then left at whatever value it held when
                    // the exception occurred, for example null if the VM lookup failed.
                    try
                    {
                        // Get the virtual machine item from the config
                        VirtualMachine virtualMachine = uow.VirtualMachines.Get(job.VirtualMachineDbId);

                        // Get the license we think this VM belongs to
                        ret.LicenseDetails = uow.Licenses.Get(virtualMachine.LicenseId);

                        // A null license or one whose edition is None keeps the stored record
                        // unchanged; otherwise the record is re-verified and replaced with the
                        // refreshed details, including its deactivation information.
                        if (ret.LicenseDetails != null && ret.LicenseDetails.Edition != LicenseKeyEdition.None)
                        {
                            // Verify the license is still valid (so as to include deactivated details etc)
                            licensingProvider.VerifyLicenseKey(ret.LicenseDetails.SignedLicenseKey, ret.LicenseDetails.Deactivated, ret.LicenseDetails.DeactivationDate, out var refreshedLicenseDetails, out var cannotUseReason);
                            ret.LicenseDetails = refreshedLicenseDetails;
                        }
                    }
                    catch (Exception e)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to get source host license details.  For now we will NULL the key only.", e);
                    }
                }
            }
            return ret;
        }
    }
}
