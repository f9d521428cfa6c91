/*
 * Copies one recorded backup version of a virtual machine from a seed backup location to a target
 * backup location. The version is read through a store restore session and written through a store
 * backup session. StartDoWork runs a fixed sequence: it creates the temporary working folders,
 * then calls InitialiseParameters, InitialiseLocations, PreOffsiteBackupOperations and
 * MainOffsiteBackupOperations. These steps pass state to each other through instance fields, so
 * their order matters; for example, the realm details loaded while initialising locations are
 * needed to build the target realm selector. Any failure is turned into an error message and an
 * operation result. The finally block then saves backup data through the target logic, and
 * EndDoWork returns the stored result.
 */
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.Castle;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Controllers.Common.OffsiteProviders;
using Lannoto.Providers.Controllers.Common.SecondaryOperationHelpers;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Services.OffsiteServer.Library.Factories;
using Lannoto.Store.Buses;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Providers.Common.Extensions;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using System;
using System.Linq;
using System.Reflection;
using BaseOperationResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using RealmDetails = Lannoto.Store.Contracts.RealmDetails;
using RealmSelector = Lannoto.Store.Contracts.RealmSelector;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;
using EntityHistoryManagerFactory = Lannoto.Services.OffsiteServer.Library.Factories.EntityHistoryManagerFactory;
using SnapshotResult = Lannoto.Vmb.SharedContracts.Data.Controllers.SnapshotResult;

namespace Lannoto.Services.OffsiteServer.Library.Controllers
{
    /// <summary>
    /// Overrides StartDoWork and EndDoWork of BaseOperationController. StartDoWork does all the
    /// work and stores its outcome in _returnResult, and EndDoWork returns that field as it stands.
    /// </summary>
    internal class ReverseSeedExportController : BaseOperationController
    {
        /// <summary>
        /// Created in StartDoWork after the cancellation check. It is disposed at the end only when
        /// the result is Successful; on any other outcome StartDoWork does not dispose it.
        /// </summary>
        private IDisposableTemporaryFolderProvider _temporaryFolderProvider;
        /// <summary>
        /// Stays null until MainOffsiteBackupOperations creates it, so SaveBackupData and the final
        /// cleanup use null-conditional calls on it. StartDoWork disposes it and sets it back to
        /// null in its innermost finally.
        /// </summary>
        private SecondaryTargetLogicProvider _secondaryTargetLogic;
        private ControlEvents _controlEvents;
        /// <summary>
        /// Set only by InitialiseParameters, after it checks that the job's operation parameters
        /// are exactly this type and that both backup locations are present.
        /// </summary>
        private OffsiteCopyParameters _offsiteCopyParameters;
        /// <summary>
        /// The seed location being read from. After InitialiseParameters it matches
        /// SeedBackupLocation, and it is reported as LocalLocationUsed on the result.
        /// </summary>
        private BackupLocation _sourceBackupLocation;
        /// <summary>
        /// Store form of the source location, converted in SetSourceLocationDetails. It is used by
        /// every session opened against the source.
        /// </summary>
        private Store.Contracts.Locations.BackupLocation _sblSourceBackupLocation;
        /// <summary>
        /// The target location being written to. It is also used to read free disk space for the
        /// result and is reported as OffsiteLocationUsed.
        /// </summary>
        private BackupLocation _destinationBackupLocation;
        /// <summary>
        /// History entry of the version being copied, looked up by ReverseSeedVersionTimestamp. Its
        /// VersionTimestamp becomes the backup timestamp of the whole copy, and its ECHash keys the
        /// entity history manager factory.
        /// </summary>
        private BackupHistory _sourceBackupHistoryEntry;
        /// <summary>
        /// Set only after an upload attempt. BuildOperationResult reads its file list to count
        /// files and sum sizes, so it stays null whenever the flow fails before that point.
        /// </summary>
        private BackupHistory _updatedBackupHistoryEntry;
        private string _sourceWorkingDirectory;
        private string _targetWorkingDirectory;
        /// <summary>
        /// Null until BuildOperationResult is called from MainOffsiteBackupOperations or from the
        /// catch block in StartDoWork. The finally logic in StartDoWork tests it for null before
        /// reading JobResult.
        /// </summary>
        private BaseOperationResult _returnResult;
        /// <summary>
        /// Built in PreOffsiteBackupOperations from the source realm's base selector. It is handed
        /// to SecondaryTargetLogicProvider to describe the realm on the target side.
        /// </summary>
        private RealmSelector _partialTargetRealmSelector;

        #region Properties

        /// <summary>
        /// Resolved from optionsManager on every access rather than cached. Each read therefore
        /// returns whatever the options manager currently holds.
        /// </summary>
        private IConcurrencyOptionsResolver _concurrencyOptionsResolver => optionsManager.GetOption<IConcurrencyOptionsResolver>();

