/*
 * Runs a verification job over one virtual machine's backup, checking each backed-up delta-type
 * file through a data transfer provider in verification mode. DoWork drives the whole job. It
 * creates a disposable temporary folder, then InitialiseParameters validates the job and fixes
 * VmBackupFolder, Password and RestoreProvider. If AllowOperation agrees, it runs
 * PreVerificationOperations, MainVerificationOperations and PostVerificationOperations in that
 * order. Later stages read fields set by earlier ones, so that order and the temporary folder must
 * come first. Every outcome is turned into a BaseOperationResult rather than thrown. The static
 * GetConfigurationData and GetShareableBackupLocations work only from a Job and configuration, so
 * they can be called before a controller instance exists.
 */
#region
using Lannoto.Base.Errors;
using Lannoto.Base.Extensions;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.Hashes;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Backup;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.BlockDirect;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.Hashes;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.PathBuilders;
#endregion

namespace Lannoto.Providers.ControllersV5.LocalControllers
{
    /// <summary>
    /// Controller whose protected fields carry state from one DoWork stage to the next; they start
    /// unset and are filled as the stages run.
    /// </summary>
    public class ReadOnlySandboxController : BaseOperationController
    {
        /// <summary>
        /// String form of VerificationLocation taken after any conversion and preparation; file
        /// paths and the verification database path are combined onto it.
        /// </summary>
        protected string VmBackupFolder;

        /// <summary>
        /// Null until PreVerificationOperations fills it; BuildOperationResult reports zero counts
        /// and sizes while it is null, which covers failures before that point.
        /// </summary>
        protected List<BackupFile> RestoreFileList;
        /// <summary>
        /// History entry matched to VerificationParameters.VersionTime; its Label and ECHash are
        /// checked before any file is verified.
        /// </summary>
        protected BackupHistory BackupHistoryEntry;
        /// <summary>
        /// Created in DoWork before InitialiseParameters, because the restore provider and the
        /// history manager both receive its FolderPath.
        /// </summary>
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
        /// <summary>
        /// Created at the end of InitialiseParameters from VmBackupFolder, the verification
        /// location and the temporary folder path.
        /// </summary>
        protected IRestoreProvider RestoreProvider;
        protected VerificationParameters VerificationParameters;
        /// <summary>
        /// Being non-null tells the finally block in DoWork that SetBackupData must be called after
        /// the run.
        /// </summary>
        protected IBackupHistoryManager BackupHistoryManager;

        /// <summary>
        /// Either the DecryptionKey from the parameters or the EncryptionKey from preloaded config;
        /// passed unchanged into each file's verification descriptor.
        /// </summary>
        protected string Password;
        /// <summary>
        /// Taken from Job.PreloadedConfig, or loaded from the config database when the job carries
        /// none.
        /// </summary>
        protected VerificationPreloadedConfig VerificationPreloadedConfig;

        /// <summary>
        /// Only forwards to the base controller and traces; nothing job-specific is read here, so
        /// an invalid job surfaces later in DoWork.
        /// </summary>
        public ReadOnlySandboxController(
            Job job,
            IProviderFactory providerFactory,
            ILogProvider logProvider,
            bool remote,
            string remoteInvokerAddress = ""
            )
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            // The trace text names VerificationController, so log searches for this class should
            // use that text.
            logProvider?.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"), "Instantiating VerificationController");
        }


        /// <summary>
        /// Validates the job and builds the state later stages need; any failure throws and is
        /// turned into a result by DoWork.
        /// </summary>
        private void InitialiseParameters()
        {
            var strMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

            // A new object replaces any earlier progress state, with abort and pause disabled for
            // the whole preparation.
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "VERIFICATIONOP",
                CurrentSubOperationCode = "PREPARING"
            };

            SetProgressObject(ProgressObject);

            //
            // Get configuration data if not set
            //
            VerificationPreloadedConfig = Job.PreloadedConfig as VerificationPreloadedConfig;

            // With no preloaded config, the config database is queried here and the result is
            // stored back on the Job, so later reads of Job.PreloadedConfig reuse it.
            if (VerificationPreloadedConfig == null)
            {
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
                VerificationPreloadedConfig = (VerificationPreloadedConfig)GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider, Logger);
                
