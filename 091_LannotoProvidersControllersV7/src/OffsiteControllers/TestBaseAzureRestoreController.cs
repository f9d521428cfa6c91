/*
 * Restores a chosen backup version of a virtual machine from Azure storage, rebuilding disk
 * contents from deduplicated, encrypted and compressed blocks. DoWork runs a fixed sequence:
 * parameter checks, InitialiseParameters, then PreOffsiteRestoreOperations, which sets up keys,
 * opens the cloud session and downloads the config file, backup data and mapping database into a
 * temporary folder. It then calls the subclass's PlatformSpecificCalls and RestoreFiles, and
 * finally PostOffsiteRestoreOperations; its finally block clears keys, ends the session and
 * records errors. For each source file, ProcessDiskStream lists the file's blocks from the mapping
 * database, and worker threads download, decrypt and decompress them into a shared WriteQueue. The
 * calling thread drains that queue and writes each block at its offset, while workers and caller
 * share abort and exception flags, a completed-thread counter and the progress object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Base.Collections;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.Queues;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Misc;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.BackupPaths;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Misc;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;
using Lannoto.Providers.ControllersV5;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;
using RenvaNor.Contracts.CloudStorage.Data;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using RenvaNor.Providers.Azure;
using File = System.IO.File;
using FileMode = System.IO.FileMode;

namespace Lannoto.Providers.ControllersV7.OffsiteControllers {
    /// <summary>
    /// Subclasses supply PlatformSpecificCalls and RestoreFiles; DoWork calls them in that order,
    /// after all downloads and key setup are done.
    /// </summary>
    public abstract class TestBaseAzureRestoreController : BaseOperationController {



        /// <summary>
        /// Pairs a block's mapping entry with its decompressed plaintext, so the writer knows both
        /// where the bytes go and how many to write.
        /// </summary>
        public class WriteBlock {
            /// <summary>
            /// Supplies OffsetInSource (the seek position) and PlaintextLength (the byte count
            /// written from Data).
            /// </summary>
            public BlockSource BlockSource { get; set; }
            public byte[] Data { get; set; }
        }

        #region Controller specific variables workings vars
        /// <summary>
        /// Set by PreOffsiteRestoreOperations, either from the job or by calling
        /// GetConfigurationData when the job carries none.
        /// </summary>
        protected OffsiteRestorePreloadedConfig OffsiteRestorePreloadedConfig;
        protected string VmBackupFolder;
        /// <summary>
        /// Identifies the cloud session in every AzureProvider call: downloads, renewal and ending.
        /// </summary>
        protected Guid SessionId;
        protected readonly JsonSerializer JsonSerializer = new JsonSerializer();

        #endregion

        protected abstract void PlatformSpecificCalls();
        protected abstract void RestoreFiles();

        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
        protected OffsiteRestoreParameters OffsiteRestoreParameters;
        protected ServerBackupLocation ServerBackupLocation;
        protected VirtualMachine OriginalVirtualMachine;
        protected VirtualMachine RestoredVirtualMachine;
        protected string DecryptionKey;

        protected EncryptionKey EncKeyBackupLocation;
        protected EncryptionKey EncKeyBus;

        protected SessionDetails SessionDetails;
        protected TcpClient ClientConnection;

        protected IConfigurationProvider DedupConfigProvider;

        protected BackupHistory BackupHistoryToRestore;
        protected RestoreData RestoreData;
        /// <summary>
        /// Holds the worker threads of the current ProcessDiskStream call; it also serves as the
        /// lock that lets the last worker compare CompletedThreads with the thread count.
        /// </summary>
        protected IList<Thread> BlocksProcessingThreads = new List<Thread>();

        protected readonly DbManager<MappingDatabase> MappingDbManager = new DbManager<MappingDatabase>();
        /// <summary>
        /// Set once OpenAzureConnection runs; the timer renewal and FinalizeAzureConnection only
        /// touch the session while it is true.
        /// </summary>
        protected bool SessionStarted;
        protected ICloudStorageProvider AzureProvider;
        protected System.Timers.Timer SessionTimer;

        protected string DownloadedMappingDbPath;
        protected string DownloadedFilesPath;
        /// <summary>
        /// Raised by any worker that is cancelled; other workers stop at their next block and
        /// CheckControllerException turns it into an OperationCanceledException on the calling
        /// thread.
        /// </summary>
        protected bool ProcessBlocksAbortDetected;
        /// <summary>
        /// Raised by any worker that fails; it stops the other workers at their next block and is
        /// rethrown as a general exception by CheckControllerException.
        /// </summary>
        protected bool ProcessBlocksExceptionDetected;

        /// <summary>
        /// Rebuilt for each ProcessDiskStream call; workers enqueue decoded blocks, and the queue
        /// is closed by the last worker to finish so the reader sees the end.
        /// </summary>
        protected AdvancedBlockingQueue<WriteBlock> WriteQueue;
        /// <summary>
        /// Counts workers that reached their finally block; updated with Interlocked and compared
        /// with BlocksProcessingThreads.Count to find the last one.
        /// </summary>
        protected int CompletedThreads;
        /// <summary>
        /// A file needs more blocks than this before ProcessDiskStream starts extra threads; at or
        /// below it, the blocks are handled on the calling thread.
        /// </summary>
        protected const int IdealThreadCount = 16;

        protected TestBaseAzureRestoreController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote,
            string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            // The logger may be null here, so the trace is guarded.
            if (logProvider != null)
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"), "Instantiating SecondaryRestoreController");
        }

        /// <summary>
        /// Validates the job parameters and loads the dedup configuration and initial progress
        /// state; DoWork calls it before AllowOperation, which reads OffsiteRestoreParameters.
        /// </summary>
        private void InitialiseParameters()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            // Checks the exact runtime type, so a type derived from OffsiteRestoreParameters is
            // rejected as well as any unrelated type.
            if (Job.OperationParameters == null) { throw new ArgumentNullException(Job.GetType().ToString(), "BaseOperationParameters are not not set to an instance"); }
            if (Job.OperationParameters.GetType() != typeof(OffsiteRestoreParameters)) { throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters"); }

            // Strongly cast the base parameter class to the appropriate type
            OffsiteRestoreParameters = Job.OperationParameters as OffsiteRestoreParameters;
            if (OffsiteRestoreParameters == null) { throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters"); }

            if (OffsiteRestoreParameters.RestoreFromLocation == null) { throw new NullReferenceException("RestoreParameters.RestoreFromLocation"); }

            // Logging of the parameters is skipped entirely when no logger is set.
            if (Logger != null)
            {
                Log(methodName, "RestoreParams VM Name: " + OffsiteRestoreParameters.OldRestoreVmName);
                Log(methodName, "RestoreParams Version: " + OffsiteRestoreParameters.VersionTime.ToLongDateString() + " " + OffsiteRestoreParameters.VersionTime.ToLongTimeString());
                Log(methodName, "RestoreParams Overwrite: " + OffsiteRestoreParameters.Overwrite);
                Log(methodName, "RestoreParams Load Key from Config: " + OffsiteRestoreParameters.LoadDecryptionKeyFromConfig);
                Log(methodName, "RestoreParams Customer ID: " + OffsiteRestoreParameters.CustomerId);
            }

            // DedupConfigProvider supplies the buffer parallelism and database timeouts that
            // OpenDbManager and StopMappingDbManager use.
            DedupConfigProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(ProviderFactory.ProfileFolderProvider, Logger);
            // SpecifyKind only relabels the value as UTC without shifting it, e.g. 10:00 with an
            // unspecified kind becomes 10:00 UTC; later lookups ask for the history entry by
            // UtcTime.
            OffsiteRestoreParameters.VersionTime = DateTime.SpecifyKind(OffsiteRestoreParameters.VersionTime, DateTimeKind.Utc);

            // Abort and pause are disabled, and a marquee is shown, while the restore is being
            // prepared.
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "OFFSITERESTORE",
                CurrentSubOperationCode = "PREPARING"
            };
            SetProgressObject(ProgressObject);
        }
        /// <summary>
        /// Resolves the decryption key and backup location, records the retrospective, opens the
        /// Azure session and downloads the restore inputs. Later steps depend on this order: the
        /// Azure provider must exist before SetRestoreData and SetMappingData download, and the
        /// download folder must exist before either writes into it.
        /// </summary>
        protected void PreOffsiteRestoreOperations()
        {
            // A direct cast, so a parameter object of another type throws InvalidCastException
            // here rather than reaching the null check.
            OffsiteRestoreParameters = (OffsiteRestoreParameters)Job.OperationParameters;
            Log(MethodBase.GetCurrentMethod().Name, "OperationParameters successfully cast to OffsiteRestoreParameters");
            if (OffsiteRestoreParameters == null) { Log(MethodBase.GetCurrentMethod().Name, "OffsiteRestoreParameters cannot be null"); throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_005"); }

            // Load and verify pre loaded config            
            OffsiteRestorePreloadedConfig = Job.PreloadedConfig as OffsiteRestorePreloadedConfig;
            // GetConfigurationData runs only when the job arrives without preloaded config; its
            // result is stored back on the job so it is not loaded again.
            if (OffsiteRestorePreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig is NULL. Must call GetConfigurationData");
                OffsiteRestorePreloadedConfig = (OffsiteRestorePreloadedConfig)GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider, Logger);
                Job.PreloadedConfig = OffsiteRestorePreloadedConfig;
            }
            Log(MethodBase.GetCurrentMethod().Name, "PreloadedConfig cast to OffsiteRestorePreloadedConfig");

            // Chooses the key source: the value passed in the parameters, or the master key read
            // from the config database.
            if (OffsiteRestoreParameters.LoadDecryptionKeyFromConfig == false)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Setting decryption key from OffsiteRestoreParameters");
                DecryptionKey = OffsiteRestoreParameters.DecryptionKey;
                Log(MethodBase.GetCurrentMethod().Name, "Password set from parameters");
            }
            else
            {
                if (OffsiteRestorePreloadedConfig != null)
                {
                    DecryptionKey = OffsiteRestorePreloadedConfig.EncryptionKey;
                    Log(MethodBase.GetCurrentMethod().Name, "Password set from config");
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Cannot set password from config with a null PreloadedConfig");
                    throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_006");
                }
            }

            // A null or empty key stops the restore, because every downloaded block is decrypted
            // with it.
            if (string.IsNullOrEmpty(DecryptionKey))
            {
                Log(MethodBase.GetCurrentMethod().Name, "Encryption must be enabled for an offsite restore");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_007");
            }

            // Backup location key:
            EncKeyBackupLocation = EncryptionKey.Create(EncryptionAlgorithm.Rijndael256Cbc, DecryptionKey,
                Constants.DedupPwdPepper, 100000);


            Log(MethodBase.GetCurrentMethod().Name, "Getting restore parameters from Job Parameters object");
            // The destination host is required; it is copied into the retrospective and checked by
            // AllowOperation.
            if (OffsiteRestoreParameters.RestoreToHost == null) { Log(MethodBase.GetCurrentMethod().Name, "Cannot restore to a null host"); throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_008"); }

            // Only the database id and system id are known for the source machine here; the
            // restored machine gets only the new name from the parameters.
            OriginalVirtualMachine = new VirtualMachine
            {
                ID = Job.VirtualMachineDbId,
                VirtualMachineSystemId = Job.VirtualMachineSystemId
            };
            RestoredVirtualMachine = new VirtualMachine
            {
                VirtualMachineName = OffsiteRestoreParameters.NewRestoreVmName
            };

            if(OffsiteRestoreParameters.RestoreFromLocation == null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "RestoreFromLocation cannot be null for an offsite restore");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_009");
            }

            // The check in DoWork uses an as-cast of the same value, so RestoreFromLocation is a
            // reference type and this sets AosVersion on the job's own location object.
            ServerBackupLocation = (ServerBackupLocation)OffsiteRestoreParameters.RestoreFromLocation;
            ServerBackupLocation.AosVersion = AosVersion.V1;

            Log(MethodBase.GetCurrentMethod().Name, "RestoreFromLocation parsed to ServerBackupLocation");

            // The user id and name come from the location's credential, so a location without a
            // Credential throws here.
            Job.OperationRetrospective = new OffsiteRestoreRetrospective
            {
                OriginalHost = new Host { ID = Job.HostId, HostName = Job.HostName, HostLabel = Job.HostLabel, HostType = Job.HostType, ClusterId = Job.ClusterId },
                OriginalVirtualMachine = OriginalVirtualMachine,
                RestoreToHost = OffsiteRestoreParameters.RestoreToHost,
                RestoredAsVirtualMachine = RestoredVirtualMachine,
                RestoredFromLocation = OffsiteRestoreParameters.RestoreFromLocation,
                UserId = ServerBackupLocation.Credential.ID,
                UserName = ServerBackupLocation.Credential.Username
            };

            Log(MethodBase.GetCurrentMethod().Name, "Job OperationRetrospective set");


            // Must come before SetRestoreData and SetMappingData, which download through
            // AzureProvider using SessionId.
            OpenAzureConnection();

            // All downloaded files go under the disposable temporary folder, which DoWork only
            // disposes after a fully successful restore.
            DownloadedFilesPath = Paths.Combine(TemporaryFolderProvider.FolderPath, "DownloadedFiles");
            FolderOp.Create(DownloadedFilesPath);
            // Fills RestoreData with the config file, the history entry for VersionTime and its
            // file list.
            SetRestoreData();
            // Downloads the mapping database that OpenMappingDbManager later opens.
            SetMappingData();
        }

        /// <summary>
        /// Switches the progress display to a completing state with no file total; subclasses may
        /// override it to add their own steps.
        /// </summary>
        protected virtual void PostOffsiteRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Post offsite restore operations...");
            ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Stops the active timer and packages the result. Both durations are cast to long, which
        /// drops the fractional seconds, e.g. 90.7 seconds becomes 90.
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {

            Log(MethodBase.GetCurrentMethod().Name, "Building offsite restore result: " + result);
            // Must run before ActiveTime is read so the active duration includes the work up to
            // this point.
            StopActiveTime();
            DateTime now = DateTime.Now;

            var operationResult = new BaseOperationResult
            {
                TimeEnded = now,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)now.Subtract(Job.OperationTime).TotalSeconds,
                HasWarnings = warningIcon
            };

            return operationResult;
        }

        /// <summary>
        /// Runs the whole restore and always returns a result instead of throwing: exceptions are
        /// converted to error messages and a BaseResult, and cleanup runs in the finally block
        /// whatever happened.
        /// </summary>
        protected override BaseOperationResult DoWork() {
            ErrorMessage mainErrorMessage = null;
            BaseOperationResult operationResult = null;

            try {
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                  "Offsite Restore Controller. Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");

                // Starts the active timer that BuildOperationResult stops and reads.
                StartActiveTime();

                //Check if the job cancellation has been issued
                if (Job.Cancelled) {
                    // The cancelling progress state is prepared before the throw; the catch
                    // reports the cancellation and the finally block later sets the sub-operation
                    // to COMPLETED.
                    ProgressObject = new BaseProgressObject {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "OFFSITERESTORE",
                        CurrentSubOperationCode = "CANCELLING"
                    };
                    throw new OperationCanceledException();
                }

                // Created before InitialiseParameters so the finally block has a folder to dispose
                // whenever the restore succeeds.
                TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);
                InitialiseParameters();

                // When AllowOperation refuses, none of the restore runs and the job is reported as
                // skipped because other operations are in progress, with any message it set kept
                // for the finally block.
                if (!AllowOperation(OffsiteRestoreParameters.RestoreToHost, null, null, OffsiteRestoreParameters.RestoreFromLocation as ServerBackupLocation, null, ref mainErrorMessage))
                    operationResult = BuildOperationResult(BaseResult.SkippedDueToOtherOperationsInProgress);
                else {
                    PreOffsiteRestoreOperations();
                    Log(MethodBase.GetCurrentMethod().Name, "Session VM Set");

                    // Subclass hooks run only after every download and key setup has finished.
                    PlatformSpecificCalls();
                    RestoreFiles();

                    PostOffsiteRestoreOperations();
                    Log(MethodBase.GetCurrentMethod().Name, "VM has been successfully restored");
                    operationResult = BuildOperationResult(BaseResult.SucceededWithNoErrors, WarningIcon);
                }

            } catch (Exception ex) {
                //Record main exception
                Exception mainException = WrappedException.Unwrap(ex);
                // Unwrap removes the WrappedException layer so the checks below see the exception
                // that caused the failure.
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "MAIN EXCEPTION IN CONTROLLER", mainException);

                var cancelledException = mainException as OperationCanceledException;
                var controllerException = mainException as ControllerException;

                // A ControllerException keeps its own error message and result code, with one
                // top-level item added.
                if (controllerException != null) {
                    mainErrorMessage = controllerException.ErrorMessage;
                    mainErrorMessage.AddTopLevelItem("ALTERR_BASEOFFSITERESTORECONTROLLER_017",
                        ErrorMessageOperationType.NotSpecified, null);
                    operationResult = BuildOperationResult(controllerException.BaseResult, false);
                } else if (cancelledException != null) {
                    // Cancellation is logged at Information severity and reported as Cancelled
                    // with the warning icon set.
                    mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_018"), Job.ID,
                        ErrorMessageOperationType.Restore, ErrorMessageSeverity.Information, true);
                    operationResult = BuildOperationResult(BaseResult.Cancelled, true);
                } else {
                    // Any other exception becomes FailedWithoutDataLoss, with the original
                    // exception kept as the inner exception of the reported error.
                    mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_019", mainException), Job.ID,
                        ErrorMessageOperationType.Restore, ErrorMessageSeverity.Error, false);
                    operationResult = BuildOperationResult(BaseResult.FailedWithoutDataLoss, false);
                }
            } finally {
                // Cleanup is wrapped in its own try so a failure here is reported instead of
                // replacing the result already built.
                try {
                    //Clean up encryption keys
                    if ((EncKeyBus != null)) {
                        // Keys are cleared and dropped on every path, including failure and
                        // cancellation.
                        EncKeyBus.Clear();
                        EncKeyBus = null;
                    }
                    if ((EncKeyBackupLocation != null)) {
                        EncKeyBackupLocation.Clear();
                        EncKeyBackupLocation = null;
                    }


                    //Add main exception message to the operation result
                    if (mainErrorMessage != null) {
                        // Null job fields become empty strings so the error message always carries
                        // host and VM fields.
                        mainErrorMessage.HostGuid = Job.HostId ?? "";
                        mainErrorMessage.HostName = Job.HostName ?? "";
                        mainErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        mainErrorMessage.VmName = Job.VmName ?? "";

                        Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(mainErrorMessage);
                    }

                    // Disposing the timer stops session renewals before the session is ended.
                    SessionTimer?.Dispose();
                    // Errors while ending the session are only traced inside
                    // FinalizeAzureConnection, so they do not reach the catch below.
                    FinalizeAzureConnection();

                    // The temporary folder with the downloads is disposed only when the job
                    // succeeded without errors; in every other case it is left in place.
                    if (TemporaryFolderProvider != null && operationResult != null &&
                        operationResult.JobResult == BaseResult.SucceededWithNoErrors) {
                        TemporaryFolderProvider.Dispose();
                    }
                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject);

                } catch (Exception ex) {
                    // The message marks whether this is the only error (the job had succeeded) or
                    // an additional one after an earlier failure.
                    Log(MethodBase.GetCurrentMethod().Name,
                        operationResult != null && operationResult.JobResult == BaseResult.SucceededWithNoErrors
                            ? "MAIN EXCEPTION: Adding error message encountered in finally block:"
                            : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");
                    var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_020", ex), Job.ID,
                        ErrorMessageOperationType.Restore, ErrorMessageSeverity.Error, false);
                    AddErrorMessage(errorMessage);

                    // A successful result is downgraded to FailedWithoutDataLoss when cleanup
                    // fails; an existing failure or cancellation result is left as it was.
                    if (operationResult != null && operationResult.JobResult == BaseResult.SucceededWithNoErrors) {
                        operationResult = BuildOperationResult(BaseResult.FailedWithoutDataLoss, false);
                    }
                }
            }
            Log(MethodBase.GetCurrentMethod().Name, "Exiting DoWork");
            return operationResult;
        }

        /// <summary>
        /// Builds the preloaded config from the config database: the master encryption key when the
        /// parameters ask for it, and the license details of the source and destination hosts. The
        /// caller must pass a job whose operation parameters are OffsiteRestoreParameters, because
        /// of the casts below.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider, ILogProvider logProvider) {
            LicenseDetails convertedDetails;
            CannotUseLicenseKeyReason keyReason;
            LicenseDetails convertedDetails2;
            CannotUseLicenseKeyReason keyReason2;
            var loadedConfig = new OffsiteRestorePreloadedConfig();
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");

            // Both the database context and the unit of work are disposed when the method returns,
            // including when the key lookup throws.
            using (var configContext = config.DbContext) {
                using (var uow = configContext.CreateUnitOfWork(true)) {
                    // The master key lookup has no try of its own, so a failure here propagates to
                    // the caller.
                    if (((OffsiteRestoreParameters)job.OperationParameters).LoadDecryptionKeyFromConfig ==
                        true) {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Retrieving decryption key from config db");
                        var eModel = uow.MasterEncryptionKeys.Get();
                        loadedConfig.EncryptionKey = eModel.Key;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                    }

                    // Each license lookup has its own try: a failure is traced and the method goes
                    // on, and whatever value was assigned before the failure stays in the config.
                    try {
                        var sourceHost = uow.Hosts.Get(job.HostId);
                        loadedConfig.LicenseDetailsOfSourceHost = uow.Licenses.Get(sourceHost.LicenseKeyId);
                        // Free edition licenses, and a missing license record, skip verification
                        // and keep the stored details.
                        if (loadedConfig.LicenseDetailsOfSourceHost != null &&
                            loadedConfig.LicenseDetailsOfSourceHost.Edition !=
                            LicenseKeyEdition.FreeEdition) {
                            // The details produced by verification replace the record read from
                            // the database.
                            licensingProvider.VerifyLicenseKey(
                                loadedConfig.LicenseDetailsOfSourceHost.SignedLicenseKey,
                                loadedConfig.LicenseDetailsOfSourceHost.Deactivated,
                                loadedConfig.LicenseDetailsOfSourceHost.DeactivationDate, out convertedDetails,
                                out keyReason);
                            loadedConfig.LicenseDetailsOfSourceHost = convertedDetails;
                        }
                    } catch (Exception e) {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Failed to get source host license details.  For now we will NULL the key only.", e);
                    }

                    try {
                        var restoreParams = (OffsiteRestoreParameters)job.OperationParameters;
                        // A missing or empty destination host id skips the destination license
                        // lookup; the config then keeps no destination license details.
                        if (!string.IsNullOrEmpty(restoreParams?.RestoreToHost.ID)) {
                            var destHost = uow.Hosts.Get(restoreParams.RestoreToHost.ID);
                            loadedConfig.LicenseDetailsOfDestHost = uow.Licenses.Get(destHost.LicenseKeyId);
                            if (loadedConfig.LicenseDetailsOfDestHost != null &&
                                loadedConfig.LicenseDetailsOfDestHost.Edition !=
                                LicenseKeyEdition.FreeEdition) {
                                licensingProvider.VerifyLicenseKey(
                                    loadedConfig.LicenseDetailsOfDestHost.SignedLicenseKey,
                                    loadedConfig.LicenseDetailsOfDestHost.Deactivated,
                                    loadedConfig.LicenseDetailsOfDestHost.DeactivationDate, out convertedDetails2,
                                    out keyReason2);
                                loadedConfig.LicenseDetailsOfDestHost = convertedDetails2;
                            }
                        }
                    } catch (Exception e) {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        "Failed to get dest host license details.  For now we will NULL the key only.", e);
                        
                    }
                }
            }

            return loadedConfig;
        }

        #region LightSpeed Azure


        /// <summary>
        /// Reads the connection details from a file under the common application data folder,
        /// creates the Azure provider and starts the renewal timer.
        /// </summary>
        private void OpenAzureConnection()
        {
            var connDetailsFilePath = Paths.CombineMultiple(Environment
                    .GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lannoto", "LannotoBackupProfile",
                "Overrides", "AzureConnectionDetails.dat");

            
            // A missing connection details file fails the restore with a plain exception before
            // any session state is set.
            if (!FileOp.Exists(connDetailsFilePath))
            {
                throw new Exception("Azure connection file not found");
            }

            var azureConnectionDetails = JsonSerializer.DeserializeFromDisk<AzureConnectionDetails>(connDetailsFilePath);
            AzureProvider = new AzureProvider(100);
            var cloudAccountDetails = new CloudAccountDetails
            {
                ConnectionString = azureConnectionDetails.ConnectionString
            };

            // Marks the session as active so the renewal timer and FinalizeAzureConnection act on
            // it.
            SessionStarted = true;
            // System.Timers.Timer takes milliseconds, so the session is renewed every 30 seconds;
            // Start enables it and Elapsed then fires repeatedly on a thread pool thread.
            SessionTimer = new System.Timers.Timer(30000) {Enabled = false};
            SessionTimer.Elapsed += SessionTimerOnElapsed;
            SessionTimer.Start();
        }

        /// <summary>
        /// Downloads the config file into memory and the backup data file to disk, then opens that
        /// backup data to pick the history entry for VersionTime and its file list.
        /// </summary>
        private void SetRestoreData() {
            RestoreData = new RestoreData(); ;
            


            using (var memoryStream = new MemoryStream()) {
                // The config file is selected by the session and the requested version time.
                AzureProvider.DownloadConfigFile(SessionId, OffsiteRestoreParameters.VersionTime, "", memoryStream);
                memoryStream.Position = 0;
                RestoreData.ConfigFile = memoryStream.ToArray();
            }

            // FileMode.CreateNew below throws if BackupData.dat already exists in the download
            // folder.
            var filePath = Paths.Combine(DownloadedFilesPath, "BackupData.dat");
            FolderOp.Create(DownloadedFilesPath);

            using (var writeStream = new FileStream(filePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                AzureProvider.DownloadBackupData(SessionId, writeStream);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"BackupData downloaded to {filePath}");
            }

            // The history manager reads the downloaded backup data from the download folder, using
            // the temporary folder as its working folder.
            var backupDataManager = ProviderFactory.GetIBackupHistoryManagerInstance(DownloadedFilesPath,
                TemporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProvider.BackupDataDbFileName, Logger);

            backupDataManager.GetBackupData(true);
            // The history entry is looked up by VersionTime, interpreted as UTC, which
            // InitialiseParameters ensured.
            RestoreData.BackupHistory = backupDataManager.GetHistoryEntry(
                OffsiteRestoreParameters.VersionTime,
                TimestampType.UtcTime, true);

            RestoreData.RestoreFileList = backupDataManager.GetRestoreFileList(RestoreData.BackupHistory).ToList();
        }

        /// <summary>
        /// Downloads the mapping database for the chosen version to Mapping.altdb in the download
        /// folder; CreateNew makes this fail if the file is already there.
        /// </summary>
        private void SetMappingData()
        {
            DownloadedMappingDbPath = Paths.Combine(DownloadedFilesPath, "Mapping.altdb");
            using (var mappingDbTempFile = new FileStream(DownloadedMappingDbPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                AzureProvider.DownloadMappingDb(SessionId, OffsiteRestoreParameters.VersionTime, mappingDbTempFile);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"MappingDB downloaded to {DownloadedMappingDbPath}");
            }
        }

        /// <summary>
        /// Runs on each timer tick and renews the cloud session while one is active; an exception
        /// thrown here is not caught by this method.
        /// </summary>
        private void SessionTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
        {
            if (SessionStarted)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Renewing cloud session");
                AzureProvider.RenewCloudSession(SessionId);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cloud session renewed");
            }
        }

        /// <summary>
        /// Ends the cloud session if one was started; any error is traced and not thrown, so
        /// DoWork's cleanup continues.
        /// </summary>
        private void FinalizeAzureConnection()
        {
            try
            {
                if (SessionStarted)
                {
                    AzureProvider.EndCloudSession(SessionId);
                }
            }
            catch (Exception e)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Could not end vm could session", e);
            }
        }

        /// <summary>
        /// Rebuilds one source file on restoreStream, which must support seeking. Blocks are listed
        /// from the mapping database, decoded by worker threads or inline, and written at their
        /// offsets by this thread. It returns once the queue is closed and drained, and throws if
        /// any worker was aborted or failed.
        /// </summary>
        public void ProcessDiskStream(Stream restoreStream, MappingDatabase.SourceFile sourceFile)
        {
            // Fresh queue, thread list and counter for each call, so state from a previous file
            // does not affect the end-of-queue check.
            WriteQueue = new AdvancedBlockingQueue<WriteBlock>();
            BlocksProcessingThreads.Clear();
            CompletedThreads = 0;

            using (var symmithmAlgo = EncKeyBackupLocation.CreateAlgorithm())
            using (symmithmAlgo.CreateDecryptor())
            {
                // Reads every block record of the file by its id and size from the mapping
                // database through MappingDbManager, which OpenMappingDbManager starts.
                List<BlockSource> blocks = MappingDbManager.InvokeAndWait(x => x.ReadAllWithLength(sourceFile.Id, sourceFile.Size).ToArray()).ToList();
                // Example: 40 blocks exceed 16, so the list is split with an argument of 40 / 16 =
                // 2 and one thread is started per resulting list; 10 blocks are processed inline.
                if (blocks.Count() > IdealThreadCount)
                {
                    // Holding this lock while threads are added makes a fast-finishing worker wait
                    // in its finally block until the full thread count is known, so it cannot
                    // close the queue early.
                    lock (BlocksProcessingThreads)
                    {
                        foreach (var listOfBlocks in blocks.SplitList(blocks.Count() / IdealThreadCount))
                        {
                            BlocksProcessingThreads.Add(StartThreadToProcessBlocks(listOfBlocks));
                        }
                    }
                }
                else
                {
                    // Inline path: the thread list stays empty, so the worker's finally block
                    // closes the queue once all blocks are enqueued, and the loop below then
                    // drains it.
                    ProcessBlocksWorker(blocks);
                }

                // The abort and worker-failure checks run before each dequeue, so a failure stops
                // the write loop at its next block.
                while (true)
                {
                    CheckControllerAbort();
                    CheckControllerException();
                    var block = WriteQueue.BlockingDequeue();

                    // A null from the queue is the end signal: the queue was closed and every
                    // queued block has been taken.
                    if (block == null)
                        break;

                    // Each block is written at its own offset, so arrival order does not matter;
                    // blank blocks are never queued, and their ranges are left as the stream
                    // already holds them.
                    restoreStream.Seek(block.BlockSource.OffsetInSource, SeekOrigin.Begin);
                    restoreStream.Write(block.Data, 0, block.BlockSource.PlaintextLength);
                    // Progress is shared with the workers, which update it for blank blocks, so
                    // every update takes the same lock.
                    lock(ProgressObject)
                    {
                        CheckControllerAbort();
                        ProgressObject.Current = ProgressObject.Current + block.BlockSource.PlaintextLength;
                        SetProgressObject(ProgressObject);
                    }
                }
                // Checked again after the loop because a worker can fail or abort and still close
                // the queue, ending the loop without an error.
                CheckControllerAbort();
                CheckControllerException();
            }
        }

        /// <summary>
        /// Starts a thread running ProcessBlocksWorker over the given blocks and returns it so the
        /// caller can track it.
        /// </summary>
        public Thread StartThreadToProcessBlocks(List<BlockSource> blockSources)
        {
            Thread blockThread = new Thread(() => ProcessBlocksWorker(blockSources));
            blockThread.Start();
            return blockThread;
        }

        /// <summary>
        /// Decodes a list of blocks for the write queue and reports its result only through the
        /// shared flags, never by throwing. Each non-blank block is downloaded, split into a
        /// 64-byte header and an encrypted payload, decrypted and decompressed; blank blocks only
        /// advance progress.
        /// </summary>
        protected void ProcessBlocksWorker(List<BlockSource> blockSources)
        {
            try
            {
                // The flags are read before each block so every worker stops soon after any one of
                // them fails or is aborted.
                foreach (BlockSource bs1 in blockSources)
                {
                    if (ProcessBlocksExceptionDetected)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Exception detected in another thread");
                        throw new Exception("Exception detected in another thread");
                    }
                    if (ProcessBlocksAbortDetected)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Abort detected in another thread");
                        throw new OperationCanceledException("aborted");
                    }


                    // Check if block is Blank
                    if (!bs1.IsBlank)
                    {
                        // The block is addressed in storage by the two parts of its plaintext
                        // checksum, joined with a comma.
                        var parts = LannotoConverter.SplitChecksum(bs1.PlaintextChecksum);
                        byte[] fileBytes;
                        using (var stream = new MemoryStream())
                        {
                            AzureProvider.DownloadBlock(SessionId, $"{parts.Item1},{parts.Item2}", stream);
                            fileBytes = stream.ToArray();
                        }

                        var ivBytes = new byte[64];
                        // Example: a 4160-byte download gives a 4096-byte payload; a download
                        // shorter than 64 bytes makes this length negative, the allocation throws,
                        // and the exception flag is set.
                        byte[] payloadBytes = new byte[fileBytes.Length - 64];

                        System.Buffer.BlockCopy(fileBytes, 0, ivBytes, 0, 64);
                        System.Buffer.BlockCopy(fileBytes, 64, payloadBytes, 0, fileBytes.Length - 64);

                        // The header carries the block's 4-byte IV, which replaces the start of the key's IV.
                        using (var algorithm = EncKeyBackupLocation.CreateAlgorithm())
                        {
                            // The key's IV is copied into a local value, and only its first four
                            // bytes are replaced from the header.
                            var initializationVector = algorithm.IV;
                            System.Buffer.BlockCopy(ivBytes, Lannoto.Contracts.Deduplication.Utils.RDFUtilities.HeaderIVOffset, initializationVector, 0, 4);
                            using (var decryptor = algorithm.CreateDecryptor(algorithm.Key, initializationVector))
                            {
                                // TransformFinalBlock decrypts the whole payload in one call; the
                                // result is stored on the block record before decompression.
                                bs1.Payload = decryptor.TransformFinalBlock(payloadBytes, 0, payloadBytes.Length);
                            }
                        }

                        // Decompression must follow decryption, since the payload was compressed
                        // before it was encrypted.
                        var stmPlaintextBlock = QuickLZ.decompress(bs1.Payload);

                        var writeBlock = new WriteBlock
                        {
                            BlockSource = bs1,
                            Data = stmPlaintextBlock
                        };

                        WriteQueue.Enqueue(writeBlock);
                    }
                    else
                    {
                        // Blank blocks produce no write; their length is added to progress here
                        // instead of in the write loop.
                        lock (ProgressObject)
                        {
                            CheckControllerAbort();
                            ProgressObject.Current = ProgressObject.Current + bs1.PlaintextLength;
                            SetProgressObject(ProgressObject);
                        }
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is recorded rather than rethrown, so the other workers and the
                // reader see it through the flags.
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Aborted detected", ex);
                ProcessBlocksAbortDetected = true;
            }
            catch (Exception ex)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to process blocks", ex);
                ProcessBlocksExceptionDetected = true;
            }
            finally
            {
               // Runs on every path out of the worker, so each worker is counted exactly once.
               lock (BlocksProcessingThreads)
               {
               // The last worker to finish closes the queue: with 3 threads, the third increment
               // returns 3, and 3 - 1 equals 3 - 1. With no threads registered (the inline path),
               // the single call closes the queue.
               if ((Interlocked.Increment(ref CompletedThreads) - 1 == (BlocksProcessingThreads.Count - 1)) || !BlocksProcessingThreads.Any())
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "All threads ready - Closing queue");
                    WriteQueue.Close();    
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Queue closed");
                }
               }
            }
        }

        /// <summary>
        /// Starts the mapping database manager on the downloaded Mapping.altdb; a second call does
        /// nothing while the manager is running.
        /// </summary>
        public void OpenMappingDbManager() {
            OpenDbManager(MappingDbManager, DownloadedMappingDbPath, "MappingDb");
        }

        /// <summary>
        /// Starts the manager unless it is already running, first making sure a database file
        /// exists. It returns true when this call started it and false when it was already started.
        /// </summary>
        bool OpenDbManager<T>(DbManager<T> manager, string dbPath, string name, Action fetchOrCreate = null)
     where T : Database
        {
            if (manager.IsStarted)
                return false;

            // Callers can pass their own action to fetch or create the file instead of the default
            // one.
            if (fetchOrCreate == null)
                FetchOrCreateDb<T>(dbPath);
            else
                fetchOrCreate();

            // Each database instance is opened on the existing file and begins a transaction,
            // which StopMappingDbManager commits.
            manager.Start(name, dbPath, DedupConfigProvider.BufferDegreeOfParallelism, Logger, (db) => { db.Open(FileMode.Open); db.BeginTransaction(); }, DedupConfigProvider.DedupDbQueryTimeout);
            return true;
        }

        /// <summary>
        /// Creates an empty database file only when none exists at the path, so an already
        /// downloaded database is never replaced.
        /// </summary>
        private void FetchOrCreateDb<T>(string dbPath) where T : Database
        {
            if (!File.Exists(dbPath))
                using (var db = (T)Activator.CreateInstance(typeof(T), dbPath, Logger))
                    db.Open(FileMode.OpenOrCreate);
        }

        /// <summary>
        /// Brings the workers' failure flags to the calling thread. When both are set, the general
        /// exception is thrown rather than the cancellation.
        /// </summary>
        protected void CheckControllerException()
        {
            if (ProcessBlocksExceptionDetected)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Throwing exception from main thread");
                throw new Exception("Process blocks exception");
            }
            if (ProcessBlocksAbortDetected)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Throwing aborted exception from main thread");
                throw new OperationCanceledException("aborted");
            }
        }

        /// <summary>
        /// Stops the mapping database manager, committing each open transaction within the
        /// configured close timeout.
        /// </summary>
        public void StopMappingDbManager()
        {
            var mappingDbCloseDeadline = DedupConfigProvider.DedupDbCloseTimeout;
            MappingDbManager.Stop(db => db.CommitTransaction(true), mappingDbCloseDeadline);
        }

        #endregion
    }
}