        /// <summary>
        /// Like the property above, this is read anew from optionsManager on each use. It is passed
        /// to both the SecondaryBackup reader and the target backup provider.
        /// </summary>
        private Lannoto.Contracts.Interfaces.OptionSupport.ITubeControllerOptions _tubeControllerOptions => optionsManager.GetOption<Lannoto.Contracts.Interfaces.OptionSupport.ITubeControllerOptions>();

        #endregion Properties

        /// <summary>
        /// Obtained once in the constructor and used as the factory for every store session, query
        /// operation and realm lookup in this controller.
        /// </summary>
        private readonly Inception _inception;
        /// <summary>
        /// Its InstallationId is used both when looking up the source realm and when building the
        /// target realm selector.
        /// </summary>
        private readonly SblStoreServiceDetails _storeServiceDetails;
        /// <summary>
        /// Copied from the parameters in InitialiseParameters. It identifies the realm for the
        /// history query, the realm lookup, the entity session and the backup descriptor.
        /// </summary>
        private Guid sourceRealmId;
        /// <summary>
        /// Loaded by SetSourceRealmDetails. PreOffsiteBackupOperations reads its base selector, and
        /// SecondaryBackup receives it to read the source data.
        /// </summary>
        private RealmDetails _sourceRealmDetails;

        /// <summary>
        /// One instance is shared by the SecondaryBackup reader and the
        /// LocalSecondaryTargetBackupProvider writer, so both sides report into the same telemetry
        /// object.
        /// </summary>
        private readonly Lannoto.Common.DataTransfer.Tubes.Telemetry _telemetry = new Lannoto.Common.DataTransfer.Tubes.Telemetry();

        /// <summary>
        /// Only stores the inception and the store service details; all job-specific setup waits
        /// until StartDoWork.
        /// </summary>
        public ReverseSeedExportController(Vmb.SharedContracts.Data.Jobs.Job job, IOffsiteServerProviderFactory providerFactory, Contracts.Interfaces.Logging.ILogProvider logProvider) : base(job, providerFactory, logProvider)
        {
            Tracer.Info("Instantiating SeedImportController", this, ".ctor");

            _inception = SblStoreHelper.GetInception();
            _storeServiceDetails = ProviderFactory.StoreServiceProvider.GetStoreServiceDetails();
        }

        protected override void StartDoWork()
        {
            ErrorMessage mainErrorMessage = null;
            // Reset so that the success check in the finally block never sees a provider left over
            // from earlier.
            _temporaryFolderProvider = null;

            try
            {
                Tracer.Info("Starting MainOffsiteBackupOperations", this, "StartDoWork");

                // Starts the active-time clock. BuildOperationResult stops it and reports the
                // elapsed seconds as ActiveDuration.
                StartActiveTime();

                // A job cancelled before any work shows a cancelling progress state and throws.
                // The catch block records a Cancelled warning only when an abort is pending;
                // otherwise the exception takes the generic Failed path.
                if (Job.Cancelled)
                {
                    ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "OFFSITEBACKUP",
                        CurrentSubOperationCode = "CANCELLING"
                    };

                    throw new OperationCanceledException();
                }

                // Everything created for this run lives under this temporary folder. It is passed
                // as the working path to the target logic and to the target backup provider.
                _temporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);
                Tracer.Info("Using temporary folder: " + _temporaryFolderProvider.FolderPath, this, "StartDoWork");

                // Holds the source history database, opened by the backup history manager in
                // SetSourceLocationDetails, and the restore working data used by BackupDescriptor
                // and SecondaryBackup.
                _sourceWorkingDirectory = Paths.Combine(_temporaryFolderProvider.FolderPath, "Source");
                if (!FolderOp.Exists(_sourceWorkingDirectory))
                {
                    FolderOp.Create(_sourceWorkingDirectory);
                }

                // Created next to the Source folder under the same temporary root.
                _targetWorkingDirectory = Paths.Combine(_temporaryFolderProvider.FolderPath, "Target");
                if (!FolderOp.Exists(_targetWorkingDirectory))
                {
                    FolderOp.Create(_targetWorkingDirectory);
                }

                // Order is required: parameters set the locations and realm id, locations load the
                // history entry and realm details, and the pre-step builds the target realm
                // selector that the main step passes to the target logic.
                InitialiseParameters();

                InitialiseLocations();

                PreOffsiteBackupOperations();

