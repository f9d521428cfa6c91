/*
 * Runs an offsite restore of a virtual machine from one of three secondary locations: a remote
 * server reached through a control API plus a raw TCP data bus, Azure cold storage, or S3. DoWork
 * drives a fixed order: create a temporary folder, validate the parameters, check AllowOperation,
 * then PreOffsiteRestoreOperations, then the subclass's PlatformSpecificCalls and RestoreFiles,
 * then PostOffsiteRestoreOperations. PreOffsiteRestoreOperations derives the backup-location key,
 * records the job retrospective and runs the location-specific setup that fills RestoreData and
 * the protected fields that subclasses read. GetSecondaryTargetRestoreProvider then gives them a
 * reader matched to the location. On the remote server and Azure paths a 20-second keep-alive
 * timer runs on its own thread and can flag the job as failed. DoWork's finally block clears keys,
 * records errors and ends the location-specific session.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Timers;
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.BackupServer.Interfaces;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Deduplication.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Data.SecondaryTargetParameters;
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;
using Lannoto.Providers.Buses;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Controllers.Common.OffsiteProviders;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.S3;
using Lannoto.Providers.Deduplication.S3.Contracts;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using Lannoto.Resources.Strings;
using RenvaNor.Contracts.CloudStorage.Errors;
using Timer = System.Timers.Timer;

namespace Lannoto.Providers.Controllers.OffsiteControllers
{
    /// <summary>
    /// Subclasses supply PlatformSpecificCalls and RestoreFiles, and DoWork calls them in that
    /// order. It does so only after PreOffsiteRestoreOperations has filled RestoreData,
    /// RestoreDescriptor and the location-specific fields, so both methods may rely on that state
    /// being present.
    /// </summary>
    public abstract class BaseSecondaryRestoreController : BaseOperationController
    {
        /// <summary>
        /// Set from Job.PreloadedConfig in PreOffsiteRestoreOperations, where a failed cast stops
        /// the restore with ArgumentNullException. Its EncryptionKey becomes the decryption key
        /// when the parameters ask for the key to be loaded from config.
        /// </summary>
        protected OffsiteRestorePreloadedConfig OffsiteRestorePreloadedConfig;

        protected string VmBackupFolder;

        /// <summary>
        /// Holds the remote server's session id on the RemoteServer path, or the Azure logic
        /// provider's session id as text on the AzureCold path. ServerFinaliseRestoreOperations
        /// treats a null or empty value as having no session to close.
        /// </summary>
        protected string SessionId;

        /// <summary>
        /// Created at the start of DoWork, before parameter validation, because the Azure and S3
        /// logic providers, the S3Api and RestoreDescriptor all take it or its FolderPath. DoWork
        /// disposes it only when the result is Success.
        /// </summary>
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;

        protected OffsiteRestoreParameters OffsiteRestoreParameters;

        /// <summary>
        /// Only one of the three location fields is set per job, chosen by
        /// RestoreFromLocation.LocationType in PerformSpecificPreOffsiteRestoreOperations; the
        /// other two stay null.
        /// </summary>
        protected ServerBackupLocation ServerBackupLocation;

        protected CloudBackupLocation CloudBackupLocation;

        protected S3BackupLocation S3BackupLocation;

        protected VirtualMachine OriginalVirtualMachine;

        protected VirtualMachine RestoredVirtualMachine;

        /// <summary>
        /// Plain-text key taken either from the parameters or from the preloaded config; a null or
        /// empty value stops the restore with error ALTERR_BASEOFFSITERESTORECONTROLLER_007.
        /// </summary>
        protected string DecryptionKey;

        /// <summary>
        /// AES256_CBC key built from DecryptionKey and the dedup pepper constant. It is handed to
        /// RestoreDescriptor, then cleared and set to null in DoWork's finally block.
        /// </summary>
        protected EncryptionKey EncKeyBackupLocation;

        /// <summary>
        /// Built only on the RemoteServer path, from the session encryption key returned when the
        /// bus transfer starts; the Bus uses it, and DoWork's finally block clears it.
        /// </summary>
        protected EncryptionKey EncKeyBus;

        protected Proxy Proxy;

        protected ControlConnectionDetails ConnectionDetails;

        protected SessionDetails SessionDetails;

        /// <summary>
        /// Carries the data port, authorisation token and session encryption key that are used to
        /// open and authenticate the TCP data connection.
        /// </summary>
        protected StartBusTransferResponse StartBusTransferResponse;

        /// <summary>
        /// TCP connection to the server's data port. Its stream first receives the header frame and
        /// is then passed to the Bus.
        /// </summary>
        protected TcpClient ClientConnection;

        protected IConfigurationProvider DedupConfigProvider;

        /// <summary>
        /// Reads restore data over ClientConnection's stream and is wrapped by
        /// GetSecondaryTargetRestoreProvider on the RemoteServer path. The remote keep-alive
        /// handler disposes it after three failed heartbeats.
        /// </summary>
        protected OffsiteRestoreBus Bus;

        protected BackupHistory BackupHistoryToRestore;

        /// <summary>
        /// Stays null until the location-specific setup fills it, either by deserializing the
        /// server's reply or from the Azure or S3 logic provider. While it is null,
        /// BuildOperationResult reports zero files and zero sizes.
        /// </summary>
        protected RestoreData RestoreData = null;

        /// <summary>
        /// Fires every 20 seconds once started: the RemoteServer path uses
        /// SessionKeepAliveElapsedEvent and the AzureCold path uses
        /// AzureSessionKeepAliveElapsedEvent. This class starts no timer on the S3 path.
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so the handlers run alongside
        /// RestoreFiles.
        /// </summary>
        protected Timer SessionKeepAliveTimer;

        /// <summary>
        /// Set only after StartJob succeeds. ServerFinaliseRestoreOperations sends EndJob only when
        /// it is true, so a failure before that point skips EndJob.
        /// </summary>
        protected bool RemoteJobStarted;

        /// <summary>
        /// Written from a timer thread by either keep-alive handler. The finalise methods read it
        /// after the restore and then turn the result into Exception with a critical error message.
        /// </summary>
        protected bool HeartbeatFailed;

        /// <summary>
        /// Incremented on each failed remote keep-alive. This class only ever increments it, so the
        /// third failure overall trips HeartbeatFailed, whether or not the failures were in a row.
        /// </summary>
        protected short FailedHeartbeatsCount;

        /// <summary>
        /// Holds the Azure or S3 logic provider once setup has run. It is null on the RemoteServer
        /// path, which is why the finalise methods call EndRestore through a null-conditional.
        /// </summary>
        protected BaseSecondaryRestoreLogicProvider SecondaryRestoreLogicProvider;

        /// <summary>
        /// Guards AzureSessionKeepAliveElapsedEvent: a tick that arrives while a renewal is still
        /// running is skipped instead of starting a second renewal.
        /// </summary>
        protected bool KeepAliveInProgress;

        /// <summary>
        /// True from a successful Azure StartRestore until the first failed renewal; the Azure
        /// handler renews only while it is true.
        /// </summary>
        protected bool AzureSessionStarted;

        /// <summary>
        /// Created lazily by InitializeS3ClientFactory just before S3 setup, and used again in
        /// S3FinaliseRestoreOperations to release s3Client.
        /// </summary>
        protected S3ClientFactory s3ClientFactory;

        protected S3Api s3Api;

        /// <summary>
        /// Obtained from s3ClientFactory for the S3 location and released back to the same factory
        /// in S3FinaliseRestoreOperations.
        /// </summary>
        protected IS3Client s3Client;

        protected S3RealmPathProvider s3RealmPathProvider;

        /// <summary>
        /// Built at the end of PreOffsiteRestoreOperations from the version time, customer,
        /// cluster, VM system id, temporary folder path and backup-location key. It is then passed
        /// to the Azure and S3 target providers.
        /// </summary>
        protected RestoreDescriptor RestoreDescriptor;

        /// <summary>
        /// Called by DoWork after PreOffsiteRestoreOperations and before RestoreFiles. An exception
        /// here skips RestoreFiles and PostOffsiteRestoreOperations and is reported through
        /// DoWork's catch block.
        /// </summary>
        protected abstract void PlatformSpecificCalls();

        /// <summary>
        /// Called once, after PlatformSpecificCalls. GetSecondaryTargetRestoreProvider gives it a
        /// reader for the current location, and calling AddCorruptionWarning from here makes a
        /// successful result carry warnings.
        /// </summary>
        protected abstract void RestoreFiles();

        /// <summary>
        /// Deserializes the server's RestoreData payload, and serializes the final result that is
        /// sent back to the remote server.
        /// </summary>
        protected readonly JsonSerializer JsonSerializer = new JsonSerializer();

        /// <summary>
        /// Shared by the Azure and S3 target providers that GetSecondaryTargetRestoreProvider
        /// creates.
        /// </summary>
        protected Telemetry Telemetry = new Telemetry();

        protected BaseSecondaryRestoreController(Job job, IProviderFactory providerFactory,
            IControllerLoggerPathBuilder controllerLoggerPathBuilder,
            ILogProviderFactory logProviderFactory,
            ILogProvider logProvider) : base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            logProvider?.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"), "Instantiating SecondaryRestoreController");
        }

        /// <summary>
        /// Adds a warning-level error message with code ALTERR_RESTORECORRUPTION_001 and sets
        /// WarningIcon. DoWork passes WarningIcon into the Success result, so the job still
        /// succeeds but reports HasWarnings.
        /// </summary>
        protected void AddCorruptionWarning()
        {
            AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RESTORECORRUPTION_001"),
                Job.ID, ErrorMessageOperationType.Other, ErrorMessageSeverity.Warning, false));
            WarningIcon = true;
        }

        /// <summary>
        /// Checks that the job carries OffsiteRestoreParameters with a RestoreFromLocation, logs
        /// the key settings, builds the dedup configuration provider and publishes the first
        /// progress state. The type check compares exact types, so even a subtype of
        /// OffsiteRestoreParameters is rejected with InvalidCastException.
        /// </summary>
        private void InitialiseParameters()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            // A missing parameters object raises ArgumentNullException, using the job's type name
            // as the parameter name.
            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException(Job.GetType().ToString(), "BaseOperationParameters are not not set to an instance");
            }

            if (Job.OperationParameters.GetType() != typeof(OffsiteRestoreParameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters");
            }

            OffsiteRestoreParameters = Job.OperationParameters as OffsiteRestoreParameters;

            if (OffsiteRestoreParameters == null)
            {
                throw new InvalidCastException("BaseOperationParameters are not of type RestoreParameters");
            }

            // A parameters object without a source location fails here, before any logging,
            // provider creation or progress update.
            if (OffsiteRestoreParameters.RestoreFromLocation == null)
            {
                throw new NullReferenceException("RestoreParameters.RestoreFromLocation");
            }

            // All of this logging is skipped when there is no logger. The version time is logged
            // before it is relabelled as UTC below.
            if (Logger != null)
            {
                Log(methodName, "RestoreParams VM Name: " + OffsiteRestoreParameters.OldRestoreVmName);
                Log(methodName, "RestoreParams Version: " + OffsiteRestoreParameters.VersionTime.ToLongDateString() + " " + OffsiteRestoreParameters.VersionTime.ToLongTimeString());
                Log(methodName, "RestoreParams Overwrite: " + OffsiteRestoreParameters.Overwrite);
                Log(methodName, "RestoreParams Load Key from Config: " + OffsiteRestoreParameters.LoadDecryptionKeyFromConfig);
                Log(methodName, "RestoreParams Customer ID: " + OffsiteRestoreParameters.CustomerId);
            }

            // DedupConfigProvider supplies the degree of parallelism for the Bus, the S3 lock
            // timeout, and settings for the S3 client factory, S3Api and target providers, so it
            // must exist before any location setup.
            DedupConfigProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(ProviderFactory.ProfileFolderProvider, Logger);
            Logger?.Trace(this, MethodBase.GetCurrentMethod(), DedupConfigProvider);

            // SpecifyKind only relabels the kind and does not shift the clock value: 14:00 with
            // Unspecified kind becomes 14:00 UTC. That value is then sent to the server and used
            // by RestoreDescriptor.
            OffsiteRestoreParameters.VersionTime = DateTime.SpecifyKind(OffsiteRestoreParameters.VersionTime, DateTimeKind.Utc);

            // While setup runs, progress shows an indeterminate marquee with abort and pause
            // disabled.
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
        /// Reads the decryption key, builds the backup-location key, records the job retrospective,
        /// runs the location-specific setup and finally builds RestoreDescriptor. The order
        /// matters: the location setup writes user details into the retrospective, and
        /// RestoreDescriptor needs both the temporary folder and EncKeyBackupLocation.
        /// </summary>
        protected void PreOffsiteRestoreOperations()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            // This is a direct cast, so a parameter object of the wrong type throws
            // InvalidCastException here.
            OffsiteRestoreParameters = (OffsiteRestoreParameters)Job.OperationParameters;

            Log(methodName, "OperationParameters successfully cast to OffsiteRestoreParameters");
            // Reached only when OperationParameters itself is null, because the cast above throws
            // on any other mismatch.
            if (OffsiteRestoreParameters == null)
            {
                Log(methodName, "OffsiteRestoreParameters cannot be null");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_005");
            }

            OffsiteRestorePreloadedConfig = Job.PreloadedConfig as OffsiteRestorePreloadedConfig;
            if (OffsiteRestorePreloadedConfig == null)
            {
                throw new ArgumentNullException("PreloadedConfig");
            }

            Log(methodName, "PreloadedConfig cast to OffsiteRestorePreloadedConfig");
            // When LoadDecryptionKeyFromConfig is false the key comes from the parameters;
            // otherwise it comes from the preloaded config, which the check above has already
            // required to be present.
            if (!OffsiteRestoreParameters.LoadDecryptionKeyFromConfig)
            {
                Log(methodName, "Setting decryption key from OffsiteRestoreParameters");
                DecryptionKey = OffsiteRestoreParameters.DecryptionKey;
                Log(methodName, "Password set from parameters");
            }
            else
            {
                if (OffsiteRestorePreloadedConfig != null)
                {
                    DecryptionKey = OffsiteRestorePreloadedConfig.EncryptionKey;
                    Log(methodName, "Password set from config");
                }
                else
                {
                    Log(methodName, "Cannot set password from config with a null PreloadedConfig");
                    throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_006");
                }
            }

            // Either source can yield a null or empty key, and the restore does not continue
            // without one.
            if (String.IsNullOrEmpty(DecryptionKey))
            {
                Log(methodName, "Encryption must be enabled for an offsite restore");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_007");
            }
            // The same key and pepper always produce the same AES256_CBC key, which is used for
            // data at the backup location.
            EncKeyBackupLocation = EncryptionKey.Create(EncryptionAlgorithm.AES256_CBC, DecryptionKey, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper);

            Log(methodName, "Getting restore parameters from Job Parameters object");

            // The target host is required: it goes into the retrospective, and its label and name
            // are sent to the remote server.
            if (OffsiteRestoreParameters.RestoreToHost == null)
            {
                Log(methodName, "Cannot restore to a null host");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_008");
            }

            // The original VM is identified only by its database id and system id, and the
            // restored VM only by its new name. Both objects are also referenced from the
            // retrospective.
            OriginalVirtualMachine = new VirtualMachine()
            {
                ID = Job.VirtualMachineDbId,
                VirtualMachineSystemId = Job.VirtualMachineSystemId
            };

            RestoredVirtualMachine = new VirtualMachine
            {
                VirtualMachineName = OffsiteRestoreParameters.NewRestoreVmName
            };

            // The source location is checked here too, because the location-specific dispatch
            // below switches on its LocationType.
            if (OffsiteRestoreParameters.RestoreFromLocation == null)
            {
                Log(methodName, "RestoreFromLocation cannot be null for an offsite restore");
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_009");
            }

            // The retrospective is created before the location-specific setup, which casts it and
            // fills in UserId and UserName from the location's credential.
            Job.OperationRetrospective = new OffsiteRestoreRetrospective
            {
                OriginalHost = new Host()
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

            Log(methodName, "Job OperationRetrospective set");

            // Location Specific OffsiteRestore OperationParameter checks / operations
            PerformSpecificPreOffsiteRestoreOperations();

            // Built last because it needs TemporaryFolderProvider.FolderPath and the
            // EncKeyBackupLocation built above; the Azure and S3 target providers take it later.
            RestoreDescriptor = new RestoreDescriptor(OffsiteRestoreParameters.VersionTime, Job.CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, TemporaryFolderProvider.FolderPath, EncKeyBackupLocation, Logger);
        }

        /// <summary>
        /// Switches progress to the completing stage, with abort disabled and the file total reset.
        /// DoWork runs it only after RestoreFiles returns, and subclasses may override it.
        /// </summary>
        protected virtual void PostOffsiteRestoreOperations()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Post offsite restore operations...");
            ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Builds the final result from the job's start time and the active timer, in whole
        /// seconds. With OperationTime 10:00:00 and an end time of 10:05:30.7, TotalDuration is
        /// 330. Any caller that passes no warningIcon gets HasWarnings false.
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Building offsite restore result: " + result);
            // Each call stops the active timer before ActiveTime is read, so the active duration
            // runs until the result is built.
            StopActiveTime();
            var endTime = DateTime.Now;
            // FilesProcessedCount counts entries marked Updated other than the config-path entry.
            // For example, three files with two updated, one of which is the config, gives 1. Both
            // size totals sum OriginalSize over every entry, updated or not.
            var baseOperationResult = new BaseOperationResult
            {
                TimeEnded = endTime,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)endTime.Subtract(Job.OperationTime).TotalSeconds,
                FilesProcessedCount = RestoreData?.RestoreFileList?.Count(file => file.Updated && file.Key != FileAndFolderNames.ConfigPath) ?? 0,
                OriginalSizeProcessed = RestoreData?.RestoreFileList?.Sum(file => file.OriginalSize) ?? 0,
                TreatedSizeProcessed = RestoreData?.RestoreFileList?.Sum(file => file.OriginalSize) ?? 0,
                HasWarnings = warningIcon
            };

            return baseOperationResult;
        }

        /// <summary>
        /// Runs the whole restore. Errors thrown in the try block become a result rather than being
        /// rethrown: a ControllerException keeps its own message and result,
        /// OperationCanceledException yields Cancelled with a warning, and anything else yields
        /// Exception with a critical message. The finally block clears keys, adds the error message
        /// with host and VM details, ends the location session and disposes the temporary folder
        /// after a success.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            // Set by AllowOperation or by the catch block, and added to the job only in the
            // finally block, once host and VM details have been filled in.
            ErrorMessage errorMessage = null;
            BaseOperationResult returnResult = null;
            try
            {
                // The log region opened here is closed in the inner finally block, so it ends even
                // if cleanup fails.
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Offsite Restore Controller. Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");
                StartActiveTime();

                // Cancelled
                if (Job.Cancelled)
                {
                    // A job cancelled before it starts never validates its parameters. Throwing
                    // here routes it to the cancel branch of the catch, and the location-specific
                    // finalise step then does nothing because the parameters have not been loaded.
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

                // Setup
                TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);
                // Throws before any location work if the parameters are missing or of the wrong
                // type; the exception is reported as a generic failure.
                InitialiseParameters();
                // AllowOperation receives the location cast to ServerBackupLocation, which is null
                // for Azure and S3 locations. When it refuses, the result is Exception with no
                // location setup run, and its out errorMessage is added in the finally block.
                if (!AllowOperation(OffsiteRestoreParameters.RestoreToHost, null, null, OffsiteRestoreParameters.RestoreFromLocation as ServerBackupLocation, null, out errorMessage))
                {
                    returnResult = BuildOperationResult(BaseResult.Exception);
                }
                else
                {
                    // The order is fixed: setup, platform calls, file restore, then completion.
                    // Any throw jumps to the catch and skips the remaining steps.
                    PreOffsiteRestoreOperations();
                    Log(MethodBase.GetCurrentMethod().Name, "Session VM Set");
                    PlatformSpecificCalls();
                    RestoreFiles();
                    PostOffsiteRestoreOperations();
                    Log(MethodBase.GetCurrentMethod().Name, "VM has been successfully restored");
                    // WarningIcon carries warnings raised during the run, for example through
                    // AddCorruptionWarning, into HasWarnings.
                    returnResult = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
            }
            catch (Exception ex)
            {
                // WrappedException.Unwrap exposes the inner exception so that its type selects the
                // branch below. A CloudException gets its metadata logged and is then reported as
                // a generic failure.
                var actualException = WrappedException.Unwrap(ex);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "MAIN EXCEPTION IN CONTROLLER", actualException);
                var cancelEx = actualException as OperationCanceledException;
                var contEx = actualException as ControllerException;
                var storageException = actualException as CloudException;
                if (storageException != null)
                {
                    Logger.LogExceptionMetaData(this, storageException, MethodBase.GetCurrentMethod(), "Cloud exception meta data");
                }

                // A ControllerException already carries its error message and BaseResult, so the
                // controller-level code is added as a top-level item instead of building a new
                // message.
                if (contEx != null)
                {
                    errorMessage = contEx.ErrorMessage;
                    errorMessage.AddTopLevelItem("ALTERR_BASEOFFSITERESTORECONTROLLER_017");
                    returnResult = BuildOperationResult(contEx.BaseResult);
                }
                else if (cancelEx != null)
                {
                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_018"), Job.ID, ErrorMessageOperationType.Other,
                        ErrorMessageSeverity.Warning, true);

                    // Cancelled results are always flagged with warnings, and their message has
                    // warning rather than critical severity.
                    returnResult = BuildOperationResult(BaseResult.Cancelled, true);
                }
                else
                {
                    errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_019", actualException), Job.ID,
                    ErrorMessageOperationType.Other, ErrorMessageSeverity.Critical, false);
                    returnResult = BuildOperationResult(BaseResult.Exception);
                }
            }
            finally
            {
                try
                {
                    // The keys are cleared first, so they are wiped even if a later cleanup step
                    // throws.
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

                    // Host and VM identifiers are attached here, with empty strings in place of
                    // nulls, so the main error message carries them whichever branch built it.
                    if (errorMessage != null)
                    {
                        errorMessage.HostGuid = Job.HostId ?? "";
                        errorMessage.HostName = Job.HostName ?? "";
                        errorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        errorMessage.VmName = Job.VmName ?? "";
                        Log(MethodBase.GetCurrentMethod().Name, "MAIN EXCEPTION: Adding main error message object:");
                        AddErrorMessage(errorMessage);
                    }
                    // Progress ends at COMPLETED for success, cancellation and failure alike,
                    // unless one of the cleanup steps above throws first.
                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject);
                }
                catch (Exception ex)
                {
                    // A failure during cleanup is always recorded as a critical message. It
                    // replaces the result only when the run had otherwise succeeded, and the log
                    // label shows whether it is the main error or an additional one.
                    Log(MethodBase.GetCurrentMethod().Name, returnResult?.JobResult == BaseResult.Success ? "MAIN EXCEPTION: Adding error message encountered in finally block:" : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:");
                    var message = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_020", ex), Job.ID,
                        ErrorMessageOperationType.Other, ErrorMessageSeverity.Critical, false);
                    AddErrorMessage(message);
                    if (returnResult?.JobResult == BaseResult.Success)
                    {
                        returnResult = BuildOperationResult(BaseResult.Exception);
                    }
                }
                finally
                {
                    // Runs after keys are cleared and error messages added, and can still set
                    // returnResult's JobResult to Exception; the result logged below is therefore
                    // the final one.
                    PerformSpecificFinaliseRestoreOperations(returnResult);

                    // call any final Dispose() code, since we don't do using()s in the code above
                    if (TemporaryFolderProvider != null && returnResult?.JobResult == BaseResult.Success)
                    {
                        // Only a successful run disposes the temporary folder provider here; after
                        // a failure or cancellation this method leaves it as it is.
                        TemporaryFolderProvider.Dispose();
                    }

                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Offsite Restore Controller. Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");
                    if (returnResult != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "CONTROLLER RESULT = " + returnResult.JobResult);
                    }
                }
            }

            Log(MethodBase.GetCurrentMethod().Name, "Exiting DoWork");
            return returnResult;
        }

        /// <summary>
        /// Dispatches setup by location type. The S3 client factory is created first because
        /// S3PreOffsiteRestoreOperations takes its client from it, and any other location type
        /// throws NotSupportedException, which DoWork reports as a generic failure.
        /// </summary>
        private void PerformSpecificPreOffsiteRestoreOperations()
        {
            switch (OffsiteRestoreParameters.RestoreFromLocation.LocationType)
            {
                case LocationType.RemoteServer:
                    ServerPreOffsiteRestoreOperations();
                    break;
                case LocationType.AzureCold:
                    AzurePreOffsiteRestoreOperations();
                    break;
                case LocationType.S3:
                    InitializeS3ClientFactory();
                    S3PreOffsiteRestoreOperations();
                    break;
                default:
                    throw new NotSupportedException(OffsiteRestoreParameters.RestoreFromLocation.LocationType.ToString());
            }
        }

        /// <summary>
        /// Mirrors the setup dispatch for cleanup, and returns without doing anything when the
        /// parameters or their location were never loaded, for example after an early cancellation.
        /// </summary>
        private void PerformSpecificFinaliseRestoreOperations(BaseOperationResult returnResult)
        {
            if (OffsiteRestoreParameters?.RestoreFromLocation == null)
                return;

            switch (OffsiteRestoreParameters.RestoreFromLocation.LocationType)
            {
                case LocationType.RemoteServer:
                    ServerFinaliseRestoreOperations(returnResult);
                    break;
                case LocationType.AzureCold:
                    AzureFinaliseRestoreOperations(returnResult);
                    break;
                case LocationType.S3:
                    S3FinaliseRestoreOperations(returnResult);
                    break;
                default:
                    throw new NotSupportedException(OffsiteRestoreParameters.RestoreFromLocation.LocationType.ToString());
            }
        }

        // Location-specific methods

        private void ServerPreOffsiteRestoreOperations()
        {
            // The hard cast throws InvalidCastException if the location type is RemoteServer but
            // the object is another location class. The version is then set to V7 on the location
            // object held by the job's parameters.
            ServerBackupLocation = (ServerBackupLocation)OffsiteRestoreParameters.RestoreFromLocation;
            ServerBackupLocation.AosVersion = AosVersion.V7;

            Log(MethodBase.GetCurrentMethod().Name, "RestoreFromLocation parsed to ServerBackupLocation");

            ((OffsiteRestoreRetrospective)Job.OperationRetrospective).UserId = ServerBackupLocation.Credential.ID;
            ((OffsiteRestoreRetrospective)Job.OperationRetrospective).UserName = ServerBackupLocation.Credential.Username;
            // UserId and UserName go into the retrospective that PreOffsiteRestoreOperations
            // created, which the two casts above require to exist.
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Credential: " + ServerBackupLocation.Credential.Username + " set in OperationRetrospective");

            // Setup the connection details for the new API communcation
            // Control Port
            ConnectionDetails = new ControlConnectionDetails
            {
                ServerAddress = ServerBackupLocation.ServerAddress,
                ServerPort = ServerBackupLocation.ControlPort,
                UserName = ServerBackupLocation.Credential.Username,
                Password = ServerBackupLocation.Credential.Password,
                BaseUrl = "api",
                PasswordHash = "",
                UseHttps = false,
            };

            // Both the session request and the control connection carry the location credential's
            // user name and password.
            SessionDetails = new SessionDetails(SessionType.RestoreFromOffsite, ServerBackupLocation.Credential.Username, ServerBackupLocation.Credential.Password);

            Proxy = new Proxy(ProviderFactory.ProfileFolderProvider, Logger);

            // StartSession must succeed and report the same protocol version as the client,
            // compared case-insensitively. On a mismatch, the error code is followed by the client
            // and server versions, separated by |^|.
            var response = Proxy.Sessions.StartSession(ConnectionDetails, SessionDetails);
            response.ThrowIfError(Logger);
            if (!response.ProtocolVersion.Equals(ControlConnectionDetails.ProtocolVersion, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Client protocol version is " + ControlConnectionDetails.ProtocolVersion + " which does not match with server version " + response.ProtocolVersion);
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_024" + "|^|" +
                    ControlConnectionDetails.ProtocolVersion + "|^|" + 
                    response.ProtocolVersion);
            }

            Log(MethodBase.GetCurrentMethod().Name,
                "Authentication for user " + ConnectionDetails.UserName + " on server " + ConnectionDetails.ServerAddress +
                " succeeded");

            // The returned session id and JWT authenticate every later proxy call, so
            // SetAuthentictedDetails must run before StartJob.
            SessionId = response.SessionId;
            ConnectionDetails.SetAuthentictedDetails(response.Jwt);
            Log(MethodBase.GetCurrentMethod().Name, "Session ID set to " + SessionId);

            // Start job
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

            StartJobResponse jobResponse;
            do
            {
                // StartJob is retried every 30 seconds, with no limit on attempts, while the
                // server reports an exclusive operation running. An error response throws through
                // ThrowIfError and ends the loop.
                jobResponse = Proxy.JobsProxy.StartJob(ConnectionDetails, jobDetails, SessionId, true);
                jobResponse.ThrowIfError(Logger);
                if (jobResponse.ExclusiveOperationRunning)
                {
                    // The progress code tells the user what kind of exclusive operation is
                    // blocking the job; any type not listed gets the generic waiting code.
                    switch (jobResponse.ExclusiveOperationType)
                    {
                        case JobOperationType.MaintenanceRetentionReconstruct:
                            ProgressObject.CurrentSubOperationCode = "WAITINGFORAOSRETENTION";
                            break;
                        case JobOperationType.DownloadLannotoHealthMonitor:
                            ProgressObject.CurrentSubOperationCode = "WAITINGFORHEALTHMON";
                            break;
                        default:
                            ProgressObject.CurrentSubOperationCode = "WAITINGFOREXCLUSIVEOP";
                            break;
                    }

                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;
                    ProgressObject.FileTotal = 0;
                    SetProgressObject(ProgressObject);

                    Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Exclusive operation running on server {0} - Waiting for next attempt", jobResponse.ExclusiveOperationType));
                    // A blocking sleep on the controller thread; progress keeps showing the
                    // waiting state during the 30 seconds.
                    Thread.Sleep(TimeSpan.FromSeconds(30));
                }
            }
            while (jobResponse.ExclusiveOperationRunning);

            RemoteJobStarted = true;
            Log(MethodBase.GetCurrentMethod().Name, "Job started");

            // Keep-alive starts only once the job is running, so the first heartbeat goes out 20
            // seconds after StartJob succeeds.
            SessionKeepAliveTimer = new Timer(20000) { Enabled = false };
            SessionKeepAliveTimer.Elapsed += SessionKeepAliveElapsedEvent;
            SessionKeepAliveTimer.Start();

            StartBusTransferResponse = Proxy.BusTransferProxy.Start(ConnectionDetails, response.SessionId);
            StartBusTransferResponse.ThrowIfError(Logger);

            // Setup the bus transfer
            Log(MethodBase.GetCurrentMethod().Name, "Bus started");
            // The port the server opened for the bus must equal the data port configured for the
            // location; otherwise the restore stops, with both port numbers in the error.
            if (StartBusTransferResponse.TcpPort != ServerBackupLocation.DataPort)
            {
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Listening data port is {0} which does not match with client configured port {1}", StartBusTransferResponse.TcpPort, ServerBackupLocation.DataPort));
                throw new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_028" + "|^|" + StartBusTransferResponse.TcpPort.ToString() + "|^|" + ServerBackupLocation.DataPort.ToString());
            }
            ClientConnection = new TcpClient(ConnectionDetails.ServerAddress, StartBusTransferResponse.TcpPort);
            var clientStream = ClientConnection.GetStream();
            // Write header frame with authorisation token
            var headerFrame = new TxFrame(Encoding.UTF8.GetBytes(StartBusTransferResponse.AuthorisationToken));
            var headerBytes = headerFrame.RawData;
            clientStream.Write(headerBytes, 0, headerBytes.Length);

            // Setup the Encryption Key from the session encryption key and pass to the Bus that will be doing the encoding
            EncKeyBus = EncryptionKey.Create(EncryptionAlgorithm.AES256_CBC, StartBusTransferResponse.SessionEncryptionKey);
            // The bus key comes from the session encryption key, not from the user's decryption
            // key, and ZeroIv is applied before the Bus receives it.
            EncKeyBus.ZeroIv();

            // The second argument is four times the configured degree of parallelism, so a value
            // of 4 gives 16. The supplied callback always returns null.
            Bus = new OffsiteRestoreBus(clientStream, DedupConfigProvider.DegreeOfParallelism * 4, EncKeyBus, () => null, Logger);

            // Send Restore Instruction
            var restoreResponse = Proxy.JobsProxy.SendInstruction(ConnectionDetails, new Instruction(InstructionType.Restore, null), SessionId);
            restoreResponse.ThrowIfError(Logger);

            // Deserialize Restore Result
            RestoreData = JsonSerializer.Deserialize<RestoreData>(restoreResponse.InstructionResponseJsonPayload);
            Log(MethodBase.GetCurrentMethod().Name, "Restore data retrieved from server");
        }

        /// <summary>
        /// Does remote cleanup only if a session was opened, meaning connection details and a
        /// session id exist. The timer is disposed first so no heartbeat overlaps the closing
        /// calls. After a heartbeat failure the result becomes Exception and the result update and
        /// EndJob are skipped; otherwise the final result is sent and the job is ended.
        /// </summary>
        private void ServerFinaliseRestoreOperations(BaseOperationResult returnResult)
        {
            try
            {
                if (ConnectionDetails != null && !String.IsNullOrEmpty(SessionId))
                {
                    SessionKeepAliveTimer?.Dispose();

                    // Finished
                    if (HeartbeatFailed)
                    {
                        returnResult.JobResult = BaseResult.Exception;
                        var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_025"), Job.ID,
                            ErrorMessageOperationType.Other, ErrorMessageSeverity.Critical, false);
                        Log(MethodBase.GetCurrentMethod().Name, "Setting result to failed since heartbeat failed");
                        AddErrorMessage(errorMessage);
                    }
                    else
                    {
                        // Update the task result on the Remote Server
                        if (returnResult != null)
                        {
                            // The whole result is serialized to JSON and sent, so the server
                            // records the same outcome as the controller.
                            var result = new Instruction(InstructionType.UpdateBackupOperationResultOnCompletion, JsonSerializer.Serialize(returnResult, false));
                            Proxy.JobsProxy.SendInstruction(ConnectionDetails, result, SessionId);
                            Log(MethodBase.GetCurrentMethod().Name, string.Format("Update instruction operation instruction sent to server to update result to {0}", returnResult.JobResult));
                        }

                        if (RemoteJobStarted)
                        {
                            // End Job
                            var jobResponse = Proxy.JobsProxy.EndJob(ConnectionDetails, SessionId);
                            jobResponse.ThrowIfError(Logger);
                        }

                        Log(MethodBase.GetCurrentMethod().Name, "Remote job done");
                    }

                    // End Session
                    try
                    {
                        // The session close is attempted after either branch, including after a
                        // heartbeat failure.
                        var r = Proxy.Sessions.EndSession(ConnectionDetails, SessionId);
                        r.ThrowIfError(Logger);
                        Log(MethodBase.GetCurrentMethod().Name, "Session closed");
                    }
                    catch (Exception ex)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Session could not be closed", ex);
                        // Failing to close the session adds only a warning and sets HasWarnings
                        // when a result exists; the job's outcome is kept.
                        if (returnResult != null)
                        {
                            returnResult.HasWarnings = true;
                            var message = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_026"),
                                Job.ID, ErrorMessageOperationType.JobTask, ErrorMessageSeverity.Warning, true);
                            AddErrorMessage(message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Finalise offsite session failed", ex);

                // Any other failure during finalising makes the job an Exception, even if the
                // restore itself succeeded.
                returnResult.JobResult = BaseResult.Exception;
                var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_027", ex), Job.ID,
                    ErrorMessageOperationType.JobTask, ErrorMessageSeverity.Critical, false);
                Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL EXCEPTION: End Remote Session failed:");
                AddErrorMessage(errorMessage);
            }
        }

        /// <summary>
        /// Validates the cloud location and realm selector, then starts the Azure restore through
        /// its logic provider. It keeps the cloud session alive every 20 seconds and builds
        /// RestoreData from the provider's history entry, file list and VM config.
        /// </summary>
        private void AzurePreOffsiteRestoreOperations()
        {
            CloudBackupLocation = OffsiteRestoreParameters.RestoreFromLocation as CloudBackupLocation;
            if (CloudBackupLocation == null)
            {
                throw new InvalidCastException("RestoreFromLocation is not of type CloudBackupLocation");
            }

            Log(MethodBase.GetCurrentMethod().Name, "RestoreFromLocation parsed to CloudBackupLocation");

            if (OffsiteRestoreParameters.RealmSelector == null)
            {
                throw new ArgumentNullException(nameof(OffsiteRestoreParameters.RealmSelector));
            }

            ((OffsiteRestoreRetrospective)Job.OperationRetrospective).UserId = CloudBackupLocation.Credential.ID;
            ((OffsiteRestoreRetrospective)Job.OperationRetrospective).UserName = CloudBackupLocation.Credential.Username;
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Credential: " + CloudBackupLocation.Credential.Username + " set in OperationRetrospective");

            // The location credential's password goes to the logic provider, together with a
            // storage provider for this location and the temporary folder.
            var logicProvider = new AzureSecondaryRestoreLogicProvider(
                CloudBackupLocation.Credential.Password,
                Job,
                ProviderFactory.DedupProvider,
                ProviderFactory.ProfileFolderProvider,
                ProviderFactory.BackupPathProviderV7,
                GetEntityHistoryManagerFactory(),
                TemporaryFolderProvider,
                ProviderFactory.GetCloudStorageProvider(CloudBackupLocation, Logger),
                Logger);

            Log(MethodBase.GetCurrentMethod().Name, "Logic provider initialised");

            logicProvider.StartRestore();

            Log(MethodBase.GetCurrentMethod().Name, "Logic provider started");

            // The session id and AzureSessionStarted are set before the timer starts, so even the
            // first tick renews the session.
            SessionId = logicProvider.AzureSessionId.ToString();
            AzureSessionStarted = true;
            SecondaryRestoreLogicProvider = logicProvider;

            SessionKeepAliveTimer = new Timer(20000) { Enabled = false };
            SessionKeepAliveTimer.Elapsed += AzureSessionKeepAliveElapsedEvent;
            SessionKeepAliveTimer.Start();

            Log(MethodBase.GetCurrentMethod().Name, "Keep alive timer started");

            // RestoreData is filled from the logic provider after StartRestore, so the file list
            // and config reflect the started restore.
            RestoreData = new RestoreData
            {
                BackupHistory = logicProvider.CustomHistoryEntry,
                RestoreFileList = logicProvider.RestoreFileList,
                ConfigFile = logicProvider.VmConfig
            };

            Log(MethodBase.GetCurrentMethod().Name, "Restore data retrieved from cloud");
        }

        /// <summary>
        /// Validates the S3 location and realm selector, picks the realm, builds the realm path
        /// provider and the S3Api over the temporary folder, and starts the S3 restore. Unlike the
        /// Azure path, it starts no keep-alive timer.
        /// </summary>
        private void S3PreOffsiteRestoreOperations()
        {
            S3BackupLocation = OffsiteRestoreParameters.RestoreFromLocation as S3BackupLocation;
            if (S3BackupLocation == null)
            {
                throw new InvalidCastException("RestoreFromLocation is not of type S3BackupLocation");
            }

            Log(MethodBase.GetCurrentMethod().Name, "RestoreFromLocation parsed to S3BackupLocation");

            if (OffsiteRestoreParameters.RealmSelector == null)
            {
                throw new ArgumentNullException(nameof(OffsiteRestoreParameters.RealmSelector));
            }

            s3Client = s3ClientFactory.GetS3Client(S3BackupLocation);

            // One consistency service instance is shared by realm selection and the S3Api.
            var consistentService = new S3NoConsistentService();

            var realmSelect = new S3RealmSelectionProvider(s3Client, consistentService, Logger);

            // The realm is selected using the dedup file-lock short timeout. The realm path
            // provider then combines the selector's DedupServiceId with the chosen realm id.
            var realmId = realmSelect.SelectRealm(OffsiteRestoreParameters.RealmSelector, false, DedupConfigProvider.DedupFileLockShortTimeout);

            var rootPathProvider = new S3RootPathProvider();

            s3RealmPathProvider = rootPathProvider.GetRealmPathProvider(OffsiteRestoreParameters.RealmSelector.DedupServiceId, realmId);

            // The shared S3 API setup runs before the S3Api is constructed.
            S3UtilFunctions.SetupS3Api();

            s3Api = new S3Api(s3Client, consistentService, Logger, s3RealmPathProvider, TemporaryFolderProvider.FolderPath, DedupConfigProvider);

            // S3Abort is passed to the logic provider as its failure callback.
            var logicProvider = new S3SecondaryRestoreLogicProvider(
                Job,
                ProviderFactory.DedupProvider,
                ProviderFactory.ProfileFolderProvider,
                ProviderFactory.BackupPathProviderV7,
                GetEntityHistoryManagerFactory(),
                TemporaryFolderProvider,
                Logger,
                s3Api,
                S3Abort, DedupConfigProvider);

            Log(MethodBase.GetCurrentMethod().Name, "Logic provider initialised");

            logicProvider.StartRestore();

            Log(MethodBase.GetCurrentMethod().Name, "Logic provider started");

            SecondaryRestoreLogicProvider = logicProvider;

            RestoreData = new RestoreData
            {
                BackupHistory = SecondaryRestoreLogicProvider.CustomHistoryEntry,
                RestoreFileList = SecondaryRestoreLogicProvider.RestoreFileList,
                ConfigFile = SecondaryRestoreLogicProvider.VmConfig
            };

            Log(MethodBase.GetCurrentMethod().Name, "Restore data retrieved from S3");
        }

        /// <summary>
        /// Aborts the job, then rethrows the given exception to whoever invoked the callback.
        /// </summary>
        private void S3Abort(Exception ex)
        {
            Abort();
            throw ex;
        }

        /// <summary>
        /// Each call creates a new factory, and the Azure and S3 setups each ask for their own.
        /// </summary>
        private IEntityHistoryManagerFactory GetEntityHistoryManagerFactory()
        {
            return new EntityHistoryManagerFactory(ProviderFactory, null, Logger);
        }

        /// <summary>
        /// Creates the S3 client factory once per controller instance; a later call keeps and
        /// reuses the existing one.
        /// </summary>
        private void InitializeS3ClientFactory()
        {
            MethodBase mb = MethodBase.GetCurrentMethod();

            if (s3ClientFactory == null)
            {
                Logger.Trace(this, mb, "Initializing S3 Client Factory");
                s3ClientFactory = new S3ClientFactory(Logger, DedupConfigProvider);
            }
            else
            {
                Logger.Trace(this, mb, "S3 Client Factory already Initialized.");
            }
        }

        /// <summary>
        /// Ends the S3 restore and turns the result into Exception when HeartbeatFailed is set; in
        /// this class that flag is set only by the two keep-alive handlers. An error while ending
        /// is logged, with S3 metadata for an S3Exception, and makes the result Exception. The
        /// finally block releases the client whenever both the factory and the client exist.
        /// </summary>
        private void S3FinaliseRestoreOperations(BaseOperationResult returnResult)
        {
            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Starting S3 Finalise Restore Operations");

                Log(MethodBase.GetCurrentMethod().Name, "Ending S3 Session");
                // EndRestore is skipped when setup failed before the logic provider was stored.
                SecondaryRestoreLogicProvider?.EndRestore();
                Log(MethodBase.GetCurrentMethod().Name, "S3 Session Ended");

                // Finished
                if (HeartbeatFailed)
                {
                    returnResult.JobResult = BaseResult.Exception;
                    var errorMessage = ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_029"),
                        Job.ID,
                        ErrorMessageOperationType.Other,
                        ErrorMessageSeverity.Critical,
                        false);
                    Log(MethodBase.GetCurrentMethod().Name, "Setting result to failed since heartbeat failed");
                    AddErrorMessage(errorMessage);
                }
            }
            catch (Exception ex)
            {
                var actualException = WrappedException.Unwrap(ex);
                Log(MethodBase.GetCurrentMethod().Name, "Finalise offsite session failed", actualException);

                if (actualException is S3Exception s3exception)
                {
                    Logger.LogExceptionMetaData(this, s3exception, MethodBase.GetCurrentMethod(), "S3 exception meta data");
                }

                returnResult.JobResult = BaseResult.Exception;
                var errorMessage = ErrorMessageHandler.BuildFromException(
                    DateTime.Now,
                    new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_030", actualException),
                    Job.ID,
                    ErrorMessageOperationType.JobTask,
                    ErrorMessageSeverity.Critical,
                    false);

                Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL EXCEPTION: End Remote Session failed:");
                AddErrorMessage(errorMessage);
            }
            finally
            {
                if (s3ClientFactory != null && s3Client != null)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Releasing S3Client");
                    s3ClientFactory.Release(s3Client);
                }
            }

            Log(MethodBase.GetCurrentMethod().Name, "Finished S3 Finalise Restore Operations");
        }

        /// <summary>
        /// Disposes the keep-alive timer only while it is still enabled, ends the Azure restore,
        /// and marks the result failed after a heartbeat failure. A timer stopped by the renewal
        /// handler has Enabled false, so it is not disposed here.
        /// </summary>
        private void AzureFinaliseRestoreOperations(BaseOperationResult returnResult)
        {
            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Starting Azure Finalise Restore Operations");

                // End Session
                if (SessionKeepAliveTimer != null && SessionKeepAliveTimer.Enabled)
                {
                    SessionKeepAliveTimer?.Dispose();
                    Log(MethodBase.GetCurrentMethod().Name, "Keep alive timer stopped");
                }

                Log(MethodBase.GetCurrentMethod().Name, "Ending Azure Session");
                // EndRestore runs even after a failed renewal; its errors are handled by the catch
                // below.
                SecondaryRestoreLogicProvider?.EndRestore();
                Log(MethodBase.GetCurrentMethod().Name, "Azure Session Ended");

                // Finished
                if (HeartbeatFailed)
                {
                    returnResult.JobResult = BaseResult.Exception;
                    var errorMessage = ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_029"),
                        Job.ID,
                        ErrorMessageOperationType.Other,
                        ErrorMessageSeverity.Critical,
                        false);
                    Log(MethodBase.GetCurrentMethod().Name, "Setting result to failed since heartbeat failed");
                    AddErrorMessage(errorMessage);
                }
            }
            catch (Exception ex)
            {
                var actualException = WrappedException.Unwrap(ex);
                Log(MethodBase.GetCurrentMethod().Name, "Finalise offsite session failed", actualException);

                // Cloud exception metadata is logged before the failure is recorded against the
                // result.
                if (actualException is CloudException storageException)
                {
                    Logger.LogExceptionMetaData(this, storageException, MethodBase.GetCurrentMethod(), "Cloud exception meta data");
                }

                returnResult.JobResult = BaseResult.Exception;
                var errorMessage = ErrorMessageHandler.BuildFromException(
                    DateTime.Now,
                    new Exception("ALTERR_BASEOFFSITERESTORECONTROLLER_030", actualException),
                    Job.ID,
                    ErrorMessageOperationType.JobTask,
                    ErrorMessageSeverity.Critical,
                    false);

                Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL EXCEPTION: End Remote Session failed:");
                AddErrorMessage(errorMessage);
            }

            Log(MethodBase.GetCurrentMethod().Name, "Finished Azure Finalise Restore Operations");
        }

        // Heartbeat keep alive method
        private void SessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            // Sends a KeepAlive instruction on each tick. Failures are only counted; on the third,
            // the job is flagged and the Bus is disposed from this timer thread while RestoreFiles
            // may still be using it. The timer is not stopped, so later ticks keep trying.
            try
            {
                var keepAliveResponse = Proxy.JobsProxy.SendInstruction(ConnectionDetails, new Instruction(InstructionType.KeepAlive, null), SessionId);
                keepAliveResponse.ThrowIfError(Logger);
            }
            catch (Exception ex)
            {
                // For example, failures on the ticks at 20, 60 and 140 seconds bring the count to
                // 3 at 140 seconds, even with successful ticks in between.
                FailedHeartbeatsCount++;
                Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Keep Alive number {0} failed - Abort job", FailedHeartbeatsCount), ex);

                if (FailedHeartbeatsCount >= 3)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Max number of heartbeat failures reached");

                    // Set the bool so that at the end of the restore we can change the result
                    HeartbeatFailed = true;

                    Bus?.Dispose();
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Bus disposed");
                }
            }
        }

        private void AzureSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            // Skips a tick while a previous renewal is still running; the flag is reset in finally
            // whether the renewal worked or not.
            if (!KeepAliveInProgress)
            {
                KeepAliveInProgress = true;

                try
                {
                    if (AzureSessionStarted)
                    {
                        ((AzureSecondaryRestoreLogicProvider)SecondaryRestoreLogicProvider)?.RenewCloudSession();
                    }
                }
                catch (Exception ex)
                {
                    // A failed renewal is final: the session is marked as not started, the job is
                    // flagged, the timer is stopped and the job is aborted, so later ticks renew
                    // nothing.
                    Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Azure Renew Session Failed", ex);
                    if (ex is RenvaNor.Contracts.CloudStorage.Errors.CloudException cloudException)
                    {
                        Logger.LogExceptionMetaData(this, cloudException, MethodBase.GetCurrentMethod(), "Cloud exception meta data");
                    }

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
        /// Returns the data source that RestoreFiles reads from, chosen by location type, and
        /// creates a new instance on each call. The matching setup must already have run, because
        /// the result uses Bus, the Azure provider and SessionId, or s3Api, plus RestoreDescriptor
        /// and Telemetry on the cloud paths.
        /// </summary>
        protected ISecondaryTargetRestoreProvider GetSecondaryTargetRestoreProvider()
        {
            switch (OffsiteRestoreParameters.RestoreFromLocation.LocationType)
            {
                case LocationType.RemoteServer:
                    return new RemoteSecondaryClientRestoreConnector(Bus, Logger);
                case LocationType.AzureCold:
                    // The cast expects the Azure setup to have stored an
                    // AzureSecondaryRestoreLogicProvider, and the Azure session id from that setup
                    // is reused.
                    return new AzureSecondaryTargetRestoreProvider(((AzureSecondaryRestoreLogicProvider)SecondaryRestoreLogicProvider).AzureProvider, SessionId, RestoreDescriptor, Telemetry, DedupConfigProvider, Logger);
                case LocationType.S3:
                    return new S3SecondaryTargetRestoreProvider(s3Api, RestoreDescriptor, Telemetry, DedupConfigProvider, Logger);
                default:
                    throw new NotSupportedException(OffsiteRestoreParameters.RestoreFromLocation.LocationType.ToString());
            }
        }
    }
}
