/*
 * Runs an offsite restore of a virtual machine from a secondary location, which is either a remote
 * server (LocationType.Primary) or cloud storage. DoWork drives the whole job. It validates the
 * job parameters, loads the preloaded config and decryption key, opens the location-specific
 * session, and then calls the abstract PlatformSpecificCalls and RestoreFiles hooks. Afterwards it
 * builds the operation result and always runs cleanup in nested finally blocks. The instance
 * fields carry state between these steps: session ids, keys, the bus, the downloaded RestoreData
 * and heartbeat flags. Keep-alive timer callbacks run on timer threads and can mark the job as
 * failed through HeartbeatFailed, which the finalise methods then turn into a Failure result.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Timers;
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts;
using Lannoto.Contracts.Bus.Buffers;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.FileSystem;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.Instructions;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Tasks;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Data.SecondaryTargetParameters;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;
using Lannoto.Providers.Buses;
using Lannoto.Providers.CommonControllers;
using Lannoto.Providers.ControllersV5;
using Lannoto.Providers.Deduplication.GenericFileSystems;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using Lannoto.Resources.Strings;
using RenvaNor.Contracts.CloudStorage.Errors;

namespace Lannoto.Providers.ControllersV7.OffsiteControllers
{
    public abstract partial class BaseSecondaryRestoreController : BaseOperationController
    {
        /// <summary>
        /// Shared serializer: it turns the server's restore-data payload into RestoreData and the
        /// final operation result into the update instruction sent back to the server.
        /// </summary>
        protected readonly JsonSerializer JsonSerializer = new JsonSerializer();

        /// <summary>
        /// Filled from Job.PreloadedConfig, or loaded through GetConfigurationData when the job
        /// arrives without one; it is the source of the decryption key when
        /// LoadDecryptionKeyFromConfig is set.
        /// </summary>
        protected OffsiteRestorePreloadedConfig OffsiteRestorePreloadedConfig;

        protected string VmBackupFolder;

        /// <summary>
        /// Remote session id returned by StartSession; ServerFinaliseRestoreOperations only
        /// contacts the server when this is non-empty.
        /// </summary>
        protected string SessionId;

        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;

        protected OffsiteRestoreParameters OffsiteRestoreParameters;

        protected ServerBackupLocation ServerBackupLocation;

        protected CloudBackupLocation CloudBackupLocation;

        protected VirtualMachine OriginalVirtualMachine;

        protected VirtualMachine RestoredVirtualMachine;

        /// <summary>
        /// Plain decryption key taken from the parameters or from config;
        /// PreOffsiteRestoreOperations rejects a null or empty value.
        /// </summary>
        protected string DecryptionKey;

        /// <summary>
        /// Key derived from DecryptionKey for reading backup-location data; DoWork clears and drops
        /// it in its finally block on every exit path.
        /// </summary>
        protected EncryptionKey EncKeyBackupLocation;

        /// <summary>
        /// Key built from the session key the server returns when the bus transfer starts; it is
        /// cleared in DoWork's finally block alongside the backup-location key.
        /// </summary>
        protected EncryptionKey EncKeyBus;

        protected Proxy Proxy;

        protected ControlConnectionDetails ConnectionDetails;

        protected SessionDetails SessionDetails;

        protected StartBusTransferResponse StartBusTransferResponse;

        /// <summary>
        /// TCP connection to the server's data port; the bus reads and writes over its stream.
        /// </summary>
        protected TcpClient ClientConnection;

        protected IConfigurationProvider DedupConfigProvider;

        protected OffsiteRestoreBus Bus;

        protected BackupHistory BackupHistoryToRestore;

        /// <summary>
        /// Restore data downloaded from the server; BuildOperationResult reads its file list, and a
        /// null value yields zero counts and sizes.
        /// </summary>
        protected RestoreData RestoreData;

        /// <summary>
        /// Keep-alive timer whose ticks are handled by SessionKeepAliveElapsedEvent on the server
        /// path or AzureSessionKeepAliveElapsedEvent on the cloud path.
        /// </summary>
        protected Timer SessionKeepAliveTimer;

        /// <summary>
        /// Set only once StartJob succeeds with no exclusive operation blocking, so EndJob is sent
        /// only for a job the server actually started.
        /// </summary>
        protected bool RemoteJobStarted;

        /// <summary>
        /// Written by timer callbacks and read by the finalise methods, which then force the job
        /// result to Failure.
        /// </summary>
        protected bool HeartbeatFailed;

        /// <summary>
        /// Counts failed server heartbeats; nothing here resets it after a success, so it totals
        /// all failures since the timer started.
        /// </summary>
        protected short FailedHeartbeatsCount;

        protected Telemetry Telemetry = new Telemetry();

        protected BaseSecondaryRestoreLogicProvider SecondaryRestoreLogicProvider;

        /// <summary>
        /// Re-entrancy guard for the cloud keep-alive: System.Timers.Timer can raise Elapsed again
        /// on another thread while a renewal is still running.
        /// </summary>
        protected bool KeepAliveInProgress;

        /// <summary>
        /// The cloud keep-alive only renews while this is true; the keep-alive handler clears it
        /// after a failed renewal so later ticks do nothing.
        /// </summary>
        protected bool AzureSessionStarted;

        protected RestoreDescriptor RestoreDescriptor;

        /// <summary>
        /// Only logs; all restore state is set up later by DoWork, so none of the fields hold
        /// values straight after construction.
        /// </summary>
        protected BaseSecondaryRestoreController(
            Job job,
            IProviderFactory providerFactory,
            ILogProvider logProvider,
            bool remote,
            string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            if (logProvider != null)
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor", null),
                    "Instantiating SecondaryRestoreController");
        }

        /// <summary>
        /// Records a non-fatal corruption warning and sets WarningIcon, which DoWork passes to
        /// BuildOperationResult so a successful job still reports HasWarnings.
        /// </summary>
        protected void AddCorruptionWarning()
        {
            var errorMessage = ErrorMessageHandler.BuildFromException(
                DateTime.Now,
                new Exception("ALTERR_RESTORECORRUPTION_001"),
                Job.ID,
                ErrorMessageOperationType.Restore,
                ErrorMessageSeverity.Warning,
                false);

            AddErrorMessage(errorMessage);
            WarningIcon = true;
        }

        /// <summary>
        /// Checks the job's parameters, builds the dedup configuration provider and publishes the
        /// initial PREPARING progress state; DoWork calls it before AllowOperation, which reads
        /// OffsiteRestoreParameters.
        /// </summary>
        private void InitialiseParameters()
        {
            var currentLabel = MethodBase.GetCurrentMethod().Name;

            if (Job.OperationParameters == null)
                throw new ArgumentNullException(Job.GetType().ToString(),
                    @"BaseOperationParameters are not not set to an instance");

            // An exact type comparison, so a subclass of OffsiteRestoreParameters is also rejected
            // here.
            if (Job.OperationParameters.GetType() != typeof(OffsiteRestoreParameters))
                throw new InvalidCastException(@"BaseOperationParameters are not of type RestoreParameters");

            OffsiteRestoreParameters = Job.OperationParameters as OffsiteRestoreParameters;

            if (OffsiteRestoreParameters == null)
                throw new InvalidCastException(@"BaseOperationParameters are not of type RestoreParameters");
            if (OffsiteRestoreParameters.RestoreFromLocation == null)
                throw new NullReferenceException("RestoreParameters.RestoreFromLocation");

            if (Logger != null)
            {
                Log(currentLabel, "RestoreParams VM Name: " + OffsiteRestoreParameters.OldRestoreVmName, null);
                Log(currentLabel, "RestoreParams Version: " + OffsiteRestoreParameters.VersionTime.ToLongDateString() +
                                  " " + OffsiteRestoreParameters.VersionTime.ToLongTimeString(), null);
                Log(currentLabel, "RestoreParams Overwrite: " + OffsiteRestoreParameters.Overwrite, null);
                Log(currentLabel,
                    "RestoreParams Load Key from Config: " + OffsiteRestoreParameters.LoadDecryptionKeyFromConfig, null);
                Log(currentLabel, "RestoreParams Customer ID: " + OffsiteRestoreParameters.CustomerId, null);
            }

            // DedupConfigProvider is created here because the server bus later sizes itself from
            // its DegreeOfParallelism.
            DedupConfigProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(
                ProviderFactory.ProfileFolderProvider,
                Logger);

            // SpecifyKind only relabels the value as UTC without shifting the clock time, so 10:00
            // with an Unspecified kind stays 10:00, now marked UTC.
            OffsiteRestoreParameters.VersionTime =
                DateTime.SpecifyKind(OffsiteRestoreParameters.VersionTime, DateTimeKind.Utc);

            // Abort and pause are disabled and a marquee is shown because no file totals are known
            // yet.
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
        /// Prepares all restore inputs: it gets the config and key, derives the backup encryption
        /// key, records the retrospective, opens the location-specific session and builds the
        /// RestoreDescriptor. The order matters: the retrospective must exist before the server
        /// branch writes the user into it, and the descriptor needs both the temporary folder and
        /// the derived key.
        /// </summary>
        protected void PreOffsiteRestoreOperations()
        {
            //Initialise Job data
            OffsiteRestoreParameters = (OffsiteRestoreParameters) Job.OperationParameters;

            Log(MethodBase.GetCurrentMethod()?.Name, "OperationParameters successfully cast to OffsiteRestoreParameters",
                null);

            // A null parameters object only reaches here as null, because InitialiseParameters has
            // already rejected any other type before this direct cast.
            if (OffsiteRestoreParameters == null)
            {
                Log(MethodBase.GetCurrentMethod()?.Name, $"{nameof(OffsiteRestoreParameters)} cannot be null", null);
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_005");
            }

            OffsiteRestorePreloadedConfig = Job.PreloadedConfig as OffsiteRestorePreloadedConfig;

            // When the job carries no preloaded config, it is loaded now and stored back on the
            // Job so later readers reuse it.
            if (OffsiteRestorePreloadedConfig == null)
            {
                Log(MethodBase.GetCurrentMethod()?.Name,
                    $"{nameof(PreloadedConfig)} is NULL. Must call {nameof(GetConfigurationData)}", null);

                OffsiteRestorePreloadedConfig =
                    (OffsiteRestorePreloadedConfig) GetConfigurationData(Job, ProviderFactory.Config,
                        ProviderFactory.LicensingProvider,
                        Logger);

                Job.PreloadedConfig = OffsiteRestorePreloadedConfig;
            }

            Log(MethodBase.GetCurrentMethod()?.Name,
                $"{nameof(PreloadedConfig)} cast to {nameof(OffsiteRestorePreloadedConfig)}", null);

            // The key comes from the parameters unless LoadDecryptionKeyFromConfig is set, in
            // which case it comes from the config; if that flag is set with no config object, the
            // job fails.
            if (!OffsiteRestoreParameters.LoadDecryptionKeyFromConfig)
            {
                Log(MethodBase.GetCurrentMethod()?.Name,
                    $"Setting decryption key from {nameof(OffsiteRestoreParameters)}", null);
                DecryptionKey = OffsiteRestoreParameters.DecryptionKey;
                Log(MethodBase.GetCurrentMethod()?.Name, "Password set from parameters", null);
            }
            else if (OffsiteRestorePreloadedConfig != null)
            {
                DecryptionKey = OffsiteRestorePreloadedConfig.EncryptionKey;
                Log(MethodBase.GetCurrentMethod()?.Name, "Password set from config", null);
            }
            else
            {
                Log(MethodBase.GetCurrentMethod()?.Name,
                    $"Cannot set password from config with a null {nameof(PreloadedConfig)}", null);
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_006");
            }

            // An empty key is treated as "encryption not enabled", which an offsite restore does
            // not allow.
            if (string.IsNullOrEmpty(DecryptionKey))
            {
                Log(MethodBase.GetCurrentMethod()?.Name, "Encryption must be enabled for an offsite restore", null);
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_007");
            }

            // Derives the backup-location key from the user's key with the standard algorithm and
            // the dedup pepper constant; this key is later handed to the RestoreDescriptor.
            EncKeyBackupLocation = EncryptionKey.Create(
                EncryptionAlgorithm.Standard,
                DecryptionKey,
                Constants.DedupPwdPepper,
                100000);

            Log(MethodBase.GetCurrentMethod()?.Name, "Getting restore parameters from Job Parameters object", null);

            if (OffsiteRestoreParameters.RestoreToHost == null)
            {
                Log(MethodBase.GetCurrentMethod()?.Name, "Cannot restore to a null host", null);
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_008");
            }

            // The original VM is identified only by its database and system ids; the restored VM
            // carries only the new name from the parameters.
            OriginalVirtualMachine = new VirtualMachine
            {
                ID = Job.VirtualMachineDbId,
                VirtualMachineSystemId = Job.VirtualMachineSystemId
            };

            RestoredVirtualMachine = new VirtualMachine
            {
                VirtualMachineName = OffsiteRestoreParameters.NewRestoreVmName
            };

            if (OffsiteRestoreParameters.RestoreFromLocation == null)
            {
                Log(MethodBase.GetCurrentMethod()?.Name, "RestoreFromLocation cannot be null for an offsite restore",
                    null);
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_009");
            }

            // Must be set before PerformSpecificPreOffsiteRestoreOperations, because the server
            // branch casts Job.OperationRetrospective to OffsiteRestoreRetrospective and writes
            // the user into it.
            Job.OperationRetrospective = new OffsiteRestoreRetrospective
            {
                OriginalHost = new Host
                {
                    ID = Job.HostId,
                    HostName = Job.HostName,
                    HostLabel = Job.HostLabel,
                    HostType = Job.HostType,
                    ClusterId = Job.ClusterId
                },
                OriginalVirtualMachine = OriginalVirtualMachine,
                RestoreToHost = OffsiteRestoreParameters.RestoreToHost,
                RestoredAsVirtualMachine = RestoredVirtualMachine,
                RestoredFromLocation = OffsiteRestoreParameters.RestoreFromLocation
            };

            Log(MethodBase.GetCurrentMethod()?.Name, "Job OperationRetrospective set", null);

            PerformSpecificPreOffsiteRestoreOperations();

            // Built after the location-specific setup. It needs TemporaryFolderProvider, which
            // DoWork creates before InitialiseParameters, and EncKeyBackupLocation, derived above.
            RestoreDescriptor = new RestoreDescriptor(
                OffsiteRestoreParameters.VersionTime,
                Job.CustomerId,
                Job.ClusterId,
                Job.VirtualMachineSystemId,
                TemporaryFolderProvider.FolderPath,
                EncKeyBackupLocation,
                Logger);
        }

        /// <summary>
        /// Switches the progress display to the COMPLETINGRESTORE marquee with no file total;
        /// subclasses may override this and add their own steps.
        /// </summary>
        protected virtual void PostOffsiteRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod()?.Name, "Post offsite restore operations...", null);

            ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Builds the job result from the timing and the downloaded file list. Only files marked
        /// Updated count as processed, and the config-path entry is left out. The sizes, though,
        /// are summed over every file in the list. For example, with three files of 10, 20 and 30
        /// bytes, where only the 20-byte file is updated, the count is 1 and both sizes are 60.
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodBase.GetCurrentMethod()?.Name, "Building offsite restore result: " + result, null);

            // Stops the active-time clock so ActiveDuration covers only active work. TotalDuration
            // runs from Job.OperationTime to now, so it can be larger.
            StopActiveTime();

            var nowTime = DateTime.Now;

            var operationResult = new BaseOperationResult
            {
                TimeEnded = nowTime,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long) ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long) nowTime.Subtract(Job.OperationTime).TotalSeconds,
                FilesProcessedCount = RestoreData?.RestoreFileList?.Count(file =>
                                          file.Updated && file.Key != FileAndFolderNames.ConfigPath) ?? 0,
                OriginalSizeProcessed = RestoreData?.RestoreFileList?.Sum(file => file.OriginalSize) ?? 0,
                TreatedSizeProcessed = RestoreData?.RestoreFileList?.Sum(file => file.OriginalSize) ?? 0,
                HasWarnings = warningIcon
            };

            return operationResult;
        }

        /// <summary>
        /// Runs the whole restore and always returns a result instead of throwing. Expected
        /// failures become an ErrorMessage plus a Failure or Abort result, and cleanup runs in
        /// nested finally blocks so keys are cleared and the session is finalised even when error
        /// handling itself fails.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            ErrorMessage errorMessage = null;
            BaseOperationResult controllerResult = null;

            try
            {
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Offsite Restore Controller. Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName +
                    ")");

                StartActiveTime();

                // A job cancelled before it starts goes straight to the OperationCanceledException
                // branch below, so it finishes as Abort with a warning; no parameters have been
                // read at that point, so the finalise step later returns without doing anything.
                if (Job.Cancelled)
                {
                    ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "OFFSITERESTORE",
                        CurrentSubOperationCode = "CANCELLING"
                    };

                    throw new OperationCanceledException();
                }

                // Created before InitialiseParameters because RestoreDescriptor later reads its
                // FolderPath; it is disposed only when the job succeeds, so the folder is kept
                // after a failure.
                TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);
                
                InitialiseParameters();

                // The backup location is passed through an 'as' cast, so a cloud location arrives
                // as null. When the check fails, AllowOperation fills errorMessage by ref, and the
                // finally block attaches it to the job.
                if (!AllowOperation(OffsiteRestoreParameters.RestoreToHost, null, null, OffsiteRestoreParameters.RestoreFromLocation as ServerBackupLocation, null, ref errorMessage))
                {
                    controllerResult = BuildOperationResult(BaseResult.Failure, false);
                }
                else
                {
                    // The subclass hooks run strictly after the session, bus and restore data are
                    // in place, and PostOffsiteRestoreOperations runs only after RestoreFiles
                    // returns normally.
                    PreOffsiteRestoreOperations();

                    Log(MethodBase.GetCurrentMethod()?.Name, "Session VM Set", null);

                    PlatformSpecificCalls();

                    RestoreFiles();

                    PostOffsiteRestoreOperations();

                    Log(MethodBase.GetCurrentMethod()?.Name, "VM has been successfully restored", null);

                    controllerResult = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
            }

            catch (Exception ex)
            {
                // Unwraps the exception first so the type checks below see the real cause and not
                // a wrapper.
                var exception = WrappedException.Unwrap(ex);

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "MAIN EXCEPTION IN CONTROLLER", exception);

                var operationEx = exception as OperationCanceledException;
                var controllerEx = exception as ControllerException;
                var cloudEx = exception as CloudException;

                if (cloudEx != null)
                    Logger.LogExceptionMetaData(this, cloudEx, MethodBase.GetCurrentMethod(),
                        "Cloud exception meta data");

                // A ControllerException already carries its own error message and result, which
                // are kept and given an extra top-level item. A cancellation becomes Abort with a
                // warning. Anything else becomes Failure with the original exception wrapped
                // inside a new error.
                if (controllerEx != null)
                {
                    errorMessage = controllerEx.ErrorMessage;
                    errorMessage.AddTopLevelItem("ALTERR_BASEOFFSITERESTORECONTROLLER_017");
                    controllerResult = BuildOperationResult(controllerEx.BaseResult, false);
                }
                else if (operationEx != null)
                {
                    errorMessage = ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_018"),
                        Job.ID,
                        ErrorMessageOperationType.Restore,
                        ErrorMessageSeverity.Warning,
                        true);
                    controllerResult = BuildOperationResult(BaseResult.Abort, true);
                }

                else

                {
                    errorMessage = ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_019", exception),
                        Job.ID,
                        ErrorMessageOperationType.Restore,
                        ErrorMessageSeverity.Error,
                        false);
                    controllerResult = BuildOperationResult(BaseResult.Failure, false);
                }
            }
            finally
            {
                try
                {
                    // Both keys are cleared and dropped on every path so key material does not
                    // outlive the job.
                    if (EncKeyBus != null)
                    {
                        EncKeyBus.Clear();
                        EncKeyBus = null;
                    }

                    if (EncKeyBackupLocation != null)
                    {
                        EncKeyBackupLocation.Clear();
                        EncKeyBackupLocation = null;
                    }

                    // Errors from AllowOperation or the catch above get host and VM identity here;
                    // missing job fields become empty strings.
                    if (errorMessage != null)
                    {
                        errorMessage.HostGuid = Job.HostId ?? "";
                        errorMessage.HostName = Job.HostName ?? "";
                        errorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        errorMessage.VmName = Job.VmName ?? "";
                        Log(MethodBase.GetCurrentMethod().Name,
                            "MAIN EXCEPTION: Adding main error message object:", null);
                        AddErrorMessage(errorMessage);
                    }

                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject);
                }
                catch (Exception ex)
                {
                    // If cleanup itself throws, the error is still recorded, and a result that was
                    // Success is turned into Failure; a result that had already failed keeps its
                    // original value.
                    Log(MethodBase.GetCurrentMethod().Name, 
                        controllerResult != null && controllerResult.JobResult == BaseResult.Success
                            ? "MAIN EXCEPTION: Adding error message encountered in finally block:"
                            : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:", null);
                    var msg = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_020", ex),
                        Job.ID,
                        ErrorMessageOperationType.Restore, ErrorMessageSeverity.Error, false);
                    AddErrorMessage(msg);
                    if (controllerResult != null && controllerResult.JobResult == BaseResult.Success)
                        controllerResult = BuildOperationResult(BaseResult.Failure, false);
                }
                finally
                {
                    // Runs in the innermost finally so the remote session or cloud session is
                    // always closed, even when the cleanup above threw. It may also change
                    // controllerResult to Failure if a heartbeat failed.
                    PerformSpecificFinaliseRestoreOperations(controllerResult);

                    if (TemporaryFolderProvider != null && controllerResult != null &&
                        controllerResult.JobResult == BaseResult.Success)
                        TemporaryFolderProvider.Dispose();

                    Logger.EndRegion(
                        Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        "Offsite Restore Controller. Virtual Machine = " + Job.VirtualMachineSystemId + " (" +
                        Job.VmName + ")");

                    if (controllerResult != null)
                        Log(MethodBase.GetCurrentMethod()?.Name, "CONTROLLER RESULT = " + controllerResult.JobResult,
                            null);
                }
            }

            Log(MethodBase.GetCurrentMethod()?.Name, "Exiting DoWork", null);

            return controllerResult;
        }

        /// <summary>
        /// Subclass hook called after the session and restore data are ready and before
        /// RestoreFiles.
        /// </summary>
        protected abstract void PlatformSpecificCalls();

        /// <summary>
        /// Subclass hook that performs the actual data restore; when it returns,
        /// PostOffsiteRestoreOperations runs and the job is reported as Success.
        /// </summary>
        protected abstract void RestoreFiles();

        /// <summary>
        /// Loads the config a job needs before it runs: it opens its own DbContext and unit of work
        /// and disposes them itself. It reads the master encryption key only when the job asks for
        /// a config-sourced key. It also looks up the license details of the source and destination
        /// hosts, each inside its own try block, so a lookup failure only leaves that license null
        /// instead of failing the job.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(
            Job job,
            IConfig config,
            ILicensing licensingProvider,
            ILogProvider logProvider)
        {
            var result = new OffsiteRestorePreloadedConfig();

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");

            using (var dbContext = config.DbContext)
            using (var uow = dbContext.CreateUnitOfWork())
            {
                var restoreParameters = (OffsiteRestoreParameters) job.OperationParameters;

                // When the key is not loaded from config, result.EncryptionKey stays unset, which
                // PreOffsiteRestoreOperations expects because it then takes the key from the
                // parameters.
                if (restoreParameters.LoadDecryptionKeyFromConfig)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieving decryption key from config db");

                    result.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                }

                // Get license key details if any destination or source host. Better not to crash. If fails, leave NULL.

                try
                {
                    var sourceHost = uow.Hosts.Get(job.HostId, false);
                    result.LicenseDetailsOfSourceHost = uow.Licenses.Get(sourceHost.LicenseKeyId);
                    // A stored license with edition None is kept as it is. Any other edition is
                    // replaced by the verified license from VerifyLicenseKey, and the reason
                    // output is not used.
                    if (result.LicenseDetailsOfSourceHost != null &&
                        result.LicenseDetailsOfSourceHost.Edition != LicenseKeyEdition.None)
                    {
                        LicenseDetails verifiedSourceHostLicense = null;
                        CannotUseLicenseKeyReason sourceReason = CannotUseLicenseKeyReason.None;
                        licensingProvider.VerifyLicenseKey(result.LicenseDetailsOfSourceHost.SignedLicenseKey,
                            result.LicenseDetailsOfSourceHost.Deactivated,
                            result.LicenseDetailsOfSourceHost.DeactivationDate,
                            out verifiedSourceHostLicense,
                            out sourceReason);

                        result.LicenseDetailsOfSourceHost = verifiedSourceHostLicense;
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        @"Failed to get source host license details.  For now we will NULL the key only.", ex);
                }

                try
                {
                    var restoreParams = job.OperationParameters as OffsiteRestoreParameters;
                    // The destination lookup is skipped when the host id is empty; a null
                    // RestoreToHost throws inside the try and is logged like any other lookup
                    // failure.
                    if (!string.IsNullOrEmpty(restoreParams?.RestoreToHost.ID))
                    {
                        var destHost = uow.Hosts.Get(restoreParams.RestoreToHost.ID, false);
                        result.LicenseDetailsOfDestHost = uow.Licenses.Get(destHost.LicenseKeyId);

                        if (result.LicenseDetailsOfDestHost != null &&
                            result.LicenseDetailsOfDestHost.Edition != LicenseKeyEdition.None)
                        {
                            LicenseDetails verifiedDestHostLicense = null;
                            CannotUseLicenseKeyReason destReason = CannotUseLicenseKeyReason.None;

                            licensingProvider.VerifyLicenseKey(result.LicenseDetailsOfDestHost.SignedLicenseKey,
                                result.LicenseDetailsOfDestHost.Deactivated,
                                result.LicenseDetailsOfDestHost.DeactivationDate,
                                out verifiedDestHostLicense,
                                out destReason);

                            result.LicenseDetailsOfDestHost = verifiedDestHostLicense;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        @"Failed to get dest host license details.  For now we will NULL the key only.", ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Sends the setup to the server path or the cloud path based on the location type; any
        /// other location type fails the job with NotSupportedException.
        /// </summary>
        private void PerformSpecificPreOffsiteRestoreOperations()
        {
            switch (OffsiteRestoreParameters.RestoreFromLocation.LocationType)
            {
                case LocationType.Primary:
                {
                    ServerPreOffsiteRestoreOperations();
                    break;
                }
                case LocationType.CloudStorageLocation:
                {
                    AzurePreOffsiteRestoreOperations();
                    break;
                }
                default:
                    throw new NotSupportedException(OffsiteRestoreParameters.RestoreFromLocation.LocationType.ToString());
            }
        }

        /// <summary>
        /// Returns at once when the parameters or location were never set, for example after an
        /// early cancellation, so there is no session to close.
        /// </summary>
        private void PerformSpecificFinaliseRestoreOperations(BaseOperationResult returnResult)
        {
            if (OffsiteRestoreParameters?.RestoreFromLocation == null)
                return;

            switch (OffsiteRestoreParameters.RestoreFromLocation.LocationType)
            {
                case LocationType.Primary:
                {
                    ServerFinaliseRestoreOperations(returnResult);
                    break;
                }
                case LocationType.CloudStorageLocation:
                {
                    AzureFinaliseRestoreOperations(returnResult);
                    break;
                }
                default:
                    throw new NotSupportedException(OffsiteRestoreParameters.RestoreFromLocation.LocationType.ToString());
            }
        }

        /// <summary>
        /// Opens the remote server side in a fixed order. It starts an authenticated session and
        /// checks the protocol version, then starts the job (waiting out exclusive server
        /// operations) and the keep-alive timer. Next it starts the bus transfer, checks the data
        /// port, authenticates the TCP stream and builds the bus. Finally it asks the server for
        /// the restore data. Each server response is checked with ThrowIfError, so any error aborts
        /// setup.
        /// </summary>
        private void ServerPreOffsiteRestoreOperations()
        {
            ServerBackupLocation = (ServerBackupLocation) OffsiteRestoreParameters.RestoreFromLocation;
            // Sets AosVersion on the location object taken from the job parameters, so the change
            // is visible through OffsiteRestoreParameters as well.
            ServerBackupLocation.AosVersion = AosVersion.V1;

            Log(MethodBase.GetCurrentMethod()?.Name, "RestoreFromLocation parsed to ServerBackupLocation", null);

            ((OffsiteRestoreRetrospective) Job.OperationRetrospective).UserId = ServerBackupLocation.Credential.ID;
            ((OffsiteRestoreRetrospective)Job.OperationRetrospective).UserName = ServerBackupLocation.Credential.Username;
            Logger.Trace(this, MethodBase.GetCurrentMethod(),
                $"Credential: {ServerBackupLocation.Credential.Username} set in OperationRetrospective");

            // Control calls use plain HTTP under the "api" base path; the password hash starts
            // empty and the JWT is attached only after the session starts.
            ConnectionDetails = new ControlConnectionDetails
            {
                ServerAddress = ServerBackupLocation.ServerAddress,
                ServerPort = ServerBackupLocation.ControlPort,
                UserName = ServerBackupLocation.Credential.Username,
                Password = ServerBackupLocation.Credential.Password,
                BaseUrl = "api",
                PasswordHash = "",
                UseHttps = false
            };

            SessionDetails = new SessionDetails(
                SessionType.Offsite,
                ServerBackupLocation.Credential.Username,
                ServerBackupLocation.Credential.Password);

            Proxy = new Proxy(Logger);

            var sessionResponse = Proxy.Sessions.StartSession(ConnectionDetails, SessionDetails);
            sessionResponse.ThrowIfError(Logger);

            // ensure remote is same version
            if (!sessionResponse.ProtocolVersion.Equals(ControlConnectionDetails.ProtocolVersion,
                StringComparison.OrdinalIgnoreCase))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Client protocol version is {ControlConnectionDetails.ProtocolVersion} which does not match with server version {sessionResponse.ProtocolVersion}");

                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_024|^|" +
                                    ControlConnectionDetails.ProtocolVersion + "|^|" +
                                    sessionResponse.ProtocolVersion);
            }

            Log(MethodBase.GetCurrentMethod()?.Name,
                $"Authentication for user {ConnectionDetails.UserName} on server {ConnectionDetails.ServerAddress} succeeded",
                null);
            SessionId = sessionResponse.SessionId;
            ConnectionDetails.SetAuthentictedDetails(sessionResponse.Jwt);

            Log(MethodBase.GetCurrentMethod()?.Name, $"Session ID set to {SessionId}", null);

            //Start Job on Server
            var jobDetails = new JobDetails
            {
                Id = Job.ID,
                JobType = Job.JobType,
                VmName = Job.VmName,
                VmSystemId = Job.VirtualMachineSystemId,
                ClusterId = Job.ClusterId,
                HostId = Job.HostId,
                HostType = Job.HostType,
                HostName = Job.HostName,
                HostLabel = Job.HostLabel,
                DedupServiceAuthenticationToken = Job.DedupServiceAuthenticationToken,
                SecondaryTargetParameters = new SecondaryTargetRestoreParameters
                {
                    RestoreTimestamp = OffsiteRestoreParameters.VersionTime,
                    RestoredVmName = OffsiteRestoreParameters.NewRestoreVmName,
                    SandboxRestore = OffsiteRestoreParameters.SandboxRestore,
                    RestoreToHostLabel = OffsiteRestoreParameters.RestoreToHost.HostLabel,
                    RestoreToHostName = OffsiteRestoreParameters.RestoreToHost.HostName,
                    RealmFolderPath = ServerBackupLocation.RealmFolderPath
                }
            };

            StartJobResponse startJobResponse;

            // Keeps retrying while the server reports an exclusive operation such as retention or
            // health monitoring, showing a waiting state and sleeping 30 seconds between tries;
            // the loop has no retry limit.
            do
            {
                startJobResponse = Proxy.JobsProxy.StartJob(ConnectionDetails, jobDetails, SessionId, true);
                startJobResponse.ThrowIfError(Logger);

                if (startJobResponse.ExclusiveOperationRunning)
                {
                    if (startJobResponse.ExclusiveOperationType == JobOperationType.Retention)
                        ProgressObject.CurrentSubOperationCode = "WAITINGFORAOSRETENTION";
                    else if (startJobResponse.ExclusiveOperationType == JobOperationType.HealthMonitoring)
                        ProgressObject.CurrentSubOperationCode = "WAITINGFORHEALTHMON";
                    else
                        ProgressObject.CurrentSubOperationCode = "WAITINGFOREXCLUSIVEOP";

                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;
                    ProgressObject.FileTotal = 0;

                    SetProgressObject(ProgressObject);

                    Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Exclusive operation running on server {startJobResponse.ExclusiveOperationType} - Waiting for next attempt");

                    System.Threading.Thread.Sleep(30000);
                }
            } while (startJobResponse.ExclusiveOperationRunning);

            RemoteJobStarted = true;

            Log(MethodBase.GetCurrentMethod()?.Name, "Job started", null);
            
            // keep alive
            SessionKeepAliveTimer = new Timer(20000d)
            {
                Enabled = false
            };
            SessionKeepAliveTimer.Elapsed += SessionKeepAliveElapsedEvent;
            SessionKeepAliveTimer.Start();
            
            // Sort out the Bus

            StartBusTransferResponse = Proxy.BusTransferProxy.Start(ConnectionDetails, sessionResponse.SessionId);
            StartBusTransferResponse.ThrowIfError(Logger);

            Log(MethodBase.GetCurrentMethod()?.Name, "Bus started", null);

            // Check network ports match

            if (StartBusTransferResponse.TcpPort != ServerBackupLocation.DataPort)
            {
                Log(MethodBase.GetCurrentMethod()?.Name,
                    $"Listening data port is {StartBusTransferResponse.TcpPort} which does not match with client configured port {ServerBackupLocation.DataPort}",
                    null);
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_028|^|" +
                                    StartBusTransferResponse.TcpPort + "|^|" + ServerBackupLocation.DataPort);
            }

            ClientConnection = new TcpClient(ConnectionDetails.ServerAddress, StartBusTransferResponse.TcpPort);

            var tcpNetworkStream = ClientConnection.GetStream();

            // The first frame written on the new TCP stream is the UTF-8 authorisation token from
            // the bus-start response, and it is sent before any bus traffic.
            var txFrame = new TxFrame(Encoding.UTF8.GetBytes(StartBusTransferResponse.AuthorisationToken));

            tcpNetworkStream.Write(txFrame.RawData, 0, txFrame.RawData.Length);

            // The bus key is built from the per-session key sent by the server, with a zeroed IV.
            EncKeyBus = EncryptionKey.Create(
                EncryptionAlgorithm.Standard,
                StartBusTransferResponse.SessionEncryptionKey,
                null);

            EncKeyBus.ZeroIv();

            // The bus's second argument scales with the dedup parallelism, so a
            // DegreeOfParallelism of 4 gives 16.
            Bus = new OffsiteRestoreBus(
                tcpNetworkStream,
                DedupConfigProvider.DegreeOfParallelism * 4,
                EncKeyBus,
                () => null,
                Logger);
            
            // The restore data comes back as a JSON payload in the instruction response and is
            // deserialized into RestoreData.
            var sendInstructionResponse = Proxy.JobsProxy.SendInstruction(ConnectionDetails,
                new Instruction(InstructionType.OffsiteGetRestoreData), SessionId, false);
            sendInstructionResponse.ThrowIfError(Logger);

            RestoreData =
                JsonSerializer.Deserialize<RestoreData>(sendInstructionResponse.InstructionResponseJsonPayload);

            Log(MethodBase.GetCurrentMethod()?.Name, "Restore data retrieved from server", null);
        }

        /// <summary>
        /// Closes the server side only if a session was opened. After a heartbeat failure, it marks
        /// the result as Failure and skips the result update and EndJob. Otherwise it sends the
        /// serialized result to the server and ends the job if it was started. In both cases it
        /// then tries to end the session, and a failure there only adds a warning. Any other error
        /// sets the result to Failure.
        /// </summary>
        private void ServerFinaliseRestoreOperations(BaseOperationResult returnResult)
        {
            try
            {
                if (ConnectionDetails != null && !string.IsNullOrEmpty(SessionId))
                {
                    // The timer is disposed first so no heartbeat fires while the session is being
                    // closed.
                    SessionKeepAliveTimer?.Dispose();

                    if (HeartbeatFailed)
                    {
                        // replace base result with failure
                        returnResult.JobResult = BaseResult.Failure;
                        var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                            new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_025"),
                            Job.ID,
                            ErrorMessageOperationType.Restore,
                            ErrorMessageSeverity.Error,
                            false);
                        Log(MethodBase.GetCurrentMethod().Name, "Setting result to failed since heartbeat failed", null);
                        AddErrorMessage(errorMessage);
                    }
                    else
                    {
                        if (returnResult != null)
                        {
                            var updateOperationInstruction = new Instruction(InstructionType.OffsiteUpdateRestoreOperation,
                                JsonSerializer.Serialize(returnResult, false));
                            Proxy.JobsProxy.SendInstruction(ConnectionDetails, updateOperationInstruction, SessionId, false);
                            Log(MethodBase.GetCurrentMethod()?.Name, $"Update instruction operation instruction sent to server to update result to {returnResult.JobResult}", null);
                        }

                        if (RemoteJobStarted)
                        {
                            var endResponse = Proxy.JobsProxy.EndJob(ConnectionDetails, SessionId, false);
                            endResponse.ThrowIfError(Logger);
                        }

                        Log(MethodBase.GetCurrentMethod()?.Name, "Remote job done", null);
                    }

                    // Ending the session is attempted even after a heartbeat failure; if it fails,
                    // the job keeps its result and only gains HasWarnings and a warning message.
                    try
                    {
                        Proxy.Sessions.EndSession(ConnectionDetails, SessionId).ThrowIfError(Logger);
                        Log(MethodBase.GetCurrentMethod()?.Name, "Session closed", null);
                    }
                    catch (Exception ex)
                    {
                        Log(MethodBase.GetCurrentMethod()?.Name, $"Session could not be closed", ex);

                        if (returnResult != null)
                        {
                            returnResult.HasWarnings = true;

                            var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_026"),
                                Job.ID,
                                ErrorMessageOperationType.ClientServerSync,
                                ErrorMessageSeverity.Warning,
                                true);

                            AddErrorMessage(errorMessage);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod()?.Name, "Finalise offsite session failed", ex);
                returnResult.JobResult = BaseResult.Failure;
                var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                    new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_027",
                        ex),
                    Job.ID,
                    ErrorMessageOperationType.ClientServerSync,
                    ErrorMessageSeverity.Error,
                    false);
                Log(MethodBase.GetCurrentMethod()?.Name, "ADDITIONAL EXCEPTION: End Remote Session failed:", null);
                AddErrorMessage(errorMessage);
            }
        }

        /// <summary>
        /// Closes the cloud side: it disposes the keep-alive timer only while it is still enabled,
        /// ends the restore through the logic provider, and turns a recorded heartbeat failure into
        /// a Failure result. Any error, including one from EndRestore, also sets the result to
        /// Failure, and cloud exceptions have their metadata logged.
        /// </summary>
        private void AzureFinaliseRestoreOperations(BaseOperationResult returnResult)
        {
            try
            {
                Log(MethodBase.GetCurrentMethod()?.Name, "Starting Azure Finalise Restore Operations", null);

                if (SessionKeepAliveTimer != null && SessionKeepAliveTimer.Enabled)
                {
                    SessionKeepAliveTimer?.Dispose();
                    Log(MethodBase.GetCurrentMethod()?.Name, "Keep alive timer stopped", null);
                }

                Log(MethodBase.GetCurrentMethod()?.Name, "Ending Azure Session", null);
                SecondaryRestoreLogicProvider?.EndRestore();
                Log(MethodBase.GetCurrentMethod()?.Name, "Azure Session Ended", null);

                if (HeartbeatFailed)
                {
                    returnResult.JobResult = BaseResult.Failure;
                    var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_029"),
                        Job.ID,
                        ErrorMessageOperationType.Restore,
                        ErrorMessageSeverity.Error,
                        false);
                    Log(MethodBase.GetCurrentMethod()?.Name, "Setting result to failed since heartbeat failed", null);
                    AddErrorMessage(errorMessage);
                }
            }
            catch (Exception ex)
            {
                var exception = WrappedException.Unwrap(ex);

                Log(MethodBase.GetCurrentMethod()?.Name, "Finalise offsite session failed", exception);

                if (exception is CloudException cloudException)
                    Logger.LogExceptionMetaData(this, cloudException, MethodBase.GetCurrentMethod(),
                        "Cloud exception meta data");

                returnResult.JobResult = BaseResult.Failure;
                var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                    new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_030",
                        exception),
                    Job.ID,
                    ErrorMessageOperationType.ClientServerSync,
                    ErrorMessageSeverity.Error,
                    false);
                Log(MethodBase.GetCurrentMethod()?.Name, "ADDITIONAL EXCEPTION: End Remote Session failed:", null);
                AddErrorMessage(errorMessage);
            }

            Log(MethodBase.GetCurrentMethod()?.Name, "Finished Azure Finalise Restore Operations", null);
        }

        /// <summary>
        /// Server heartbeat handler running on a timer thread. Each failed send adds one to the
        /// counter. On the third failure it sets HeartbeatFailed and disposes the bus, so the
        /// transfer in progress stops and finalise reports Failure. At the 20-second interval this
        /// takes at least about a minute of failures.
        /// </summary>
        private void SessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            try
            {
                Proxy.JobsProxy.SendInstruction(ConnectionDetails,
                    new Instruction(InstructionType.RestoreHeartbeat),
                    SessionId,
                    false).ThrowIfError(Logger);
            }
            catch (Exception ex)
            {
                FailedHeartbeatsCount++;
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Keep Alive number {FailedHeartbeatsCount} failed - Abort job", ex);

                if (FailedHeartbeatsCount >= 3)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Max number of heartbeat failures reached");
                    HeartbeatFailed = true;
                    Bus?.Dispose();
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Bus disposed");
                }
            }
        }

        /// <summary>
        /// Cloud keep-alive handler. While a cloud session is marked started, it renews that
        /// session. The first failed renewal stops further renewals and the timer, flags the
        /// heartbeat failure and aborts the job. The in-progress flag makes overlapping ticks
        /// return without doing anything.
        /// </summary>
        private void AzureSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            if (!KeepAliveInProgress)
            {
                KeepAliveInProgress = true;

                try
                {
                    if (AzureSessionStarted)
                    {
                        ((AzureSecondaryRestoreLogicProvider)SecondaryRestoreLogicProvider)
                        ?.RenewCloudSession();
                    }
                }
                catch (Exception ex)
                {
                    Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Azure Renew Session Failed", ex);

                    if (ex is CloudException cloudEx)
                        Logger.LogExceptionMetaData(this, cloudEx, MethodBase.GetCurrentMethod(),
                            "Cloud exception meta data");

                    // cease all future events from being processed
                    AzureSessionStarted = false;
                    HeartbeatFailed = true;
                    SessionKeepAliveTimer?.Stop();

                    Abort();

                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure Session Timer stopped");
                }
                finally
                {
                    KeepAliveInProgress = false;
                }
            }
        }

        /// <summary>
        /// Returns the restore data source for the location type. The server path wraps the bus, so
        /// it needs ServerPreOffsiteRestoreOperations to have run first. The cloud path builds a
        /// provider from the Azure logic provider's AzureProvider, the session id, the
        /// RestoreDescriptor and the shared Telemetry.
        /// </summary>
        protected ISecondaryTargetRestoreProvider GetSecondaryTargetRestoreProvider()
        {
            switch (OffsiteRestoreParameters.RestoreFromLocation.LocationType)
            {
                case LocationType.Primary:
                    return new RemoteSecondaryClientRestoreConnector(Bus, Logger);
                case LocationType.CloudStorageLocation:
                    return new AzureSecondaryTargetRestoreProvider(
                        ((AzureSecondaryRestoreLogicProvider) SecondaryRestoreLogicProvider).AzureProvider,
                        SessionId,
                        RestoreDescriptor,
                        Telemetry,
                        DedupConfigProvider,
                        Logger
                    );
                default:
                    throw new NotSupportedException(OffsiteRestoreParameters.RestoreFromLocation.LocationType.ToString());
            }
        }
    }
}