                MainOffsiteBackupOperations();
            }
            catch (Exception ex)
            {
                // Unwraps the exception first, so that a ControllerException or
                // OperationCanceledException inside a wrapper is still matched by the type checks
                // below.
                var e = WrappedException.Unwrap(ex);

                Tracer.Error("MAIN EXCEPTION IN CONTROLLER", e, this, "StartDoWork");

                // If we already have an error message, that's our main error message (no other error messages will get produced)...
                if (e is ControllerException controllerException)
                {
                    mainErrorMessage = controllerException.ErrorMessage;

                    // Keeps the controller's own error message and adds a top-level item on top of
                    // it. The result uses the BaseResult carried by the exception.
                    mainErrorMessage.AddTopLevelItem("ALTERR_SEEDIMPORTCONTROLLER_001");

                    _returnResult = BuildOperationResult((BaseResult)controllerException.BaseResult);
                }
                else if (e is OperationCanceledException && IsAbortPending())
                {
                    mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SEEDIMPORTCONTROLLER_002"), Job.ID, ErrorMessageOperationType.CloudSeedImport, ErrorMessageSeverity.Warning, true);

                    _returnResult = BuildOperationResult(BaseResult.Cancelled, true);
                }
                else
                {
                    // Any other failure is wrapped with the original exception as its inner
                    // exception, recorded as an error, and produces a Failed result.
                    mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SEEDIMPORTCONTROLLER_003", e), Job.ID, ErrorMessageOperationType.CloudSeedImport, ErrorMessageSeverity.Error);

                    _returnResult = BuildOperationResult(BaseResult.Failed);
                }
            }
            finally
            {
                try
                {
                    // Before the message is added, host and VM identity from the job are stamped
                    // on it, with nulls replaced by empty strings.
                    if (mainErrorMessage != null)
                    {
                        mainErrorMessage.HostGuid = Job.HostId ?? "";
                        mainErrorMessage.HostName = Job.HostName ?? "";
                        mainErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        mainErrorMessage.VmName = Job.VmName ?? "";

                        Tracer.Info("MAIN EXCEPTION: Adding main error message object:", this, "StartDoWork");

                        AddErrorMessage(mainErrorMessage);
                    }

                    // Runs on both success and failure, so the target logic can close the backup
                    // with the final result and error message. It may also downgrade a Successful
                    // result to Failed.
                    SaveBackupData(_returnResult, mainErrorMessage);

                    try
                    {
                        // Only an OffsiteCopyOperationResult has these fields. Reset flags are
                        // cleared, and the source and target locations are recorded on it; a
                        // failure here is only traced.
                        if (_returnResult is OffsiteCopyOperationResult offsiteCopyOperationResult)
                        {
                            offsiteCopyOperationResult.UpdatedResetFlags.Clear();
                            offsiteCopyOperationResult.LocalLocationUsed = _sourceBackupLocation;
                            offsiteCopyOperationResult.OffsiteLocationUsed = _destinationBackupLocation;
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warn("CANNOT BUILD RESET FLAG", ex, this, "StartDoWork");
                    }

                    // ProgressObject is the one built in InitialiseParameters or the cancel path.
                    // The inner catch below also covers the case where it is still unset.
                    ProgressObject.CurrentSubOperationCode = "COMPLETED";

                    SetProgressObject(ProgressObject);

                    // The temporary folder is disposed only on success. After a failed or
                    // cancelled run, or when no result was built, it is not disposed here.
                    if (_temporaryFolderProvider != null && _returnResult != null && _returnResult.JobResult == BaseResult.Successful)
                    {
                        _temporaryFolderProvider.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warn("ADDITIONAL EXCEPTION: Error message encountered in finally block", ex, this, "StartDoWork");
                }
                finally
                {
                    // Closes the logger region in an inner finally, so it runs even when the
                    // result and cleanup steps above throw.
                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Backup Controller");

                    if (_returnResult != null)
                    {
                        Tracer.Info("CONTROLLER RESULT = " + _returnResult.JobResult.ToString(), this, "StartDoWork");
                    }

                    // Disposed only after SaveBackupData has called EndBackup on it, and then
                    // nulled.
                    _secondaryTargetLogic?.Dispose();
                    _secondaryTargetLogic = null;
                }
            }

            Tracer.Info("Exiting DoWork", this, "StartDoWork");

            // Reached after all outcomes, because every exception from the work steps is caught
            // above.
            End(false);
        }


        protected override BaseOperationResult EndDoWork()
        {
            Tracer.Info("EndDoWork called", this, "EndDoWork");

            return _returnResult;
        }

        /// <summary>
        /// Checks the job parameters and copies the seed location, target location and realm id
        /// into fields. It also relabels ReverseSeedVersionTimestamp as UTC without converting it,
        /// so 10:00 stays 10:00. It then starts the PREPARING progress state.
        /// </summary>
        private void InitialiseParameters()
        {
            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException("Job", "BaseOperationParameters are not set to an instance");
            }

            // Compares exact runtime types, so a type derived from OffsiteCopyParameters is also
            // rejected with InvalidCastException.
            if (Job.OperationParameters.GetType() != typeof(OffsiteCopyParameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type OffsiteCopyParameters");
            }

            _offsiteCopyParameters = Job.OperationParameters as OffsiteCopyParameters;

            if (_offsiteCopyParameters == null)
            {
                Tracer.Error("Parameters are null", this, "InitialiseParameters");
                throw new ArgumentNullException("offsiteCopyParameters");
            }

            if (_offsiteCopyParameters.SeedBackupLocation == null)
            {
                Tracer.Error("Seed backup location is null", this, "InitialiseParameters");
                throw new ArgumentNullException("SeedBackupLocation");
            }

            if (_offsiteCopyParameters.TargetBackupLocation == null)
            {
                Tracer.Error("Target backup location is null", this, "InitialiseParameters");
                throw new ArgumentNullException("TargetBackupLocation");
            }

            _sourceBackupLocation = _offsiteCopyParameters.SeedBackupLocation;
            Tracer.Info("Seed backup location set", this, "InitialiseParameters");

            _destinationBackupLocation = _offsiteCopyParameters.TargetBackupLocation;
            Tracer.Info("Destination backup location set", this, "InitialiseParameters");

            sourceRealmId = _offsiteCopyParameters.RealmId;
            Tracer.Info($"Realm Id: {sourceRealmId}", this, "InitialiseParameters");

            // Ensure timestamp is specifically in UTC
            _offsiteCopyParameters.ReverseSeedVersionTimestamp = DateTime.SpecifyKind(_offsiteCopyParameters.ReverseSeedVersionTimestamp, DateTimeKind.Utc);

            // Replaces any progress object from earlier with a fresh one that cannot be aborted or
            // paused while preparing.
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "OFFSITEBACKUP",
                CurrentSubOperationCode = "PREPARING"
            };
            SetProgressObject(ProgressObject);
        }