                Job.PreloadedConfig = VerificationPreloadedConfig;
            }

            

            // Null parameters stop the job before any backup location is touched.
            if (Job.OperationParameters == null)
                throw new ArgumentNullException(Job.GetType().ToString(), "BaseOperationParameters are not not set to an instance");
            // The exact type must match, so even a type derived from VerificationParameters is
            // rejected here.
            if (Job.OperationParameters.GetType() != typeof(VerificationParameters))
                throw new InvalidCastException("BaseOperationParameters are not of type VerificationParameters");

            VerificationParameters = Job.OperationParameters as VerificationParameters;

            if (VerificationParameters == null)
                throw new InvalidCastException("BaseOperationParameters are not of type VerificationParameters");

            // A missing location fails in one of two ways: manual jobs get the
            // ALTERR_VERIFICATIONCONTROLLER_010 code, and other trigger types get a
            // NullReferenceException whose text names RestoreFromLocation.
            if (VerificationParameters.VerificationLocation == null)
            {
                if (Job.TriggerType == TriggerType.Manual)
                    throw new Exception("ALTERR_VERIFICATIONCONTROLLER_010");
                else
                    throw new NullReferenceException("VerificationParameters.RestoreFromLocation");
            }
            // Server backup locations are refused outright; only other location kinds continue.
            if (VerificationParameters.VerificationLocation is ServerBackupLocation)
                throw new Exception("ALTERR_VERIFICATIONCONTROLLER_002") { };

            //
            // Right-away, set the restrospective so we can add details to it at various points of the sequence without having to check for nulls etc
            //
            Job.OperationRetrospective = new VerificationRetrospective
            {
                VirtualMachine = new VirtualMachine
                {
                    ID = Job.VirtualMachineDbId,
                    VirtualMachineSystemId = Job.VirtualMachineSystemId
                },
                VerificationLocation = VerificationParameters.VerificationLocation
            };

            // These three log lines only run when a logger exists.
            if (Logger != null)
            {
                // Logs the location, the requested version time, and whether the key will come
                // from config.
                Log(strMethodName, "VerificationParameters Verification Location: " + VerificationParameters.VerificationLocation);
                Log(strMethodName, "VerificationParameters Version: " + VerificationParameters.VersionTime.ToLongDateString() + " " +
                    VerificationParameters.VersionTime.ToLongTimeString());
                Log(strMethodName, "VerificationParameters Load Key from Config: " + VerificationParameters.LoadDecryptionKeyFromConfig);
            }

            // False uses the key given in the parameters as it stands, which may be empty. True
            // needs the preloaded config's EncryptionKey and throws error 007 when there is no
            // config.
            if (VerificationParameters.LoadDecryptionKeyFromConfig == false)
            {
                Password = VerificationParameters.DecryptionKey;
                Log(strMethodName, "Password set from parameters");
            }
            else
            {
                if (VerificationPreloadedConfig != null)
                {
                    Password = VerificationPreloadedConfig.EncryptionKey;
                    Log(strMethodName, "Password loaded from config");
                }
                else
                {
                    Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
                    throw new Exception("ALTERR_VERIFICATIONCONTROLLER_007");
                }
            }

            // Location preparation comes after the key is chosen and before anything is read from
            // the location.
            Log(strMethodName, "Preparing backup location...");
            // Must run before PrepareBackupLocation and before VmBackupFolder is computed, since
            // it may swap the local location for a network one with a different string form.
            ConvertLocalSharedLocationsToNetworkLocations();
            ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(ProviderFactory.DriveProvider, Logger, VerificationParameters.VerificationLocation);
            // After a remote conversion this is the converted location's string rather than the
            // local one's.
            VmBackupFolder = VerificationParameters.VerificationLocation.ToString();
            Log(strMethodName, "Calculated VM backup folder as: " + VmBackupFolder);

            // The restore provider gets the same folder and location that the history manager and
            // data transfer descriptors use later.
            RestoreProvider = ProviderFactory.GetIRestoreProvider(
                VmBackupFolder,
                VerificationParameters.VerificationLocation,
                Logger,
                TemporaryFolderProvider.FolderPath
            );

            // Reaching this line means every check above passed and all fields needed by later
            // stages are set.
            Log(strMethodName, "Exiting " + strMethodName);

            //
            // END -- If we've got to this point, everything is OK
            //
        }

        /// <summary>
        /// Only acts when the controller runs remotely. It writes the result into
        /// VerificationParameters.VerificationLocation, which is the same object as
        /// Job.OperationParameters, so the Job sees the change too.
        /// </summary>
        private void ConvertLocalSharedLocationsToNetworkLocations()
        {
            // Local runs keep the original location and skip sharing entirely.
            if (Remote == false)
            {
                Logger.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Controller is not running remotely.  No need to use shared path");
                return;
            }

            // Only local backup locations are candidates for sharing; other location kinds pass
            // through unchanged.
            if ((VerificationParameters.VerificationLocation != null) && (Remote) &&
                (VerificationParameters.VerificationLocation is LocalBackupLocation))
            {
                // The cast is guarded by the type test just above it.
                LocalBackupLocation localBackupLocation = (LocalBackupLocation)VerificationParameters.VerificationLocation;
                //
                // Not all local shared locations will have a connectedToHost. That's ok, they won't be shared
                //
                if (localBackupLocation.ConnectedToHost != null)
                {
                    // The pool manager gets a host copy made from ConnectedToHost plus the invoker
                    // address, and its returned location replaces the parameter whatever its kind.
                    BackupLocation newBackupLocation = ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(ProviderFactory.DriveProvider, ProviderFactory.ShareableLocationProvider, Logger, localBackupLocation, BackupLocationParentHost.CopyAsHost(localBackupLocation.ConnectedToHost), RemoteInvokerAddress);
                    VerificationParameters.VerificationLocation = newBackupLocation;
                    // The UNC path is logged only when the returned location is a network one.
                    if (VerificationParameters.VerificationLocation is NetworkBackupLocation)
                    {
                        NetworkBackupLocation networkBackupLocation = (NetworkBackupLocation)VerificationParameters.VerificationLocation;
                        Logger.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Converted successfully to UncPath: " + networkBackupLocation.UncPath);
                    }
                }
            }
        }

        /// <summary>
        /// Stops the active-time timer and records both durations in whole seconds. TotalDuration
        /// runs from Job.OperationTime to now, so a start at 10:00:00.0 and an end at 10:02:30.9
        /// gives 150. FilesProcessedCount counts Updated files other than the config path, so three
        /// files with two Updated, one of them the config path, count 1. Both size fields are sums
        /// of OriginalSize over the whole list, excluded files included.
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Building verification result: " + result);

            // Stopped before the result is built so ActiveDuration uses the final ActiveTime.
            StopActiveTime();

            var jobEnd = DateTime.Now;
            var jobRes = new BaseOperationResult
                             {
                                 TimeEnded = jobEnd,
                                 TimeStarted = Job.OperationTime,
                                 ActiveDuration = (long) ActiveTime.TotalSeconds,
                                 JobResult = result,
                                 TotalDuration = (long) jobEnd.Subtract(Job.OperationTime).TotalSeconds,
                                 HasWarnings =  warningIcon,
                                 FilesProcessedCount = RestoreFileList == null ? 0 : RestoreFileList.Count(file => file.Updated && file.Key != FileAndFolderNames.ConfigPath),
                                 OriginalSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
                                 TreatedSizeProcessed = RestoreFileList == null ? 0 : RestoreFileList.Sum(file => file.OriginalSize),
                             };
            return jobRes;
        }

        /// <summary>
        /// Opens the backup history for VmBackupFolder, rolls it back if needed, selects the
        /// version entry, and builds the file list and progress totals that
        /// MainVerificationOperations relies on.
        /// </summary>
        protected void PreVerificationOperations()
        {
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Pre-verification operations...");

            // The manager works in the temporary folder with the backup data DB file name from the
            // path provider.
            BackupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstance(
                VmBackupFolder,
                TemporaryFolderProvider.FolderPath,
                ProviderFactory.BackupPathProvider.BackupDataDbFileName,
                Logger);

            // The rollback provider shares the same history manager, so any rollback acts on the
            // same backup data.
            var rollbackProvider = ProviderFactory.GetIRollbackProvider(
                BackupHistoryManager,
                VmBackupFolder,
                Logger,
                false);

            // Rollback runs before the backup data is read, so the history loaded below reflects
            // the rolled-back state.
            if (rollbackProvider.IsRollbackRequired())
            {
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "ROLLBACK REQUIRED");
                ProgressObject.CurrentSubOperationCode = "ROLLBACK";
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                SetProgressObject(ProgressObject);

                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Starting rollback now...");
                rollbackProvider.PerformRollback(false, false);
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Rollback completed successfully");
            }
            else
            {
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Rollback not required");
            }

            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Preparing restore data...");
            ProgressObject.CurrentSubOperationCode = "PREPARING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject);

            // Once the backup data is loaded here, the finally block in DoWork calls SetBackupData
            // whenever BackupHistoryManager is set.
            BackupHistoryManager.GetBackupData(true);
            // The entry is looked up by VersionTime at short date-and-time precision.
            BackupHistoryEntry = BackupHistoryManager.GetHistoryEntry(VerificationParameters.VersionTime, TimestampType.ShortDateAndTime);

            // Entries labelled V4MIGRATED are refused with a backward-compatibility error before
            // any file is processed.
            if (BackupHistoryEntry.Label == "V4MIGRATED")
                throw new Exception("ALTERR_VERIFICATION_BACKCOMP_001");

            // ToList fixes the file list, so both the progress totals and the main loop read the
            // same items.
            RestoreFileList = BackupHistoryManager.GetRestoreFileList(BackupHistoryEntry).ToList();

            // The same filter as the main loop is used, so FileCurrent ends at FileTotal. For
            // example, five files with two excluded and one non-delta give FileTotal 2.
            ProgressObject.FileTotal = RestoreFileList.Count(file => file.Excluded == false && SourceFileTypes.IsFileDeltaType(file.SourceFilePath));
            // This byte total is shown only while preparing, because MainVerificationOperations
            // resets Total to 0.
            ProgressObject.Total = RestoreFileList.Where(file => file.Excluded == false && SourceFileTypes.IsFileDeltaType(file.SourceFilePath)).Sum(file => file.OriginalSize);
            ProgressObject.Current = 0;
            ProgressObject.FileCurrent = 0;
            SetProgressObject(ProgressObject);

            var hashTools = new HashTools();

            // Only a non-empty DecryptionKey from the parameters is checked. It is hashed with the
            // upper-cased VM system id and must equal the entry's ECHash, or error 001 is thrown.
            // A key loaded from config is not checked here.
            if (string.IsNullOrEmpty(VerificationParameters.DecryptionKey) == false &&
                BackupHistoryEntry.ECHash != hashTools.HashPassword(Job.VirtualMachineSystemId.ToUpperInvariant(), VerificationParameters.DecryptionKey))
                throw new Exception("ALTERR_VERIFICATIONCONTROLLER_001");

        }

        /// <summary>
        /// Only updates progress to the completing state and clears FileTotal; no backup data is
        /// touched.
        /// </summary>
        protected void PostVerificationOperations()
        {
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Post verification operations...");

            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;

            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Verifies each non-excluded delta-type file in turn. A failure or cancellation of any
        /// file throws and stops the remaining files.
        /// </summary>
        protected void MainVerificationOperations()
        {
            var strMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Main verification operations...");

            // Checked once before the loop, then again for every file.
            CheckControllerAbort();

            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Starting to process file list...");

            ProgressObject.CurrentSubOperationCode = "VERIFYING";
            ProgressObject.Total = 0;
            SetProgressObject(ProgressObject);

            //
            // Process file list here...
            //
            foreach (var file in RestoreFileList.Where(file1 => file1.Excluded == false && SourceFileTypes.IsFileDeltaType(file1.SourceFilePath)))
            {
                CheckControllerAbort();
                // Backup path of the file: VmBackupFolder, then its DirectoryIdentifier, then its
                // BackupFileName.
                var backupLocation = Paths.CombineMultiple(VmBackupFolder, file.DirectoryIdentifier, file.BackupFileName);
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Processing verification of file: " + file.SourceFilePath);

                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Backup location = " + backupLocation);

                // Per-file progress is reset for each file while FileCurrent advances by one.
                ProgressObject.Current = 0;
                ProgressObject.Total = 0;
                ProgressObject.CurrentSubOperationCode = "VERIFYING";
                ProgressObject.FileCurrent++;
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                ProgressObject.CurrentFilePath = file.SourceFilePath;
                ProgressObject.ShowingCurrentInBytes = false;
                SetProgressObject(ProgressObject);

                // Re-checked for every file. The override file's presence turns deep verification
                // on even when the parameters leave it off.
                var enableDeepVerification = FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideEnableDeepVerification));

                // ReSharper disable once ImplicitlyCapturedClosure
                var persistentRetoreFolder = SourceFileTypes.IsFileDeltaType(file.SourceFilePath) ? 
                    ProviderFactory.GetIPersistentTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp) : null; //We are using the same folder name, but they are created for different things

                // The verification database always sits in VmBackupFolder. The persistent folder
                // path becomes an empty string when there is no folder.
                var descriptor = DataTransferDescriptor.GetVerificationDescriptor(
                    backupLocation,
                    file.VersionTimestamp,
                    file.Treatment,
                    persistentRetoreFolder == null ? "" : persistentRetoreFolder.FolderPath,
                    Password,
                    Paths.Combine(VmBackupFolder, FileAndFolderNames.VerificationDatabase),
                    VerificationParameters.DeepVerification || enableDeepVerification,
                    VerificationParameters.Sandbox,
                    ProviderFactory.PathTimestampProvider,
                    Logger);

                // A new provider is created per file and subscribed before ProcessFile, so events
                // from the start of the transfer reach the handler.
                var dtProvider = ProviderFactory.GetDataTransferProviderInstance(descriptor);
                dtProvider.DataTransferProgressEvent += dtProvider_DataTransferProgressEvent;
                // The result is then read by polling, not from this call.
                dtProvider.ProcessFile(strMethodName);

                BaseResult jobRes;
                // Waits one second before each check, so every file takes at least one second.
                // Progress is pulled here as well as pushed by the event, and abort, pause and
                // throttle are applied on each pass.
                do
                {
                    Thread.Sleep(1000);
                    var progress = dtProvider.GetProgress();
                    CommonDtProgressHandler(progress);
                    jobRes = dtProvider.GetResult();
                    CheckAbortPauseThrottle(dtProvider);
                } while (jobRes == BaseResult.Running);

                // Unsubscribed before the result switch, so the handler is detached whatever the
                // outcome.
                dtProvider.DataTransferProgressEvent -= dtProvider_DataTransferProgressEvent;

                switch (jobRes)
                {
                    // The persistent folder is deleted only on success; faulted or cancelled files
                    // leave it on disk.
                    case BaseResult.Completed:
                        persistentRetoreFolder?.Delete();
                        break;
                    // The provider's own exception is rethrown, and DoWork reports it as a faulted
                    // job.
                    case BaseResult.Faulted:
                        throw dtProvider.GetException();
                    // Becomes a Cancelled result in DoWork.
                    case BaseResult.Cancelled:
                        throw new OperationCanceledException();
                    // Any result other than these three, after the loop ends, is treated as an
                    // error.
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Runs only when the file completed, since every other outcome throws first.
                Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "");
            }
        }

        /// <summary>
        /// Pushed progress is ignored when it is null, so only real progress reaches the shared
        /// handler.
        /// </summary>
        void dtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
        {
            if (e.DataTransferProgress != null)
            {
                CommonDtProgressHandler(e.DataTransferProgress);
            }
        }

        /// <summary>
        /// Never lets an exception escape from the main work. ControllerException keeps its own
        /// message and result, cancellation becomes Cancelled with a warning flag, and anything
        /// else becomes Faulted with error 005. The finally block then reports errors, releases
        /// backup data and cleans up.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            //
            // To begin, and overall ActiveTime, start timer
            //

            ErrorMessage mainErrorMessage = null;
            BaseOperationResult finalResult = null;

            try
            {
                // The log region opened here is closed in the finally block, whatever the outcome.
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Verification Controller. Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");
                StartActiveTime();

                // A job cancelled before it starts throws at once and ends as Cancelled.
                // TemporaryFolderProvider is still null then, so the finally block skips disposal.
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

                // Must exist before InitialiseParameters, which passes its FolderPath to the
                // restore provider.
                TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Using temporary folder: " + TemporaryFolderProvider.FolderPath);

                InitialiseParameters();
            
                Logger.DebugLogFileList(VmBackupFolder, "Pre-local verification file list");

                // A refusal skips all three stages and yields Faulted; the message from the out
                // parameter is reported in the finally block.
                if (AllowOperation(null, null, VerificationParameters.VerificationLocation, null, VmBackupFolder, out mainErrorMessage) == false)
                {
                    finalResult = BuildOperationResult(BaseResult.Faulted);
                }
                else
                {
                    // Order matters: Pre sets RestoreFileList and BackupHistoryEntry, which Main
                    // needs.
                    PreVerificationOperations();
                    MainVerificationOperations();
                    PostVerificationOperations();
                    finalResult = BuildOperationResult(BaseResult.Completed, WarningIcon);
                }
            }
            catch (ControllerException ex)
            {
                // Keeps the controller's message, adds a top-level item, and uses the exception's
                // own BaseResult.
                mainErrorMessage = ex.ErrorMessage;
                mainErrorMessage.AddTopLevelItem("ALTERR_VERIFICATIONCONTROLLER_003");
                finalResult = BuildOperationResult(ex.BaseResult);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported at Warning severity rather than as a fault.
                mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VERIFICATIONCONTROLLER_004"), Job.ID, ErrorMessageOperationType.Verification, ErrorMessageSeverity.Warning, true);
                finalResult = BuildOperationResult(BaseResult.Cancelled, true);
            }
            catch (Exception ex)
            {
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION IN CONTROLLER:", ex);
                mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VERIFICATIONCONTROLLER_005", ex), Job.ID, ErrorMessageOperationType.Verification);
                finalResult = BuildOperationResult(BaseResult.Faulted);
            }
            finally
            {
                //
                // Always commit whatever errors we have, and always close lock
                //
                try
                {
                    // Host and VM details are stamped on the message just before it is added; null
                    // job values become empty strings.
                    if (mainErrorMessage != null)
                    {
                        mainErrorMessage.HostGuid = Job.HostId ?? "";
                        mainErrorMessage.HostName = Job.HostName ?? "";
                        mainErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        mainErrorMessage.VmName = Job.VmName ?? "";
                        Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(mainErrorMessage);
                    }

                    // A failure to release the backup data becomes a separate warning, error 008,
                    // and does not change the job result.
                    if (BackupHistoryManager != null)
                    {
                        try
                        {
                            BackupHistoryManager.SetBackupData();
                        }
                        catch (Exception ex)
                        {
                            Logger.Trace(Logger.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "ADDITIONAL EXCEPTION: Cannot unlock backup data DB after verification", ex);
                            var unlockEx = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VERIFICATIONCONTROLLER_008", ex), Job.ID, ErrorMessageOperationType.Verification);
                            unlockEx.Severity = ErrorMessageSeverity.Warning;
                            AddErrorMessage(unlockEx);
                        }
                    }

                    //
                    // Cleanup any not required temporary folders
                    // If job cancelled when they are being deleted this is ok, they will be deleted next time.
                    if (TemporaryFolderProvider != null && finalResult != null && finalResult.JobResult == BaseResult.Completed)
                            TemporaryFolderProvider.Dispose();

                    // Progress ends as COMPLETED even for faulted or cancelled jobs.
                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject);

                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Verification Controller");

                    if (finalResult != null)
                        Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + finalResult.JobResult);
                }
                catch (Exception ex)
                {
                    // The log wording depends on whether this finally-block failure is the job's
                    // only error or comes on top of an earlier one.
                    Log(System.Reflection.MethodBase.GetCurrentMethod().Name, finalResult != null && finalResult.JobResult == BaseResult.Completed
                                                                                  ? "MAIN EXCEPTION: Adding error message encountered in finally block:"
                                                                                  : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");
                    var outerFinallyEx = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VERIFICATIONCONTROLLER_009", ex), Job.ID, ErrorMessageOperationType.Verification);
                    AddErrorMessage(outerFinallyEx); 
                    // A finally-block failure turns a Completed result into Faulted; other results
                    // keep their value.
                    if (finalResult != null && finalResult.JobResult == BaseResult.Completed)
                        finalResult = BuildOperationResult(BaseResult.Faulted);
                }
            }
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exiting DoWork");
            // May be null only if an exception escaped before any result was built.
            return finalResult;
        }



        /// <summary>
        /// Loads the master key, only when the parameters ask for it, and the host's license
        /// details. The parameter cast and key retrieval sit outside the try, so their failures
        /// propagate. Any license failure is only traced, leaving LicenseDetails as far as it got:
        /// the database value if live verification throws, or not set if the host lookup fails.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, ILogProvider logProvider)
        {
            var preloadedConfiguration = new VerificationPreloadedConfig();

            logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");

            using (var cfg = config.DbContext)
            {
                using (var uow = cfg.CreateUnitOfWork(true))
                {
                    // Throws InvalidCastException if the job's parameters are not
                    // VerificationParameters.
                    if (((VerificationParameters)job.OperationParameters).LoadDecryptionKeyFromConfig)
                    {
                        logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Retrieving decryption key from config db");
                        preloadedConfiguration.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;

                        logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");

                    }
                    LicenseDetails licenseDetails;
                    CannotUseLicenseKeyReason reason;
                    try
                    {
                        var hostDbEntry = uow.Hosts.Get(job.HostId);
                        preloadedConfiguration.LicenseDetails = uow.Licenses.Get(hostDbEntry.LicenseKeyId);

                        // Live verification runs only for a license whose edition is not None, and
                        // its out value replaces the database copy.
                        if (preloadedConfiguration.LicenseDetails != null && preloadedConfiguration.LicenseDetails.Edition != LicenseKeyEdition.None)
                        {
                            //
                            // The license provider has to do a live check before we try anything
                            //
                            licensingProvider.VerifyLicenseKey(preloadedConfiguration.LicenseDetails.SignedLicenseKey,
                                                               preloadedConfiguration.LicenseDetails.Deactivated,
                                                               preloadedConfiguration.LicenseDetails.DeactivationDate,
                                                               out licenseDetails,
                                                               out reason);
                            preloadedConfiguration.LicenseDetails = licenseDetails;
                        }
                    }
                    catch (Exception)
                    {
                        logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Failed to get source host license details.  For now we will NULL the key only.");
                    }

                    return preloadedConfiguration;
                }
            }
        }

        /// <summary>
        /// Returns an empty list, or one entry for a local verification location that has
        /// ConnectedToHost and that the provider says must be shared; it never returns null.
        /// </summary>
        public static IEnumerable<BackupLocationIsPrimary> GetShareableBackupLocations(Job job, IConfig config, IShareableLocationProvider shareableLocationProvider, ILogProvider logProvider)
        {
            var shareable = new List<BackupLocationIsPrimary>();
            var strMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

            logProvider.Trace(strMethodName, "Getting local backup locations to check for required sharing");
            var verificationParameters = (VerificationParameters)job.OperationParameters;
            if ((verificationParameters.VerificationLocation != null) && (verificationParameters.VerificationLocation is LocalBackupLocation))
            {
                //
                // VirtualMachineBackupLocation check is a debugging precautionary measure. Verification should only run on local copies 
                // hence this should always be a LocalBackupLocation, otherwise its an error
                //
                LocalBackupLocation localBackupLocation = (LocalBackupLocation)verificationParameters.VerificationLocation;
                //
                // Not all local shared locations will have a connectedToHost. That's ok, they won't be shared
                //
                if (localBackupLocation.ConnectedToHost != null && shareableLocationProvider.MustShare(BackupLocationParentHost.CopyAsHost(localBackupLocation.ConnectedToHost), localBackupLocation))
                    shareable.Add(new BackupLocationIsPrimary { BackupLocation = localBackupLocation });
            }

            return shareable;
        }
    }
}
