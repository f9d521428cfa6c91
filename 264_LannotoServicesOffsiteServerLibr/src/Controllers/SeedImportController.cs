/*
 * Copies the newest successful backup of one virtual machine from a seed backup location into a
 * destination backup location, as a milestone backup. StartDoWork runs the steps in a fixed order:
 * it creates a temporary folder with Source and Target working folders, then calls
 * InitialiseParameters, InitialiseLocations, PreOffsiteBackupOperations,
 * MainOffsiteBackupOperations and PostOffsiteBackupOperations. The steps pass their state through
 * private fields, so each step needs the ones before it to have run. Errors are not thrown to the
 * caller. They become error messages and a result in _returnResult, which FinaliseOffsiteBackup
 * records through the secondary target logic and EndDoWork returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.Compression;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Seeding;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Providers.Controllers.Common.OffsiteProviders;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Services.OffsiteServer.Library.Factories;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Operations;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Extensions;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using SblBackupLocation = Lannoto.Store.Contracts.Locations.BackupLocation;
using BaseOperationResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using RealmDetails = Lannoto.Store.Contracts.RealmDetails;
using RealmSelector = Lannoto.Store.Contracts.RealmSelector;
using Lannoto.Common.DataTransfer.Tubes;
using BackupOperationResult = Lannoto.Store.Contracts.Operations.BackupOperationResult;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;
using EntityHistoryManagerFactory = Lannoto.Services.OffsiteServer.Library.Factories.EntityHistoryManagerFactory;
using SnapshotResult = Lannoto.Vmb.SharedContracts.Data.Controllers.SnapshotResult;

namespace Lannoto.Services.OffsiteServer.Library.Controllers
{
    /// <summary>
    /// Controller for one seed import job. Its fields are filled in one after another as
    /// StartDoWork moves through its steps, so a private step must not be called before the steps
    /// that set the fields it reads.
    /// </summary>
    internal class SeedImportController : BaseOperationController
    {
        /// <summary>
        /// Created and started in PreOffsiteBackupOperations. MainOffsiteBackupOperations reads its
        /// history manager, options and encryption key, and FinaliseOffsiteBackup ends its backup.
        /// The innermost finally of StartDoWork disposes it and sets it back to null.
        /// </summary>
        private SecondaryTargetLogicProvider _secondaryTargetLogic;
        /// <summary>
        /// Its folder path holds the Source and Target working folders. StartDoWork disposes it
        /// only when the job succeeds, so after a failure the folder and its files stay on disk.
        /// </summary>
        private IDisposableTemporaryFolderProvider _temporaryFolderProvider;

        /// <summary>
        /// Location that holds the seeded source data. It comes from the job parameters, and
        /// InitialiseParameters gives it a new ID if it has none.
        /// </summary>
        private BackupLocation _seedBackupLocation;
        private BackupLocation _destinationBackupLocation;
        /// <summary>
        /// Parameters taken from the job. SetSourceLocationDetails writes DedupEnabled back into
        /// this object and PreOffsiteBackupOperations writes LatestBackupHistory, so the job's own
        /// parameter object changes during the run.
        /// </summary>
        private OffsiteCopyParameters _seedImportParameters;
        /// <summary>
        /// Newest successful history entry found in the source realm. It supplies the version
        /// timestamp that is copied and the ECHash given to the entity history manager factory.
        /// </summary>
        private BackupHistory _latestBackupHistoryEntry;
        /// <summary>
        /// Entry returned by UpdateBackupHistory after the copy. If that update fails it stays
        /// null, and BuildOperationResult then reports zero files and sizes even for a successful
        /// job.
        /// </summary>
        private BackupHistory _updatedBackupHistoryEntry;
        private string _sourceWorkingDirectory;
        private string _targetWorkingDirectory;
        private SblStoreServiceDetails _storeServiceDetails;
        /// <summary>
        /// Set by every branch of StartDoWork and returned unchanged by EndDoWork.
        /// FinaliseOffsiteBackup can change its JobResult in place.
        /// </summary>
        private BaseOperationResult _returnResult;
        /// <summary>
        /// Always built as a virtual machine identifier from Job.VirtualMachine. The seed location
        /// is queried and restored through this entity, whatever kind of entity Job.Entity is.
        /// </summary>
        private EntityIdentifier _sourceEntity;
        private SblBackupLocation _seedBackupLocationSbl;
        /// <summary>
        /// Realm in the seed location that matches the requested realm id.
        /// PreOffsiteBackupOperations uses it to build the target selector, and
        /// MainOffsiteBackupOperations uses it for the copy.
        /// </summary>
        private RealmDetails _sourceRealmDetails;
        /// <summary>
        /// Selector for the target realm. It is built from the source realm's base selector and is
        /// then changed for the destination.
        /// </summary>
        private RealmSelector _partialTargetRealmSelector;
        private SblBackupLocation _destinationBackupLocationSbl;
        /// <summary>
        /// Obtained once in the constructor. Every session, enumerator and query in this controller
        /// is opened through it.
        /// </summary>
        private readonly Inception _inception;

        /// <summary>
        /// Looked up from optionsManager on every access rather than cached.
        /// MainOffsiteBackupOperations uses it to resolve read concurrency for the seed location.
        /// </summary>
        private IConcurrencyOptionsResolver _concurrencyOptionsResolver =>
            optionsManager.GetOption<IConcurrencyOptionsResolver>();

        private ITubeControllerOptions _tubeControllerOptions =>
            optionsManager.GetOption<ITubeControllerOptions>();

        /// <summary>
        /// Valid only after InitialiseParameters has set _seedImportParameters, because reading it
        /// earlier dereferences null.
        /// </summary>
        private Guid SourceRealmId => _seedImportParameters.RealmId;

        private EntityIdentifier TargetEntity => Job.Entity;

        /// <summary>
        /// Filled in by the finally block around the copy in MainOffsiteBackupOperations and copied
        /// into every result built afterwards. It is still null if the copy never started or the
        /// backup was already present.
        /// </summary>
        private IList<AffectedEntity> AffectedEntities { get; set; }

        /// <summary>
        /// A single instance shared by the reading SecondaryBackup and the writing target provider,
        /// so both report into the same telemetry.
        /// </summary>
        private readonly Telemetry _telemetry = new Telemetry();
        /// <summary>
        /// Root folder name passed to the location and realm session descriptors. The entity
        /// session descriptor in MainOffsiteBackupOperations repeats the same value as a literal.
        /// </summary>
        private readonly string _rootFolderName = "VMB9";

        public SeedImportController(Job job, IOffsiteServerProviderFactory providerFactory, ILogProvider logProvider) : base(
            job, providerFactory, logProvider)
        {
            Tracer.Trace("Instantiating SeedImportController", this, ".ctor");
            _inception = SblStoreHelper.GetInception();
        }

        /// <summary>
        /// Runs the whole import and never lets an exception escape. Failures are turned into an
        /// error message and a result, cleanup runs in nested finally blocks, and End is called
        /// last.
        /// </summary>
        protected override void StartDoWork()
        {
            ErrorMessage mainErrorMessage = null;
            // Reset so the finally block can tell whether a temporary folder exists before it
            // tries to dispose it.
            _temporaryFolderProvider = null;
            IDisposable traceRegion = null;

            try
            {
                traceRegion = Tracer.Region(
                    "Backup Controller: Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")", this,
                    "StartDoWork");

                StartActiveTime();

                // A job that is already cancelled throws right away. If an abort is pending, the
                // catch reports Aborted. If not, the exception falls through to the generic branch
                // and the job reports Failure with code 003.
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

                // Created before the working folders because both of them sit under its path.
                _temporaryFolderProvider = ProviderFactory
                    .GetIDisposableTempFolderProvider(Logger, "", "");

                Tracer.Info("Using temporary folder: " + _temporaryFolderProvider.FolderPath, this, "StartDoWork");

                _sourceWorkingDirectory = Paths.Combine(_temporaryFolderProvider.FolderPath, "Source");
                if (!FolderOp.Exists(_sourceWorkingDirectory)) FolderOp.Create(_sourceWorkingDirectory);

                _targetWorkingDirectory = Paths.Combine(_temporaryFolderProvider.FolderPath, "Target");
                if (!FolderOp.Exists(_targetWorkingDirectory)) FolderOp.Create(_targetWorkingDirectory);

                // The order matters. InitialiseParameters sets the locations and the progress
                // object, InitialiseLocations finds the source realm and its newest history entry,
                // and PreOffsiteBackupOperations needs both of those before it can start the
                // target backup.
                InitialiseParameters();
                InitialiseLocations();

                PreOffsiteBackupOperations();

                MainOffsiteBackupOperations();

                PostOffsiteBackupOperations();

                Tracer.Info("VM " + Job.VmName + " has been successfully backed up", this, "StartDoWork");

                // A run that succeeds can still report warnings, because
                // MainOffsiteBackupOperations sets WarningIcon when the history update fails.
                _returnResult = BuildOperationResult(BaseResult.Success, WarningIcon);
            }
            catch (Exception e)
            {
                // Unwrapped first so that a ControllerException or a cancellation hidden inside a
                // wrapper still reaches its own branch below.
                var nextException = WrappedException.Unwrap(e);

                Tracer.Error("MAIN EXCEPTION IN CONTROLLER", nextException, this, "StartDoWork");

                var controllerException = nextException as ControllerException;

                if (controllerException != null)
                {
                    // Handle ControllerException's
                    mainErrorMessage = controllerException.ErrorMessage;
                    // A ControllerException brings its own error message and result code. Only a
                    // top-level item is added here, and the result is built without the warning
                    // flag.
                    mainErrorMessage.AddTopLevelItem("ALTERR_SEEDIMPORTCONTROLLER_001");
                    _returnResult = BuildOperationResult((BaseResult)controllerException.BaseResult, false);
                }
                else if (nextException is OperationCanceledException && IsAbortPending())
                {
                    mainErrorMessage = ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_SEEDIMPORTCONTROLLER_002"),
                        Job.ID,
                        ErrorMessageOperationType.VMOffsiteBackup,
                        ErrorMessageSeverity.Information,
                        true);
                    _returnResult = BuildOperationResult(BaseResult.Aborted, true);
                }
                else if (nextException is ArgumentException && nextException.Message.Contains("Previous version timestamp must be smaller than backup version time"))
                {
                    mainErrorMessage = ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_SEEDIMPORTCONTROLLER_019", nextException),
                        Job.ID, ErrorMessageOperationType.VMOffsiteBackup, ErrorMessageSeverity.Error);
                    _returnResult = BuildOperationResult(BaseResult.Failure);
                }
                else
                {
                    // Handle all other exceptions
                    mainErrorMessage = ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_SEEDIMPORTCONTROLLER_003", nextException),
                        Job.ID,
                        ErrorMessageOperationType.VMOffsiteBackup,
                        ErrorMessageSeverity.Error);
                    _returnResult = BuildOperationResult(BaseResult.Failure);
                }
            }
            finally
            {
                try
                {
                    // Host and VM identity are stamped onto the message before it is added, with
                    // empty strings in place of nulls.
                    if (mainErrorMessage != null)
                    {
                        mainErrorMessage.HostGuid = Job.HostId ?? "";
                        mainErrorMessage.HostName = Job.HostName ?? "";
                        mainErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        mainErrorMessage.VmName = Job.VmName ?? "";
                        Tracer.Error("MAIN EXCEPTION: Adding main error message object:", this, "StartDoWork");
                        AddErrorMessage(mainErrorMessage);
                    }

                    // Runs for success and failure alike, so the secondary target logic always
                    // receives the final result. It may change a Success result to Failure on this
                    // same object.
                    FinaliseOffsiteBackup(_returnResult, mainErrorMessage);

                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject);

                    // Disposal happens only when the result is Success. Both failed and aborted
                    // runs keep the temporary folder.
                    if (_temporaryFolderProvider != null
                        && _returnResult != null
                        && _returnResult.JobResult ==
                        BaseResult.Success)
                        _temporaryFolderProvider.Dispose();
                }
                catch (Exception postException)
                {
                    // The trace text depends on whether this is the first failure of the run: it
                    // is the main exception when the result was still Success, and an additional
                    // one otherwise.
                    Tracer.Error(
                        _returnResult != null && _returnResult.JobResult == BaseResult.Success
                            ? "MAIN EXCEPTION: Adding error message encountered in finally block:"
                            : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block:",
                        postException,
                        this,
                        "StartDoWork");
                    var errorMessage = ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_SEEDIMPORTCONTROLLER_004", postException),
                        Job.ID,
                        ErrorMessageOperationType.VMOffsiteBackup,
                        ErrorMessageSeverity.Error);
                    AddErrorMessage(errorMessage);

                    if (_returnResult != null && _returnResult.JobResult == BaseResult.Success)
                        // The backup itself was succesful, so set the result to Failed and allow the cleanup attempt to happen again
                        _returnResult = BuildOperationResult(BaseResult.Failure);
                }
                finally
                {
                    // Placed in an inner finally so the trace region is closed and the secondary
                    // logic disposed even if the cleanup above threw.
                    traceRegion?.Dispose();

                    if (_returnResult != null)
                        Tracer.Info("CONTROLLER RESULT = " + _returnResult.JobResult.ToString(),
                            this,
                            "StartDoWork");

                    _secondaryTargetLogic?.Dispose();
                    _secondaryTargetLogic = null;
                }
            }

            Tracer.Info("Exiting DoWork", this, "StartDoWork");
            // Called only after every cleanup step has finished, so the base controller sees the
            // final _returnResult.
            End();
        }

        /// <summary>
        /// Returns whatever StartDoWork stored. It is null if StartDoWork has not run.
        /// </summary>
        protected override BaseOperationResult EndDoWork()
        {
            Tracer.Info("EndDoWork called", this, "EndDoWork");
            return _returnResult;
        }

        /// <summary>
        /// Builds the target realm selector and starts the backup on the destination. The selector
        /// copies the source realm's encryption, entity type, key check value, partition and block
        /// sizes. It changes the compression to None and the installation id to this store
        /// service's id, then converts the selector and puts the job's customer id into its
        /// partition.
        /// </summary>
        private void PreOffsiteBackupOperations()
        {
            Tracer.Info("Starting PreOffsiteBackupOperations", this, "PreOffsiteBackupOperations");

            ProgressObject.CurrentSubOperationCode = "CONNECTING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject);

            Tracer.Info("PreOffsiteBackupOperations Completed", this, "PreOffsiteBackupOperations");

            var baseRealmSelector = _sourceRealmDetails.GetBaseRealmSelector();
            _partialTargetRealmSelector = new RealmSelector(
                baseRealmSelector.EncryptionAlgo,
                CompressionAlgorithm.None,
                baseRealmSelector.EntityType,
                _storeServiceDetails.InstallationId,
                baseRealmSelector.KeyCheckValue,
                baseRealmSelector.EncodedPartition,
                baseRealmSelector.MinBlockSize,
                baseRealmSelector.MaxBlockSize);

            Tracer.Info("Updating realm selector to OBS", this, "PreOffsiteBackupOperations");
            // Converted before the partition is read, so the customer id is written into the
            // partition of the converted selector.
            _partialTargetRealmSelector.UpdateRealmSelectorToAos();

            var partition = _partialTargetRealmSelector.GetDecodedPartition();

            // Only virtual machine and physical machine entities have a customer id here. Any
            // other entity type throws before the target logic is created, and the job fails
            // through the generic branch.
            if (Job.Entity is VirtualMachineIdentifier virtualMachineIdentifier)
                partition.CustomerId = virtualMachineIdentifier.CustomerId;
            else if (Job.Entity is PhysicalMachineIdentifier physicalMachineIdentifier)
                partition.CustomerId = physicalMachineIdentifier.CustomerId;
            else
                throw new NotSupportedException($"{Job.Entity.EntityType} is not yet supported");

            // The partition with the customer id is assigned back through the Partition property
            // so that the selector carries it.
            _partialTargetRealmSelector.Partition = partition;
            Tracer.Trace("Realm selector to OBS updated", _partialTargetRealmSelector, this, "PreOffsiteBackupOperations");

            Tracer.Info(
                $"Destination location is of type {_destinationBackupLocation.LocationType} - Initialising target logic provider",
                this, "PreOffsiteBackupOperations");

            // Keyed with the ECHash of the source's newest successful entry.
            var entityHistoryManagerFactory =
                new EntityHistoryManagerFactory(ProviderFactory, _latestBackupHistoryEntry.ECHash, Logger);

            _seedImportParameters.LatestBackupHistory = _latestBackupHistoryEntry;

            // Permission to reset is granted, but no reset is required or forced and no backup is
            // marked as taken.
            var resetFlag = new ResetFlag
            {
                BackupTaken = false,
                ClusterId = Job.ClusterId,
                VirtualMachineSystemId = Job.VirtualMachineSystemId,
                ForceReset = false,
                ResetPermissionGranted = true,
                ResetRequired = false
            };

            _secondaryTargetLogic = new SecondaryTargetLogicProvider(
                _destinationBackupLocation,
                Job,
                _partialTargetRealmSelector,
                resetFlag,
                _storeServiceDetails,
                _temporaryFolderProvider.FolderPath,
                _inception,
                null,
                ProviderFactory.GetStartFromScratchProvider,
                ProviderFactory.BackupPathProviderV7,
                ProviderFactory.BackupLocationPoolManager,
                ProviderFactory.DriveProvider,
                entityHistoryManagerFactory,
                Cancellation,
                Logger,
                null);

            // Must run before MainOffsiteBackupOperations, which reads BackupHistoryManager,
            // PrevVersionTimestamp, BackupDescriptor, the options and the concurrency config from
            // this provider.
            _secondaryTargetLogic.StartBackup();

            Tracer.Info("Secondary target logic - Start backup completed", this, "PreOffsiteBackupOperations");
        }

        #region Initialisation Methods

        /// <summary>
        /// Checks the job parameters and copies the seed and target locations into fields, in both
        /// the job's form and the store's form. It also publishes the PREPARING progress and loads
        /// the store service details. Any missing piece throws before work starts on a location.
        /// </summary>
        private void InitialiseParameters()
        {
            if (Job.OperationParameters == null)
                throw new ArgumentNullException("Job", "BaseOperationParameters are not set to an instance");

            // Compares exact types, so a subclass of OffsiteCopyParameters is rejected here as
            // well.
            if ((Job.OperationParameters).GetType() != typeof(OffsiteCopyParameters))
                throw new InvalidCastException("BaseOperationParameters are not of type OffsiteCopyParameters");

            _seedImportParameters = Job.OperationParameters as OffsiteCopyParameters;

            if (_seedImportParameters == null)
            {
                Tracer.Error("Parameters are null", this, "InitialiseParameters");
                throw new ArgumentNullException("offsiteCopyParameters");
            }

            if (_seedImportParameters.SeedBackupLocation == null)
            {
                Tracer.Info("Seed backup location is null", this, "InitialiseParameters");
                throw new ArgumentNullException("SeedBackupLocation");
            }

            if (_seedImportParameters.TargetBackupLocation == null)
            {
                Tracer.Info("Target backup location is null", this, "InitialiseParameters");
                throw new ArgumentNullException("TargetBackupLocation");
            }

            _seedBackupLocation = _seedImportParameters.SeedBackupLocation;

            // The ID is filled in before the conversion below, so the store-side location carries
            // the same ID.
            if (_seedBackupLocation.ID == null) _seedBackupLocation.ID = Guid.NewGuid().ToString();

            _seedBackupLocationSbl = _seedImportParameters.SeedBackupLocation.ToSblBackupLocation();
            Tracer.Info("Seed backup location set", _seedBackupLocationSbl, this, "InitialiseParameters");

            _destinationBackupLocation = _seedImportParameters.TargetBackupLocation;
            _destinationBackupLocationSbl = _seedImportParameters.TargetBackupLocation.ToSblBackupLocation();
            Tracer.Info("Destination backup location set", _destinationBackupLocationSbl, this, "InitialiseParameters");

            // A new progress object is created here, and later steps change this same instance.
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "OFFSITEBACKUP",
                CurrentSubOperationCode = "PREPARING"
            };

            SetProgressObject(ProgressObject);

            _storeServiceDetails = ProviderFactory.StoreServiceProvider.GetStoreServiceDetails();
            // Built from the job's virtual machine id and cluster id, not from Job.Entity.
            _sourceEntity = new VirtualMachineIdentifier(Job.VirtualMachine.MachineId, Job.VirtualMachine.ClusterId);

            Tracer.Info("Seed Import Parameters", _seedImportParameters, this, "InitialiseParameters");
        }

        /// <summary>
        /// Publishes the PREPARING state and then resolves everything about the source through
        /// SetSourceLocationDetails.
        /// </summary>
        private void InitialiseLocations()
        {
            Tracer.Info("Initialising locations...", this, "InitialiseLocations");

            ProgressObject.CurrentSubOperationCode = "PREPARING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject);

            Tracer.Info("Encryption Key Prepared", this, "InitialiseLocations");
            SetSourceLocationDetails();
        }

        /// <summary>
        /// Best effort diagnostics. Any error, including a location type that is neither network
        /// nor local, is only logged as a warning and the import goes on.
        /// </summary>
        private void LogSeedBackupLocationFileList()
        {
            try
            {
                string seedLocationPath;

                if (_seedBackupLocation is NetworkBackupLocation networkBackupLocation)
                    seedLocationPath = networkBackupLocation.UncPath;
                else if (_seedBackupLocation is LocalBackupLocation localBackupLocation)
                    seedLocationPath = localBackupLocation.ToString();
                else
                    throw new NotSupportedException(_seedBackupLocation.GetType() + " is not supported");

                ExtendedTrace.DebugLogFileList(seedLocationPath, "Seed location file list");
            }
            catch (Exception e)
            {
                Tracer.Warn("Unable to log seed location file list", e, this, "LogSeedBackupLocationFileList");
            }
        }

        /// <summary>
        /// Prepares the seed location and finds the requested realm under the seeding installation
        /// id. It reads that realm's newest successful history entry for the source entity, then
        /// reads the SeedDetails file to learn whether dedup is on. Finally it marks the previous
        /// timestamps of the entry's files as UTC.
        /// </summary>
        private void SetSourceLocationDetails()
        {
            ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(_seedBackupLocation);
            Tracer.Info("Source backup location prepared", this, "SetSourceLocationDetails");

            LogSeedBackupLocationFileList();

            var locationOperationDescriptor = new LocationOperationDescriptor(
                Guid.Parse(Job.ID),
                Job.StoreAuthToken,
                Job.OperationTimeUtc,
                SessionType.BackupLocationManagement,
                _seedBackupLocationSbl,
                _rootFolderName,
                null,
                true,
                false,
                null);

            // The realm enumerator is used inside the location management session and is disposed
            // before that session, in reverse order of the using statements.
            using (_inception.StartBackupLocationManagementSession(locationOperationDescriptor, Cancellation))
            using (var realmEnumerator = _inception.CreateRealmEnumerationProvider())
            {
                Tracer.Info("Looping through realms...", this, "SetSourceLocationDetails");

                // Looked up under the fixed seeding installation id rather than this store's own
                // installation id.
                _sourceRealmDetails = realmEnumerator.Component.GetRealmDetails(
                    Lannoto.Constants.Controllers.General.SeedingInstallationId, _seedImportParameters.RealmId);

                if (_sourceRealmDetails == null)
                    throw new InvalidOperationException(
                        $"Could not find realm with id {_seedImportParameters.RealmId}");

                Tracer.Info("Found: " + _sourceRealmDetails.RealmId, this, "SetSourceLocationDetails");

                var realmSessionOperationDescriptor = new RealmSessionOperationDescriptor(
                    Guid.Parse(Job.ID),
                    Job.StoreAuthToken,
                    Job.OperationTimeUtc,
                    SessionType.RealmManagement,
                    _seedBackupLocationSbl,
                    _sourceRealmDetails.RealmId,
                    Job.Entity.EntityType,
                    _rootFolderName,
                    null,
                    true,
                    false,
                    null);

                using (_inception.StartRealmManagementSession(realmSessionOperationDescriptor, Cancellation))
                using (var storeQueryOperation = _inception.CreateStoreQueryOperation())
                {
                    // If the entity is missing from the realm, no entry is found and the method
                    // throws code 007 further down.
                    if (storeQueryOperation.Component.EntityExists(_sourceEntity))
                    {
                        var backupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstanceSbl(
                            storeQueryOperation.Component,
                            _sourceEntity,
                            _sourceWorkingDirectory,
                            ProviderFactory.BackupPathProviderV7.BackupDataDbFileName,
                            Cancellation);

                        // Loads the backup history data into the source working folder before the
                        // history is queried.
                        backupHistoryManager.GetOrCreateBackupData(Cancellation, false, true);

                        // Asks for one entry, successful only and sorted newest first, so
                        // FirstOrDefault gives the newest successful version or null.
                        var latestRealmEntry = backupHistoryManager
                            .GetLatestHistoryEntries(1, BaseResult.Success, true, null, Sorting.Descending)
                            .FirstOrDefault();

                        if (latestRealmEntry != null)
                            Tracer.Info(
                                "Latest backup for this realm: " + latestRealmEntry.VersionTimestamp.ToLongDateString() +
                                " " + latestRealmEntry.VersionTimestamp.ToLongTimeString(), this,
                                "SetSourceLocationDetails");

                        // Keeps an entry only if it is newer than the one already held. With the
                        // field null at the start, any entry found is taken. For example, an entry
                        // at 10:00 replaces one at 09:00 but not one at 11:00.
                        if (latestRealmEntry != null &&
                            (_latestBackupHistoryEntry == null ||
                             _latestBackupHistoryEntry.VersionTimestamp.CompareTo(latestRealmEntry.VersionTimestamp) < 0))
                        {
                            _latestBackupHistoryEntry = latestRealmEntry;
                            Tracer.Info($"Setting {_latestBackupHistoryEntry.VersionTimestamp} as latest available", this,
                                "SetSourceLocationDetails");
                        }
                    }
                }
            }

            // With no successful backup in the realm there is nothing to copy, so the job fails
            // with code 007 wrapped in the generic code 003.
            if (_latestBackupHistoryEntry == null)
            {
                Tracer.Error(
                    $"Cannot take an offsite copy since there aren't any recorded successful backups in the primary history of realm {_sourceRealmDetails.RealmId}",
                    this, "SetSourceLocationDetails");
                throw new Exception("ALTERR_SEEDIMPORTCONTROLLER_007");
            }

            // A second realm session on the same realm, opened by the id from the parameters,
            // which the lookup above matched.
            var sourceRealmSessionOperationDescriptor = new RealmSessionOperationDescriptor(
                Guid.Parse(Job.ID),
                Job.StoreAuthToken,
                Job.OperationTimeUtc,
                SessionType.RealmManagement,
                _seedBackupLocationSbl,
                SourceRealmId,
                Job.Entity.EntityType,
                _rootFolderName,
                null,
                true,
                false,
                null);

            using (_inception.StartRealmManagementSession(sourceRealmSessionOperationDescriptor, Cancellation))
            using (var seedQueryOperation = _inception.CreateStoreQueryOperation())
            using (var seedDetailsStream = new MemoryStream())
            {
                // Points the download at the in-memory stream, so the SeedDetails file is never
                // written to disk.
                var customFileDescriptor = new CustomFileDescriptor(
                    ProviderFactory.BackupPathProviderV7.SeedDetails,
                    seedDetailsStream,
                    null,
                    false,
                    true,
                    null,
                    true);

                try
                {
                    seedQueryOperation.Component.DownloadEntityCustomFileFromBackupLocation(_sourceEntity,
                        customFileDescriptor, Cancellation);
                }
                catch (StoreFileNotFoundException ex)
                {
                    Tracer.Error("SeedDetails file does not exist", ex, this, "SetSourceLocationDetails");
                    throw new Exception("ALTERR_SEEDIMPORTCONTROLLER_010");
                }

                // Rewound so that deserialisation reads from the start of the stream, wherever the
                // download left the position.
                seedDetailsStream.Position = 0L;

                var seedDetails = JsonSerializerHelper.DeserializeFromStream<SeedDetails>(seedDetailsStream);
                Tracer.Info("Seed Details: ", seedDetails, this, "SetSourceLocationDetails");

                // MainOffsiteBackupOperations reads this value with .Value, so a SeedDetails file
                // without a dedup value makes the copy throw there.
                _seedImportParameters.DedupEnabled = seedDetails.DedupEnabled;
            }

            // SpecifyKind changes only the Kind and leaves the ticks alone. For example, 10:00
            // Unspecified becomes 10:00 Utc with no shift in time.
            foreach (var backupFile in _latestBackupHistoryEntry.Files)
            {
                if (backupFile.PreviousTimestamp.HasValue)
                    backupFile.PreviousTimestamp =
                        DateTime.SpecifyKind(backupFile.PreviousTimestamp.Value, DateTimeKind.Utc);
            }

            Tracer.Info(
                $"Realm ID {_sourceRealmDetails.RealmId} with latest local version: {_latestBackupHistoryEntry.VersionTimestamp}",
                this, "SetSourceLocationDetails");
        }

        #endregion

        #region Initiate Backup Methods

        /// <summary>
        /// Reads the chosen version from the seed location through a restore session and writes it
        /// to the destination through a backup session. A SecondaryBackup streams the data into a
        /// LocalSecondaryTargetBackupProvider. The destination's history is then updated either
        /// from the copy statistics or, if the backup was already there, from the previous data.
        /// </summary>
        private void MainOffsiteBackupOperations()
        {
            Tracer.Info("Starting MainOffsiteBackupOperations", this, "MainOffsiteBackupOperations");

            // Abort is allowed only during the copy itself. It is turned off again once the copy
            // and the history update are done.
            ProgressObject.ShowMarquee = false;
            ProgressObject.AllowAbort = true;
            SetProgressObject(ProgressObject);

            // Built from the source's newest version timestamp. Its BackupTimestamp is then used
            // by both the backup and the restore descriptors so that both sides refer to the same
            // version.
            var backupDescriptor =
                new BackupDescriptor(
                    _destinationBackupLocation,
                    SourceRealmId,
                    _latestBackupHistoryEntry.VersionTimestamp,
                    Job.CustomerId,
                    Job.ClusterId,
                    Job.VirtualMachineSystemId,
                    _targetWorkingDirectory,
                    null,
                    Logger,
                    JobOperationType.VMOffsiteBackup)
                {
                    CdpBackupType = CdpBackupType.Milestone
                };

            // Always a milestone backup. The dedup flag comes from the seed's SeedDetails file,
            // and the history manager and previous timestamp come from the started target logic.
            var backupOperationDescriptor = new BackupOperationDescriptor(
                CdpBackupType.Milestone,
                backupDescriptor.BackupTimestamp,
                _seedImportParameters.DedupEnabled.Value,
                true,
                false,
                _secondaryTargetLogic.BackupHistoryManager,
                _secondaryTargetLogic.PrevVersionTimestamp);
            Tracer.Info(nameof(backupDescriptor), backupDescriptor, this, nameof(MainOffsiteBackupOperations));

            var restoreOperationDescriptor = new RestoreOperationDescriptor(
                Guid.Parse(Job.ID),
                Job.StoreAuthToken,
                Job.OperationTimeUtc,
                _sourceEntity,
                backupDescriptor.BackupTimestamp,
                true,
                null);

            // Opens the entity session on the seed location. The encryption key comes from the
            // secondary target logic's descriptor.
            var operationDescriptor = new EntitySessionOperationDescriptor(
                restoreOperationDescriptor.JobId,
                Job.StoreAuthToken,
                Job.OperationTimeUtc,
                _seedBackupLocationSbl,
                _seedImportParameters.RealmId,
                _sourceEntity,
                "VMB9",
                SessionType.Restore,
                _secondaryTargetLogic.BackupDescriptor.EncKey.ToCommon(),
                false,
                true,
                null);
            Tracer.Info(nameof(restoreOperationDescriptor), restoreOperationDescriptor, this,
                nameof(MainOffsiteBackupOperations));

            Tracer.Info("Source Data Verification Provider Initialised", this, "MainOffsiteBackupOperations");

            // The sessions are disposed in reverse order: the restore session first and the backup
            // session last.
            using (var backupSessionWrapper = _inception.CreateStoreBackupSession(backupOperationDescriptor))
            using (_inception.StartEntitySession(operationDescriptor, Cancellation))
            using (var abortableSessionContext = _inception.GetAbortableSessionContext())
            using (var restoreSessionWrapper = _inception.CreateStoreRestoreSession(restoreOperationDescriptor))
            {
                var restoreSession = restoreSessionWrapper.Component;
                // Concurrency is resolved for reading from the seed location.
                var concurrencyConfig = _concurrencyOptionsResolver.Resolve(SessionType.Read,
                    _seedBackupLocation.ToSblBackupLocation());

                var secondaryBackup = new SecondaryBackup(
                    restoreSession,
                    _sourceRealmDetails,
                    concurrencyConfig,
                    _tubeControllerOptions,
                    null,
                    _sourceWorkingDirectory,
                    _telemetry);

                var backupSession = backupSessionWrapper.Component;

                Tracer.Info("Initialising Local Secondary Target Provider", this, "MainOffsiteBackupOperations");

                var secondaryTargetBackupProvider = new LocalSecondaryTargetBackupProvider(
                    backupSession,
                    _secondaryTargetLogic.BackupOptions,
                    _secondaryTargetLogic.BackupControllerOptions,
                    _secondaryTargetLogic.TargetConcurrencyConfig,
                    _tubeControllerOptions,
                    _secondaryTargetLogic.RetentionCleanupControllerOptions,
                    backupDescriptor,
                    true,
                    _targetWorkingDirectory,
                    _secondaryTargetLogic.PrevVersionTimestamp,
                    null,
                    Cancellation,
                    ProviderFactory.ProfileFolderProvider,
                    ProviderFactory.GetFreeSpaceProvider(backupDescriptor.Location),
                    _telemetry,
                    0);

                Tracer.Info("Local Secondary Target Provider Initialised", this, "MainOffsiteBackupOperations");

                // Shares the controller's progress object. Events raised during the copy are
                // forwarded by OnProgressEvent until the unsubscribe in the finally block.
                secondaryBackup.Progress = ProgressObject;
                secondaryBackup.ProgressEvent += OnProgressEvent;

                bool secondaryBackupAlreadyFound;
                BackupOperationResult backupOperationResult = null;

                try
                {
                    // Start returning false means the backup already exists at the destination. In
                    // that case the copy is skipped and only the history is updated from the
                    // previous data.
                    secondaryBackupAlreadyFound = !secondaryTargetBackupProvider.Start();

                    if (!secondaryBackupAlreadyFound)
                    {
                        Tracer.Info("Secondary target provider started", this, "MainOffsiteBackupOperations");

                        ControlEvents controlEvents = null;
                        var operationStatus = GroundLayerOperationStatus.Success;

                        try
                        {
                            try
                            {
                                controlEvents = new ControlEvents(this, backupDescriptor.Logger);
                                controlEvents.StateChange += DataTransferProgressEvent;

                                Tracer.Info("Starting VM Copy", this, "MainOffsiteBackupOperations");
                                secondaryBackup.CopyVm(backupDescriptor, secondaryTargetBackupProvider, controlEvents,
                                    abortableSessionContext.Component);

                                Tracer.Info("VM Copied successfully", this, "MainOffsiteBackupOperations");
                            }
                            catch (Exception)
                            {
                                // On failure the backup session is ended here with Failed only if
                                // the provider has not set a result yet. The exception is then
                                // rethrown.
                                operationStatus = GroundLayerOperationStatus.Failed;

                                if (!secondaryTargetBackupProvider.IsResultSet)
                                    backupOperationResult = backupSession.EndBackupSession(operationStatus);

                                throw;
                            }
                        }
                        finally
                        {
                            // Prefers the affected entities from the backup session that was ended
                            // here, and otherwise takes the provider's.
                            AffectedEntities = backupOperationResult != null
                                ? backupOperationResult.AffectedEntities
                                : secondaryTargetBackupProvider.AffectedEntities;

                            if (controlEvents != null)
                            {
                                controlEvents.StateChange -= DataTransferProgressEvent;
                                controlEvents.Dispose();
                            }

                            // The restore session on the seed is always ended, with Success or
                            // Failed depending on the copy.
                            restoreSession.EndRestoreSession(operationStatus);
                        }
                    }
                    else
                    {
                        Tracer.Info("Secondary backup was already found", this, "MainOffsiteBackupOperations");
                    }
                }
                catch (Exception e)
                {
                    Tracer.Error("Failed copying VM",
                        WrappedException.Unwrap(e),
                        this,
                        "MainOffsiteBackupOperations");
                    throw;
                }
                finally
                {
                    // Runs whether the copy succeeded, failed or was skipped, so the handler is
                    // removed and the provider is always ended.
                    secondaryBackup.ProgressEvent -= OnProgressEvent;
                    secondaryTargetBackupProvider.End();
                }

                // A failed history update does not fail the job. It adds an Information message
                // with code 011 and sets the warning flag. _updatedBackupHistoryEntry stays null,
                // so the result's counts become zero.
                try
                {
                    if (!secondaryBackupAlreadyFound)
                    {
                        Tracer.Info("Updating backup data from stats", this, "MainOffsiteBackupOperations");
                        var statistics = secondaryTargetBackupProvider.StatsAllFiles.Values;
                        _updatedBackupHistoryEntry = _secondaryTargetLogic.UpdateBackupHistory(statistics);
                    }
                    else
                    {
                        Tracer.Info("Updating backup data from previous", this, "MainOffsiteBackupOperations");
                        _updatedBackupHistoryEntry = _secondaryTargetLogic.UpdateBackupHistory();
                    }

                    Tracer.Info("Backup data updated", this, "MainOffsiteBackupOperations");
                }
                catch (Exception e)
                {
                    Tracer.Warn("Backup data could not be updated - Add warning", e, this,
                        "MainOffsiteBackupOperations");
                    AddErrorMessage(ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_SEEDIMPORTCONTROLLER_011", e),
                        Job.ID,
                        ErrorMessageOperationType.VMOffsiteBackup,
                        ErrorMessageSeverity.Information));
                    WarningIcon = true;
                }

                ProgressObject.AllowAbort = false;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject);
            }

            Tracer.Info("MainOffsiteBackupOperations Completed", this, "MainOffsiteBackupOperations");
        }

        #endregion

        /// <summary>
        /// Only publishes the COMPLETING progress state and resets FileTotal to zero.
        /// </summary>
        private void PostOffsiteBackupOperations()
        {
            Tracer.Info("Started PostOffsiteBackupOperations", this, "PostOffsiteBackupOperations");

            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;

            SetProgressObject(ProgressObject);

            Tracer.Info("PostOffsiteBackupOperations Completed", this, "PostOffsiteBackupOperations");
        }

        /// <summary>
        /// Ends the secondary target backup with the final result. If that fails, an error with
        /// code 012 is added. A result that was still Success is changed to Failure in place, and
        /// because StartDoWork passes _returnResult itself, the returned result also shows Failure.
        /// </summary>
        private void FinaliseOffsiteBackup(BaseOperationResult localReturnResult,
            ErrorMessage mainErrorMessage = null)
        {
            Tracer.Info("Finalising Seed Import", this, "FinaliseOffsiteBackup");

            try
            {
                Tracer.Info("Finalising secondary target backup", this, "FinaliseOffsiteBackup");
                _secondaryTargetLogic.EndBackup(localReturnResult, mainErrorMessage, null);
            }
            catch (Exception e)
            {
                var errorMessage = ErrorMessageHandler.BuildFromException(
                    DateTime.Now,
                    new Exception("ALTERR_SEEDIMPORTCONTROLLER_012", e),
                    Job.ID,
                    ErrorMessageOperationType.VMOffsiteBackup,
                    ErrorMessageSeverity.Error);
                Tracer.Warn("ADDITIONAL EXCEPTION: Adding extra SetBackupData error message:", e, this,
                    "FinaliseOffsiteBackup");

                AddErrorMessage(errorMessage);

                if (localReturnResult != null && localReturnResult.JobResult == BaseResult.Success)
                {
                    Tracer.Info("Changing result to FAILED", this, "FinaliseOffsiteBackup");
                    // The result already thought to be successful because the backup completed, but wait! We hadn't saved our result / history!
                    localReturnResult.JobResult = BaseResult.Failure;
                }
                else
                    Tracer.Warn(
                        "Result already failed. Ignoring additional error further than to add an additional error message.",
                        this, "FinaliseOffsiteBackup");
            }

            Tracer.Info("Offsite Backup Finalised", this, "FinaliseOffsiteBackup");
        }

        /// <summary>
        /// Stops the active time and builds the result. The file count and sizes are filled only
        /// for Success when an updated history entry exists. For example, a disk file with delta
        /// 100, transmitted 40 and final 500, plus a config file with delta 2, transmitted 1 and
        /// final 3, give 2 files, original 100, treated 40 and total 503.
        /// </summary>
        private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Tracer.Info($"Building seed import result: {result}", this, "BuildOperationResult");

            StopActiveTime();

            var timeEnded = DateTime.Now;

            return new OffsiteCopyOperationResult
            {
                TimeEnded = timeEnded,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)timeEnded.Subtract(Job.OperationTime).TotalSeconds,
                VssResult = SnapshotResult.NotSelected,
                HasWarnings = warningIcon,
                FilesProcessedCount = result == BaseResult.Success && _updatedBackupHistoryEntry != null
                    ? _updatedBackupHistoryEntry.Files.Count()
                    : 0,
                OriginalSizeProcessed = result == BaseResult.Success && _updatedBackupHistoryEntry != null
                    ? _updatedBackupHistoryEntry.Files
                        .Where(file => !SourceFileTypes.IsConfigFile(file.SourceFilePath))
                        .Sum(file => file.DeltaSize)
                    : 0L,
                TreatedSizeProcessed = result == BaseResult.Success && _updatedBackupHistoryEntry != null
                    ? _updatedBackupHistoryEntry.Files
                        .Where(file => !SourceFileTypes.IsConfigFile(file.SourceFilePath))
                        .Sum(file => file.TransmittedSize)
                    : 0L,
                TotalSize = result == BaseResult.Success && _updatedBackupHistoryEntry != null
                    ? _updatedBackupHistoryEntry.Files.Sum(file => file.FinalSize)
                    : 0L,
                AffectedEntities = AffectedEntities
            };
        }

        /// <summary>
        /// Forwards the copy's progress to the controller's progress reporting.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress);
        }

        /// <summary>
        /// Acts only when the new state is Abort and an abort is pending, showing ABORTING with the
        /// marquee on. Every other state change is ignored.
        /// </summary>
        protected void DataTransferProgressEvent(object sender, ControlEventArgs e)
        {
            if (e.NewState == ControlEventArgs.State.Abort && AbortPending)
            {
                ProgressObject.CurrentSubOperationCode = "ABORTING";
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                SetProgressObject(ProgressObject);
            }
        }
    }
}