        private void InitialiseLocations()
        {
            Tracer.Info("Initializing locations...", this, "InitialiseLocations");

            // Sets the PREPARING state again and publishes it before the source location is
            // prepared and queried.
            ProgressObject.CurrentSubOperationCode = "PREPARING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;

            SetProgressObject(ProgressObject);

            // All the source-side lookups happen here. When it returns, _sblSourceBackupLocation,
            // _sourceBackupHistoryEntry and _sourceRealmDetails are all set.
            SetSourceLocationDetails();
        }

        private void PreOffsiteBackupOperations()
        {
            Tracer.Info("Started PreOffsiteBackupOperations", this, "PreOffsiteBackupOperations");

            // SBL stores need an extra bit of manipulation
            var baseRealmSelector = _sourceRealmDetails.GetBaseRealmSelector();
            // Copies the source realm's base selector but replaces the compression with None and
            // uses this store service's InstallationId. Encryption algorithm, key check value,
            // partition and block sizes are kept.
            _partialTargetRealmSelector = new RealmSelector(baseRealmSelector.EncryptionAlgo,
                Common.Compression.CompressionAlgorithm.None,
                baseRealmSelector.EntityType,
                _storeServiceDetails.InstallationId,
                baseRealmSelector.KeyCheckValue, baseRealmSelector.EncodedPartition,
                baseRealmSelector.MinBlockSize,
                baseRealmSelector.MaxBlockSize);

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating realm selector to OBS");
            // Changes the new selector in place, before it reaches SecondaryTargetLogicProvider in
            // MainOffsiteBackupOperations.
            _partialTargetRealmSelector.UpdateRealmSelectorToAos();
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Realm selector to OBS updated");

            // SeedToDisk only affects this trace message in this controller.
            Tracer.Info(_offsiteCopyParameters.SeedToDisk ? "Wan Location = Seed" : "Wan Location = Not Seed", this, "PreOffsiteBackupOperations");

            // Sets the CONNECTING state. Abort stays disabled until the main step switches to data
            // transfer.
            ProgressObject.CurrentSubOperationCode = "CONNECTING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;

            SetProgressObject(ProgressObject);

            Tracer.Info("PreOffsiteBackupOperations Completed", this, "PreOffsiteBackupOperations");
        }

        /// <summary>
        /// Main function that does all the work of a VM Offsite copy
        /// </summary>
        private void MainOffsiteBackupOperations()
        {
            Tracer.Info("Starting MainOffsiteBackupOperations", this, "MainOffsiteBackupOperations");

            // While data is transferring, a real progress bar replaces the marquee and abort
            // becomes possible.
            ProgressObject.ShowMarquee = false;
            ProgressObject.AllowAbort = true;

            SetProgressObject(ProgressObject);

            // Describes the source version to read: the seed location, the realm, the history
            // entry's VersionTimestamp and the Source working folder. It uses the Stable CDP type
            // and the VmOffsiteCopy operation type.
            var backupDescriptor = new BackupDescriptor(
                _sourceBackupLocation,
                sourceRealmId,
                _sourceBackupHistoryEntry.VersionTimestamp,
                Job.CustomerId,
                Job.ClusterId,
                Job.VirtualMachineSystemId,
                _sourceWorkingDirectory,
                null,
                Logger,
                Vmb.SharedContracts.Data.Jobs.JobOperationType.VmOffsiteCopy) { CdpBackupType = CdpBackupType.Stable };

            Tracer.Info("backupDescriptor", backupDescriptor, this, "MainOffsiteBackupOperations");

            // The cast throws if Job.Entity is not a VirtualMachineIdentifier. A fresh identifier
            // is built from its machine and cluster ids for the target logic.
            var existingEntity = (VirtualMachineIdentifier)Job.Entity;
            var entity = new VirtualMachineIdentifier(existingEntity.MachineId, existingEntity.ClusterId);

            // Requires a source session to have been started
            using (SecondaryControllerHelpers.CreateEntitySession(Job, null, _sblSourceBackupLocation, sourceRealmId, _inception, null, SessionType.Restore, Cancellation))
            {
                // The restore session is nested inside the entity session, so it is disposed
                // first. Both are disposed after the work and its finally cleanup have finished.
                using (var restoreSessionProvider = SecondaryControllerHelpers.CreateRestoreSession(Job, backupDescriptor.BackupTimestamp, _inception))
                {
                    IStoreRestoreSession restoreSession = restoreSessionProvider.Component;
                    // Concurrency settings are resolved for a restore session against the source
                    // location.
                    var concurrencyConfig = _concurrencyOptionsResolver.Resolve(SessionType.Restore, _sblSourceBackupLocation);

                    // Reader over the restore session. No target encryption key is given, which
                    // matches the unencrypted target instance passed to the target logic below.
                    var secondaryBackup = new SecondaryBackup(restoreSession, _sourceRealmDetails, concurrencyConfig, _tubeControllerOptions, targetEncryptionKey: null, _sourceWorkingDirectory, _telemetry);

                    try
                    {
                        // Progress and abort events from the data transfer arrive here. They are
                        // unhooked and disposed in the finally block below.
                        _controlEvents = new ControlEvents(this, Logger);
                        _controlEvents.StateChange += DataTransferProgressEvent;

                        Tracer.Info($"Destination location is of type {_destinationBackupLocation.LocationType} - Initializing target logic provider", this, "MainOffsiteBackupOperations");

                        // The factory is keyed with the source entry's ECHash and is used by the
                        // target logic to manage the target's entity history.
                        var entityHistoryManagerFactory = new EntityHistoryManagerFactory(ProviderFactory, _sourceBackupHistoryEntry.ECHash, Logger);

                        // Setting the source entry as LatestBackupHistory on the shared parameters
                        // lets anything that reads the job parameters later see this version.
                        _offsiteCopyParameters.LatestBackupHistory = _sourceBackupHistoryEntry;

                        _secondaryTargetLogic = new SecondaryTargetLogicProvider(
                            _destinationBackupLocation
                            , Job
                            , _partialTargetRealmSelector
                            , new ResetFlag()
                            , _storeServiceDetails
                            , _temporaryFolderProvider.FolderPath
                            , _inception
                            , null, // Target backup instance can never be encrypted
                              ProviderFactory.GetStartFromScratchProvider
                            , ProviderFactory.BackupPathProviderV7
                            , ProviderFactory.BackupLocationPoolManager
                            , ProviderFactory.DriveProvider
                            , entityHistoryManagerFactory
                            , Cancellation
                            , Logger
                            , entity: entity
                        );

                        Tracer.Info("Secondary target logic - Starting backup", this, "MainOffsiteBackupOperations");

                        // Begin backup, retention, stats and inline retention
                        _secondaryTargetLogic.StartBackup();

                        // When the target logic reports that no backup is required, the upload is
                        // skipped and the else branch only traces that the version already exists.
                        if (_secondaryTargetLogic.IsBackupRequired)
                        {
                            Tracer.Info("Secondary target logic - Start backup completed", this, "MainOffsiteBackupOperations");

                            // Dedup in the stats follows the VM's DedupEnabled setting. If the
                            // preloaded config, the VM or its settings are missing, it defaults to
                            // true.
                            var addToBackupStats = (Job.PreloadedConfig as OffsiteCopyPreloadedConfig)?.VirtualMachine?.BackupSettings.DedupEnabled ?? true;

                            // The target backup uses the source version's timestamp as its own
                            // version time, and the target logic's previous version time as its
                            // base.
                            var backupDetails = new Store.Contracts.BackupOperationDescriptor(
                                cdpBackupType: CdpBackupType.Stable,
                                backupVersionTime: backupDescriptor.BackupTimestamp,
                                deduplicationEnabled: addToBackupStats,
                                writeDirectToMapping: true,
                                cdpEnabledOnBackupLocationInPast: false,
                                backupHistoryProvider: _secondaryTargetLogic.BackupHistoryManager,
                                previousBackupVersionTime: _secondaryTargetLogic.PrevVersionTimestamp);

                            // The abortable context is opened before the store backup session and
                            // disposed after it. The upload receives its component so the transfer
                            // can be aborted.
                            using (var abortableSessionContext = _inception.GetAbortableSessionContext())
                            {
                                using (var storeBackupSessionContext = _inception.CreateStoreBackupSession(backupDetails))
                                {
                                    IStoreBackupSession storeBackupSession = storeBackupSessionContext.Component;

                                    // Writer side of the copy. It combines the target session with
                                    // options, concurrency, retention and descriptor data from the
                                    // target logic, plus a free-space provider for the target
                                    // location.
                                    var secondaryTargetBackupProvider = new LocalSecondaryTargetBackupProvider(
                                        storeBackupSession
                                        , _secondaryTargetLogic.BackupOptions
                                        , _secondaryTargetLogic.BackupControllerOptions
                                        , _secondaryTargetLogic.TargetConcurrencyConfig
                                        , _tubeControllerOptions
                                        , _secondaryTargetLogic.RetentionCleanupControllerOptions
                                        , _secondaryTargetLogic.BackupDescriptor
                                        , true
                                        , _temporaryFolderProvider.FolderPath
                                        , _secondaryTargetLogic.PrevVersionTimestamp
                                        , null
                                        , Cancellation
                                        , ProviderFactory.ProfileFolderProvider
                                        , ProviderFactory.GetFreeSpaceProvider(_secondaryTargetLogic.BackupDescriptor.Location)
                                        , _telemetry);
                                    Tracer.Info("Local Secondary Target Provider Initialized", this, "MainOffsiteBackupOperations");

                                    bool success;
                                    // Starts as Successful and becomes InternalError only if the
                                    // upload throws. The finally block uses this value to end the
                                    // restore session.
                                    var endStatus = GroundLayerOperationStatus.Successful;
                                    try
                                    {
                                        success = UploadVm(backupDescriptor, secondaryBackup, secondaryTargetBackupProvider,
                                            abortableSessionContext.Component);
                                    }
                                    catch (Exception)
                                    {
                                        endStatus = GroundLayerOperationStatus.InternalError;
                                        // After a failure, the backup session is ended with
                                        // InternalError only if the provider has not already
                                        // recorded a result, so it is not ended twice. The
                                        // exception is then rethrown.
                                        if (!secondaryTargetBackupProvider.IsResultSet)
                                        {
                                            _ = storeBackupSession.EndBackupSession(endStatus);
                                        }

                                        throw;
                                    }
                                    finally
                                    {
                                        // The restore session is ended whether the upload
                                        // succeeded, returned false or threw.
                                        restoreSession.EndRestoreSession(endStatus);
                                    }

                                    try
                                    {
                                        // A successful upload updates the history from the
                                        // per-file stats. When the upload returns false, the
                                        // history is updated from the previous entry instead.
                                        if (success)
                                        {
                                            Tracer.Info("Updating backup data from stats", this, "MainOffsiteBackupOperations");

                                            var stats = secondaryTargetBackupProvider.StatsAllFiles.Values;
                                            _updatedBackupHistoryEntry = _secondaryTargetLogic.UpdateBackupHistory(stats);
                                        }
                                        else
                                        {
                                            Tracer.Info("Updating backup data from previous", this, "MainOffsiteBackupOperations");
                                            _updatedBackupHistoryEntry = _secondaryTargetLogic.UpdateBackupHistory();
                                        }

                                        Tracer.Info("Backup data updated", this, "MainOffsiteBackupOperations");
                                    }
                                    catch (Exception ex)
                                    {
                                        Tracer.Info("Backup data could not be updated - Add warning", ex, "MainOffsiteBackupOperations");
                                        // Wraps the error so the catch in StartDoWork turns it
                                        // into an error message and a Failed result.
                                        throw new Exception("ALTERR_SEEDIMPORTCONTROLLER_014", ex);
                                    }

                                    // Reached only when the history update succeeded. The
                                    // WarningIcon flag becomes HasWarnings on the result.
                                    _returnResult = BuildOperationResult(BaseResult.Successful, WarningIcon);
                                }
                            }
                        }
                        else
                        {
                            // No result is built on this path, so _returnResult stays null when
                            // StartDoWork reaches its finally block.
                            Tracer.Info($"Backup was already taken, version {backupDescriptor.BackupTimestamp:yyyy'-'MM'-'dd'T'HH':'mm':'ssK}", this, "MainOffsiteBackupOperations");
                        }
                    }
                    finally
                    {
                        // The events object is disposed before its handler is unhooked. The null
                        // check covers an exception thrown before it was created.
                        if (_controlEvents != null)
                        {
                            _controlEvents.Dispose();
                            _controlEvents.StateChange -= DataTransferProgressEvent;
                        }
                    }
                }
            }

            Tracer.Info("MainOffsiteBackupOperations Completed", this, "MainOffsiteBackupOperations");
        }

        /// <summary>
        /// Hooks this controller's progress handler onto the reader only for the length of one
        /// upload. The finally block unhooks it even when the helper throws. The return value is
        /// the helper's success flag, passed through unchanged.
        /// </summary>
        private bool UploadVm(
            BackupDescriptor backupDescriptor,
            SecondaryBackup secondaryBackup,
            ISecondaryTargetBackupProvider secondaryTargetBackupProvider,
            IAbortableSessionContext abortableSession)
        {
            secondaryBackup.Progress = ProgressObject;
            secondaryBackup.ProgressEvent += OnProgressEvent;

            try
            {
                bool success = SecondaryControllerHelpers.UploadVm(backupDescriptor, _controlEvents, abortableSession, secondaryBackup, secondaryTargetBackupProvider);
                return success;
            }
            finally
            {
                secondaryBackup.ProgressEvent -= OnProgressEvent;
            }
        }

        /// <summary>
        /// Opens a backup location management session on the source and keeps it open while the
        /// realm enumeration provider reads the realm details for this installation and realmId.
        /// </summary>
        private void SetSourceRealmDetails(Guid realmId)
        {
            var operation = new LocationOperationDescriptor(
                JobId,
                Job.StoreAuthToken,
                Job.OperationTimeUtc,
                SessionType.BackupLocationManagement,
                _sblSourceBackupLocation,
                "VMB9",
                null,
                true);

            using (_inception.StartBackupLocationManagementSession(operation, Cancellation))
            {
                using (var realmProviderContext = _inception.CreateRealmEnumerationProvider())
                {
                    _sourceRealmDetails = realmProviderContext.Component.GetRealmDetails(_storeServiceDetails.InstallationId, realmId);
                }
            }
        }

        /// <summary>
        /// Prepares the source location and converts it to its store form. It then opens a history
        /// manager for the source realm on the Source working folder and fetches the entry for
        /// ReverseSeedVersionTimestamp. Finally it loads the realm details and marks each file's
        /// PreviousTimestamp as UTC.
        /// </summary>
        private void SetSourceLocationDetails()
        {
            ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(_sourceBackupLocation);

            Tracer.Info(
                $"Source backup location prepared, checking {_offsiteCopyParameters.RealmId}",
                this, "SetSourceLocationDetails");

            _sblSourceBackupLocation = _sourceBackupLocation.ToSblBackupLocation();

            var operationRealmDescriptor = new RealmSessionOperationDescriptor(
                JobId,
                Job.StoreAuthToken,
                Job.OperationTimeUtc,
                SessionType.BackupInformation,
                _sblSourceBackupLocation,
                sourceRealmId,
                EntityIdentifier.EntityTypes.VirtualMachine,
                "VMB9",
                null,
                true);

            using (var queryRealmHelperContext = _inception.CreateStoreQueryOperation(operationRealmDescriptor, Cancellation))
            {
                IStoreQueryOperation queryRealmHelper = queryRealmHelperContext.Component;

                // The history manager reads through the query operation, so it is only used inside
                // this using block.
                IBackupHistoryManager backupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstanceSbl(
                    queryRealmHelper,
                    Job.Entity,
                    _sourceWorkingDirectory,
                    ProviderFactory.BackupPathProviderV7.BackupDataDbFileName,
                    Cancellation);

                backupHistoryManager.GetOrCreateBackupData(Cancellation, false, true);

                // The lookup uses the UTC-labelled ReverseSeedVersionTimestamp as a system version
                // timestamp. A null result is handled just below.
                _sourceBackupHistoryEntry = backupHistoryManager.GetHistoryEntry(_offsiteCopyParameters.ReverseSeedVersionTimestamp, Lannoto.Contracts.Data.DataTransfer.TimestampType.SystemVersion, true);
            }

            // With no matching history entry nothing can be copied, so the run fails before the
            // realm details are read.
            if (_sourceBackupHistoryEntry == null)
            {
                Tracer.Error("Cannot take an offsite copy since there aren't any recorded successful backups in the primary history", this, "SetSourceLocationDetails");
                throw new Exception("ALTERR_SEEDIMPORTCONTROLLER_017");
            }

            SetSourceRealmDetails(sourceRealmId);

            // COMPATIBILITY - timestamp conversion for pre V7.8 legacy backups
            foreach (BackupFile file in _sourceBackupHistoryEntry.Files)
            {
                // Only timestamps that have a value are relabelled; a null PreviousTimestamp stays
                // null.
                if (file.PreviousTimestamp.HasValue)
                {
                    file.PreviousTimestamp = DateTime.SpecifyKind(file.PreviousTimestamp.Value, DateTimeKind.Utc);
                }
            }

            Tracer.Info($"Realm ID {sourceRealmId} with latest local version: {_sourceBackupHistoryEntry.VersionTimestamp}", this, "SetSourceLocationDetails");
        }

        /// <summary>
        /// Stops the active-time clock and builds an OffsiteCopyOperationResult. Durations are
        /// whole seconds, truncated by the long cast: a job started at 10:00:00 and ending at
        /// 10:05:30.9 reports TotalDuration 330. Sizes and counts are filled in only for Successful
        /// results.
        /// </summary>
        private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Tracer.Info("Building seed import result: " + result.ToString(), this, "BuildOperationResult");

            StopActiveTime();

            var nowTime = DateTime.Now;
            var buildResult = new OffsiteCopyOperationResult
            {
                TimeEnded = nowTime,
                TimeStarted = Job.OperationTime,

                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)nowTime.Subtract(Job.OperationTime).TotalSeconds,
                VssResult = SnapshotResult.NotApplicable,
                HasWarnings = warningIcon,
                BackupVersionFormat = Contracts.Mappers.BackupData.BackupVersionFormatMapper.LatestBackupVersionFormat,
            };

            // The source size is filled in only for a successful result, and only when the source
            // entry was found.
            if (result == BaseResult.Successful && _sourceBackupHistoryEntry != null)
            {
                buildResult.TotalVmSourceSize = _sourceBackupHistoryEntry.OriginalSize;
            }

            // Counts every file in the updated entry, including config files. The count is 0 for
            // any non-successful result or when no updated entry exists.
            buildResult.FilesProcessedCount = result == BaseResult.Successful && _updatedBackupHistoryEntry != null ? _updatedBackupHistoryEntry.Files.Count() : 0;

            // Sums DeltaSize over files that are not config files. For example, delta sizes 100
            // and 200 plus a config file of 5 give 300.
            buildResult.OriginalSizeProcessed =
                result == BaseResult.Successful && _updatedBackupHistoryEntry != null
                    ? _updatedBackupHistoryEntry.Files.Where(file => !SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.DeltaSize)
                    : 0;

            // Uses the same filter as above but sums TransmittedSize, so the result shows both the
            // original size and the treated size of the same files.
            buildResult.TreatedSizeProcessed =
                result == BaseResult.Successful && _updatedBackupHistoryEntry != null
                    ? _updatedBackupHistoryEntry.Files.Where(file => !SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.TransmittedSize)
                    : 0;

            // Free space and disk size come from the target location. A failure here is only
            // traced and leaves both fields at their defaults.
            try
            {
                buildResult.DiskFreeSpace = ProviderFactory.DriveProvider.GetFreeSpace(_destinationBackupLocation, out var diskSize);
                buildResult.DiskSize = diskSize;
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed getting disk size / free space", ex, this, "BuildOperationResult");
            }

            // The tracked size of the target location is read only for successful results, and a
            // failure is only traced.
            if (buildResult.JobResult == BaseResult.Successful)
            {
                try
                {
                    buildResult.TotalSize = _secondaryTargetLogic.GetSafeBackupLocationSize();
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed getting BackupLocationTrackedSize", ex, this, "BuildOperationResult");
                }
            }

            return buildResult;
        }

        /// <summary>
        /// Closes the target backup with the final result. If EndBackup throws and the result was
        /// Successful, the result is changed to Failed and an extra error message is added.
        /// Otherwise the failure is only traced. When the target logic was never created, nothing
        /// happens.
        /// </summary>
        private void SaveBackupData(BaseOperationResult operationResult, ErrorMessage mainErrorMessage)
        {
            try
            {
                _secondaryTargetLogic?.EndBackup(operationResult, mainErrorMessage);
            }
            catch (Exception ex)
            {
                ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_SEEDIMPORTCONTROLLER_018", ex), Job.ID, ErrorMessageOperationType.CloudSeedImport, ErrorMessageSeverity.Error);

                Tracer.Error("ADDITIONAL EXCEPTION: Adding extra SetBackupData error message:", this, "SaveBackupData");

                if (operationResult != null && operationResult.JobResult == BaseResult.Successful)
                {
                    Tracer.Error("Changing result to FAILED", this, "SaveBackupData");

                    operationResult.JobResult = BaseResult.Failed;
                    AddErrorMessage(errorMessage);
                }
                else
                {
                    Tracer.Error("Result already failed. Ignoring additional error further than to add an additional error message.", this, "SaveBackupData");
                }
            }
        }

        /* Called by ProgressEvent handler (backup operation) */
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            // Forwards each progress snapshot from the reader as this controller's progress.
            SetProgressObject(args.Progress);
        }

        /* Data transfer events from the destination */
        protected void DataTransferProgressEvent(object sender, ControlEventArgs e)
        {
            // Only an Aborted state while an abort is pending switches the progress to ABORTING.
            // Every other state change is ignored here.
            if (e.NewState == ControlEventArgs.State.Aborted && AbortPending)
            {
                ProgressObject.CurrentSubOperationCode = "ABORTING";
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;

                SetProgressObject(ProgressObject);
            }
        }
    }
}
