/*
 * Runs a verification job that restores one backup version from a store location into throwaway
 * memory streams, so the backup data is read and checked without writing disks anywhere. DoWork
 * drives a fixed order: parameter and config setup, a realm management session, a store query
 * operation, a permission check, then pre-verification (history entry, file list, key check), the
 * restore itself and post-verification. Settings gathered along the way are kept in protected
 * fields that later steps read, so each step assumes the earlier ones have run. DoWork turns the
 * outcome into a BaseOperationResult, attaches any error message and releases the store session
 * wrappers.
 */
namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    using System;
    using Lannoto.Providers.Deduplication.Utils;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Lannoto.Base.Errors;
    using Lannoto.Common.Castle;
    using Lannoto.Common.Encryption;
    using Lannoto.Common.Tracing;
    using ControllerException = Lannoto.Contracts.Data.Controllers.ControllerException;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Interfaces.BackupData;
    using Lannoto.Contracts.Interfaces.Config;
    using Lannoto.Contracts.Interfaces.Config.Repositories;
    using Lannoto.Contracts.Interfaces.Controllers.Helpers;
    using Lannoto.Contracts.Interfaces.DriveSharing;
    using Lannoto.Contracts.Interfaces.Licensing;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.OptionSupport;
    using Lannoto.Contracts.Interfaces.PathBuilders;
    using Lannoto.Providers.Controllers.Helpers;
    using Lannoto.Providers.Deduplication;
    using Lannoto.Providers.Deduplication.Contracts;
    using Lannoto.Providers.Deduplication.Operations;
    using Lannoto.Providers.Deduplication.Stores;
    using Lannoto.Providers.Deduplication.Stores.Contexts;
    using Lannoto.Providers.SblStore;
    using Lannoto.Providers.SblStore.Mappers;
    using Lannoto.Resources.Strings;
    using Lannoto.Store.Contracts;
    using Lannoto.Store.Contracts.Locations;
    using Lannoto.Store.Contracts.OptionSupport;
    using Lannoto.Store.Operation.Genesis;
    using Lannoto.Vmb.SharedContracts.Data.BackupData;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Vmb.SharedContracts.Data.Controllers;
    using Lannoto.Vmb.SharedContracts.Data.Jobs;
    using Lannoto.Vmb.SharedContracts.Data.Licensing;
    using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
    using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
    using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
    using EncryptionKey = Lannoto.Common.Encryption.EncryptionKey;
    using BackupLocation = Lannoto.Store.Contracts.Locations.BackupLocation;
    using ServerBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.ServerBackupLocation;
    using S3BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.S3BackupLocation;
    using NetworkBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation;

    /// <summary>
    /// Extends BaseOperationController, from which Job, ProviderFactory, progress reporting, error
    /// messages, abort checks and the cancellation token source used below are reached; the job
    /// given to the constructor is the one this instance works on.
    /// </summary>
    public class CdpReadOnlySandboxController : BaseOperationController
    {
        /// <summary>
        /// Store entry point obtained once in the constructor; the realm management, entity,
        /// restore and query sessions opened below are all created through it.
        /// </summary>
        protected readonly Inception inception;

        private readonly IDriveSharing driveSharing;

        private const bool SkipCorruption = true;

        /// <summary>
        /// Handed to RestoreVm as its restored-file list; no other member of this class reads it.
        /// </summary>
        private readonly List<string> _restoredFileList = new List<string>();
        /// <summary>
        /// Null until PreVerificationOperations fills it from the backup history;
        /// BuildOperationResult treats null as zero files and zero bytes.
        /// </summary>
        protected List<BackupFile> RestoreFileList;
        /// <summary>
        /// History entry for the requested version; its Label is checked for migrated backups and
        /// its ECHash drives VerifyEncKey.
        /// </summary>
        protected BackupHistory BackupHistoryEntry;
        /// <summary>
        /// Created at the start of DoWork; the history manager and the restore descriptor both use
        /// its folder path, and it is disposed only after a successful run.
        /// </summary>
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider;
        protected IRestoreProvider RestoreProvider;

        protected VerificationParameters VerificationParameters;
        protected IBackupHistoryManager BackupHistoryManager;
        /// <summary>
        /// Comes from the job parameters or from the preloaded config; a null or empty value leaves
        /// EncKey null.
        /// </summary>
        protected string Password;
        protected VerificationPreloadedConfig VerificationPreloadedConfig;
        protected EncryptionKey EncKey;
        protected string CustomerId;
        protected VirtualMachineIdentifier Entity;
        /// <summary>
        /// Both wrappers are created in DoWork and released and nulled by DisposeSbl.
        /// </summary>
        protected IComponentWrapper<IStoreQueryOperation> StoreQueryOperationWrapper;
        protected IComponentWrapper<ISession> RealmSessionWrapper;
        /// <summary>
        /// Set together by SetSblRealmId and needed by every store session descriptor built later.
        /// </summary>
        protected BackupLocation SblBackupLocation;
        protected Guid SblRealmId;

        /// <summary>
        /// Get store concurrency options resolver.
        /// </summary>
        protected IConcurrencyOptionsResolver ConcurrencyOptionsResolver => this.optionsManager.GetOption<IConcurrencyOptionsResolver>();

        /// <summary>
        /// Get the tube controller options.
        /// </summary>
        protected ITubeControllerOptions TubeControllerOptions => this.optionsManager.GetOption<ITubeControllerOptions>();

        /// <summary>
        /// Get the restore controller options.
        /// </summary>
        protected IRestoreControllerOptions RestoreControllerOptions => this.optionsManager.GetOption<IRestoreControllerOptions>();

        /// <summary>
        /// A null drive sharing service fails at once; job, factory and log provider go to the base
        /// constructor.
        /// </summary>
        public CdpReadOnlySandboxController(Job job, Contracts.Interfaces.IProviderFactory providerFactory, IDriveSharing driveSharing, ILogProvider logProvider) : base(job, providerFactory, logProvider)
        {
            this.driveSharing = driveSharing ?? throw new ArgumentNullException(nameof(driveSharing));

            logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), "ctor"), "Instantiating VerificationController");

            this.inception = SblStoreHelper.GetInception();
        }
        /// <summary>
        /// Adds a warning-severity message and raises WarningIcon, which DoWork passes into the
        /// success result as HasWarnings.
        /// </summary>
        protected void AddCorruptionWarning()
        {
            this.AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RESTORECORRUPTION_001"), this.Job.ID, ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Warning));
            this.WarningIcon = true;
        }

        /// <summary>
        /// Reads the realm id from the restore information and maps the verification location to
        /// the store's own BackupLocation type; it must run after any local-to-network conversion
        /// so that the converted location is the one mapped.
        /// </summary>
        private void SetSblRealmId()
        {
            this.SblRealmId = 
                     VerificationParameters.RestoreAdditionalInformation.RealmId;
            this.SblBackupLocation = this.VerificationParameters.VerificationLocation.ToSblBackupLocation();
        }

        /// <summary>
        /// Validates the job parameters and fills the fields every later step relies on: preloaded
        /// config, parameters, entity, customer id, password, prepared location, realm id, key and
        /// restore provider, in that order.
        /// </summary>
        private void InitialiseParameters()
        {
            // A fresh progress object starts with abort and pause off and a marquee, since no
            // measurable work has begun.
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "VERIFICATIONOP",
                CurrentSubOperationCode = "PREPARING"
            };

            SetProgressObject(ProgressObject);

            // When the job has no preloaded config, it is built here from the config store and
            // stored back on the job so later readers see the same object.
            VerificationPreloadedConfig = Job.PreloadedConfig as VerificationPreloadedConfig;

            if (VerificationPreloadedConfig == null)
            {
                Tracer.Info("PreloadedConfig is NULL. Must call GetConfigurationData", this, "InitialiseParameters");
                VerificationPreloadedConfig = GetConfigurationData(Job, ProviderFactory.Config, ProviderFactory.LicensingProvider) as VerificationPreloadedConfig;
                Job.PreloadedConfig = VerificationPreloadedConfig;
            }

            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException(this.Job.GetType().ToString(), "BaseOperationParameters are not not set to an instance");
            }
            // The exact-type comparison rejects subclasses of VerificationParameters as well as
            // other parameter types.
            if (Job.OperationParameters.GetType() != typeof(VerificationParameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type VerificationParameters");
            }
            VerificationParameters = Job.OperationParameters as VerificationParameters;
            if (VerificationParameters == null)
            {
                throw new InvalidCastException("BaseOperationParameters are not of type VerificationParameters");
            }

            // A missing location is reported with an error code for unattended jobs and as a
            // NullReferenceException for any other trigger type.
            if (VerificationParameters.VerificationLocation == null)
            {
                if (Job.TriggerType == TriggerType.Unattended)
                {
                    throw new Exception("ALTERR_VERIFICATIONCONTROLLER_010");
                }

                throw new NullReferenceException("VerificationParameters.RestoreFromLocation");
            }

            // Server, cloud and S3 locations are refused; cloud and S3 share one error code.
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
        
            // Written before the store is touched, so a later failure still leaves the VM and
            // location recorded on the job.
            Job.OperationRetrospective = new VerificationRetrospective
            {
                VirtualMachine = new VirtualMachine
                {
                    ID = Job.VirtualMachineDbId,
                    VirtualMachineSystemId = Job.VirtualMachineSystemId
                },
                VerificationLocation = VerificationParameters.VerificationLocation
            };

            // SpecifyKind relabels the value without shifting it: 10:00 marked Local or
            // Unspecified becomes 10:00 Utc, and this value is later used for the history lookup
            // and both restore descriptors.
            VerificationParameters.VersionTime = DateTime.SpecifyKind(VerificationParameters.VersionTime, DateTimeKind.Utc);

            Entity = Job.VirtualMachine;
            CustomerId = VerificationParameters.CustomerId;
            Tracer.Info("Customer Id: " + CustomerId, this, "InitialiseParameters");
            Tracer.Info("VerificationParameters", VerificationParameters, this, "InitialiseParameters");

            // Parameters supply the password unless they ask for the config key; in that case the
            // preloaded config's key is used.
            if (!VerificationParameters.LoadDecryptionKeyFromConfig)
            {
                Password = VerificationParameters.DecryptionKey;
                Tracer.Info("Password set from parameters", this, "InitialiseParameters");
            }
            else if (VerificationPreloadedConfig != null)
            {
                Password = VerificationPreloadedConfig.EncryptionKey;
                Tracer.Info("Password loaded from config", this, "InitialiseParameters");
            }
            else
            {
                Tracer.Error("Cannot set password from config with a null PreloadedConfig", this, "InitialiseParameters");
                throw new Exception("ALTERR_VERIFICATIONCONTROLLER_007");
            }

            Tracer.Info("Preparing backup location...", this, "InitialiseParameters");

            // Conversion comes before PrepareBackupLocation and SetSblRealmId so both work on the
            // network form of a local location; it reads HostMachine from the preloaded config
            // resolved above.
            this.ConvertLocalSharedLocationsToNetworkLocations();
            ProviderFactory.BackupLocationPoolManager.PrepareBackupLocation(VerificationParameters.VerificationLocation);

            this.SetSblRealmId();

            // InitEncKey reads Password, so it must follow the password selection above.
            this.InitEncKey();

            this.RestoreProvider = ProviderFactory.GetIRestoreProvider();

            Tracer.Info("Exiting ", this, "InitialiseParameters");
        }

        /// <summary>
        /// Derives an AES-256 key from the password together with the DedupPwdPepper constant; with
        /// no password EncKey stays null and the session descriptors later receive null.
        /// </summary>
        private void InitEncKey()
        {
            // SBL handles optional encryption
            if (!string.IsNullOrEmpty(this.Password))
            {
                this.EncKey = EncryptionKey.Create(EncryptionAlgorithm.Aes256, this.Password, Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000);
            }
        }

        /// <summary>
        /// Only a history entry with an ECHash is checked: it then needs a derived key whose key
        /// check value, as a string, equals the stored hash. A missing password or key raises error
        /// 001, a mismatch raises 011, and an entry without ECHash passes whatever the password.
        /// </summary>
        private void VerifyEncKey()
        {
            if (!string.IsNullOrEmpty(this.BackupHistoryEntry.ECHash))
            {
                if (string.IsNullOrEmpty(this.Password) || this.EncKey == null)
                {
                    throw new Exception("ALTERR_VERIFICATIONCONTROLLER_001");
                }

                if (this.BackupHistoryEntry.ECHash != this.EncKey.GenerateKeyCheckValue().ToString())
                {
                    throw new Exception("ALTERR_VERIFICATIONCONTROLLER_011");
                }
            }
        }

        /// <summary>
        /// Opens a realm management session from the location, realm id, entity type and key set by
        /// InitialiseParameters, so it must be called after that method; the wrapper stays in
        /// RealmSessionWrapper until DisposeSbl.
        /// </summary>
        private void InitialiseRealmManagment()
        {
            var sessionOperationDescriptor = new RealmSessionOperationDescriptor(
                                                                                 this.JobId,
                                                                                 this.Job.StoreAuthToken,
                                                                                 this.Job.OperationTimeUtc,
                                                                                 SessionType.RealmManagement,
                                                                                 this.SblBackupLocation,
                                                                                 this.SblRealmId,
                                                                                 this.Entity.EntityType,
                                                                                 "VMB9",
                                                                                 this.EncKey,
                                                                                 false);

            // The controller's cancellation token lets a job abort interrupt session start-up.
            this.RealmSessionWrapper = this.inception.StartRealmManagementSession(sessionOperationDescriptor, this.cancellationTokenSource.Token);
        }

        /// <summary>
        /// Only a LocalBackupLocation is replaced: drive sharing returns a location reachable from
        /// the job's host, flagged as primary and as a restore; any other location type passes
        /// through unchanged.
        /// </summary>
        private void ConvertLocalSharedLocationsToNetworkLocations()
        {
            if (this.VerificationParameters.VerificationLocation is LocalBackupLocation localBackupLocation)
            {
                VerificationParameters.VerificationLocation =
                    this.driveSharing.PerformSharingIfNecessaryAndGetAccessibleLocation(
                        localBackupLocation,
                        this.Job.HostType,
                        this.Job.HostOperatingSystem,
                        this.Job.HostId,
                        this.VerificationPreloadedConfig.HostMachine.HostAddress,
                        isPrimary: true,
                        isRestore: true);

                // The UNC path is logged only when the returned location is a network location.
                if (this.VerificationParameters.VerificationLocation is NetworkBackupLocation networkBackupLocation)
                {
                    Tracer.Info("UncPath: " + networkBackupLocation.UncPath, this, "ConvertLocalSharedLocationsToNetworkLocations");
                }
            }
        }

        /// <summary>
        /// Stops the active timer and measures total duration from the job's operation time to now;
        /// the long casts truncate both durations to whole seconds, e.g. 12.9 s becomes 12.
        /// </summary>
        protected BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Tracer.Info("Building verification result: " + result.ToString(), this, "BuildOperationResult");
            this.StopActiveTime();
            var endTime = DateTime.Now;
            // The file count takes only updated files other than the config file, while both size
            // totals add OriginalSize over every file, config included; with a 1 KB config and two
            // updated 10 GB disks the count is 2 and each total is 20 GB plus 1 KB.
            return new BaseOperationResult
            {
                TimeEnded = endTime,
                TimeStarted = this.Job.OperationTime,
                ActiveDuration = (long)this.ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)endTime.Subtract(this.Job.OperationTime).TotalSeconds,
                HasWarnings = warningIcon,
                FilesProcessedCount = this.RestoreFileList == null ? 0 : this.RestoreFileList.Where(file => { return file.Updated && file.Key != FileAndFolderNames.ConfigPath; }).Count(),
                OriginalSizeProcessed = this.RestoreFileList == null ? 0 : this.RestoreFileList.Sum(file => { return file.OriginalSize; }),
                TreatedSizeProcessed = this.RestoreFileList == null ? 0 : this.RestoreFileList.Sum(file => { return file.OriginalSize; })
            };
        }

        /// <summary>
        /// Depends on StoreQueryOperationWrapper and TemporaryFolderProvider from DoWork and on
        /// VerificationParameters from InitialiseParameters; it builds a history manager over the
        /// temp folder and the backup data database file name, then derives the entry, file list
        /// and key check from it.
        /// </summary>
        protected void PreVerificationOperations()
        {
            Tracer.Info("Pre-verification operations...", this, "PreVerificationOperations");

            this.BackupHistoryManager = ProviderFactory.GetIBackupHistoryManagerInstanceSbl(this.StoreQueryOperationWrapper.Component, this.Entity, this.TemporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProviderV7.BackupDataDbFileName, this.cancellationTokenSource.Token);

            Tracer.Info("Preparing restore data...", this, "PreVerificationOperations");

            ProgressObject.CurrentSubOperationCode = "PREPARING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.Total = 0;
            ProgressObject.Current = 0;
            this.SetProgressObject(ProgressObject);

            // Backup data is fetched or created first, and the entry is then looked up by version
            // timestamp using the UTC-tagged VersionTime.
            this.BackupHistoryManager.GetOrCreateBackupData(this.cancellationTokenSource.Token);
            this.BackupHistoryEntry = this.BackupHistoryManager.GetHistoryEntry(VerificationParameters.VersionTime, Contracts.Data.DataTransfer.TimestampType.VersionTimestamp);
            // Entries labelled V4MIGRATED are refused with a back-compat error before any file
            // list is read.
            if (this.BackupHistoryEntry.Label == "V4MIGRATED")
            {
                throw new Exception("ALTERR_VERIFICATION_BACKCOMP_001");
            }
            // Copied into a new list, so the identifier rewrite and later counting work on this
            // controller's own list.
            this.RestoreFileList = new List<BackupFile>(this.BackupHistoryManager.GetRestoreFileList(this.BackupHistoryEntry));

            // When the option is set, each file gets a new random VHD identifier.
            if (this.RestoreControllerOptions.GenerateNewVhdIdentifier)
            {
                this.RestoreFileList.ForEach(f => f.VHDIdentifier = Guid.NewGuid().ToString());
            }

            // Runs last because it needs the ECHash of the history entry just loaded.
            this.VerifyEncKey();
        }

        /// <summary>
        /// Only switches progress to the completing stage; FileTotal is reset while Total and
        /// Current stay as the restore left them.
        /// </summary>
        protected void PostVerificationOperations()
        {
            Tracer.Info("Post verification operations...", this, "PostVerificationOperations");

            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            this.SetProgressObject(ProgressObject);
        }

        protected void MainVerificationOperations()
        {
            Tracer.Info("Main verification operations...", this, "MainVerificationOperations");

            // An abort requested during preparation stops the job here, before any store session
            // opens.
            CheckControllerAbort();

            Tracer.Info("Starting to process file list...", this, "MainVerificationOperations");
            ProgressObject.CurrentSubOperationCode = "VERIFYING";
            ProgressObject.Current = 0;
            ProgressObject.Total = 0;
            this.SetProgressObject(ProgressObject);

            // Construct restore and target descriptors from restore file list.
            var restoreDescriptor = new RestoreDescriptor(VerificationParameters.VersionTime, this.CustomerId, this.Job.ClusterId, this.Job.VirtualMachineSystemId, this.TemporaryFolderProvider.FolderPath, this.EncKey.ToDedup(), this.Logger);
            var targetDescriptors = new List<ITargetDescriptor>();
            // The config file is left out of the targets, matching how BuildOperationResult counts
            // files; abort is checked again for each file.
            foreach (var file in this.RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
            {
                this.CheckControllerAbort();

                // If we are just testing the integrity with SBL we use empty memory streams as write targets.
                targetDescriptors.Add(new TargetDescriptor(file.SourceFilePath, backupFilename => new MemoryStream(), file.Key));

                // Total is the summed disk capacity, e.g. disks of 40 GB and 60 GB give 100 GB.
                this.ProgressObject.Total += file.OriginalDiskCapacity;
            }

            // Restore progress events replace the controller's progress object through
            // OnProgressEvent.
            var primaryRestore = new PrimaryRestore { Progress = ProgressObject };
            primaryRestore.ProgressEvent += this.OnProgressEvent;
            // With SkipCorruption true we can still fail tests when we run into more than MaximumCorruptedBlocks corrupted blocks during the restore.
            var restoreContext = new RestoreContext(this.RestoreControllerOptions.MaximumCorruptedBlocks, null);
            // Declared outside the try so the finally can detach and dispose it only when
            // construction succeeded.
            ControlEvents controlEventsHandler = null;
            try
            {
                controlEventsHandler = new ControlEvents(this, this.Logger);
                controlEventsHandler.StateChange += this.DataTransferProgressEvent;

                // Abort is allowed and the marquee hidden only while the restore runs; both are
                // reset after it returns.
                this.ProgressObject.AllowAbort = true;
                this.ProgressObject.ShowMarquee = false;
                this.SetProgressObject(this.ProgressObject);

                // The restore is tied to the entity and UTC version time and uses the store
                // service address from the preloaded config.
                var restoreOperationDescriptor = new RestoreOperationDescriptor(
                    this.JobId,
                    this.Job.StoreAuthToken,
                    this.Job.OperationTimeUtc,
                    this.Entity,
                    this.VerificationParameters.VersionTime,
                    true, // Enable data path validation.
                    this.VerificationPreloadedConfig.StoreServiceDetails.Address);

                // Entity session for a restore, built from the same location, realm id and key as
                // the realm management session.
                var sessionOperationDescriptor = new EntitySessionOperationDescriptor(
                                                                                      this.JobId,
                                                                                      this.Job.StoreAuthToken,
                                                                                      this.Job.OperationTimeUtc,
                                                                                      this.SblBackupLocation,
                                                                                      this.SblRealmId,
                                                                                      this.Entity,
                                                                                      "VMB9",
                                                                                      SessionType.Restore,
                                                                                      this.EncKey,
                                                                                      false,
                                                                                      true,
                                                                                      this.VerificationPreloadedConfig.StoreServiceDetails.Address);

                // The entity session stays open for the whole restore and is closed with the
                // restore session when the block ends or throws.
                using (this.inception.StartEntitySession(sessionOperationDescriptor, this.cancellationTokenSource.Token))
                using (var storeRestoreSession = this.inception.CreateStoreRestoreSession(restoreOperationDescriptor))
                {
                    // Concurrency resolved for a restore at this location, the targets, control
                    // events, the store restore session and the corruption-limited context all
                    // feed one RestoreVm call; DeepVerification comes straight from the job
                    // parameters.
                    primaryRestore.RestoreVm(
                                             this.ConcurrencyOptionsResolver.Resolve(SessionType.Restore, this.SblBackupLocation),
                                             this.TubeControllerOptions,
                                             restoreDescriptor,
                                             targetDescriptors.ToArray(),
                                             this._restoredFileList,
                                             controlEventsHandler,
                                             storeRestoreSession.Component,
                                             this.SblBackupLocation,
                                             this.VerificationParameters.DeepVerification,
                                             true,
                                             restoreContext,
                                             restoreSessionStarted: false);
                }

                this.ProgressObject.ShowMarquee = true;
                this.ProgressObject.AllowAbort = false;
                this.SetProgressObject(this.ProgressObject);

            }
            finally
            {
                // Handlers are detached even when the restore throws, so neither the control
                // events nor the restore object keeps calling into this controller.
                if (controlEventsHandler != null)
                {
                    //Remove event handlers
                    controlEventsHandler.StateChange -= this.DataTransferProgressEvent;
                    controlEventsHandler.Dispose();
                }
                primaryRestore.ProgressEvent -= this.OnProgressEvent;
            }
        }

        /// <summary>
        /// Forwards each progress snapshot from the restore to the controller's progress reporting.
        /// </summary>
        private void OnProgressEvent(Object sender, DedupProgressEventArgs args)
        {
            this.SetProgressObject(args.Progress);
        }

        /// <summary>
        /// Exceptions from the main steps are caught and turned into a result and error message
        /// instead of being rethrown; store wrappers are released in the innermost finally.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            ErrorMessage mainErrorMessage = null;
            BaseOperationResult controllerResult = null;
            using (Tracer.Region("Verification Controller. Virtual Machine = " + Job.VirtualMachineSystemId + "  " + Job.VmName + " ", this, "DoWork"))
            {
               try
                {
                    this.StartActiveTime();

                    // A job already cancelled throws at once, so the catch below decides the
                    // result while nothing else has been set up.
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

                    // Created before everything else so the history manager can use it and the
                    // finally block can decide whether to delete it.
                    this.TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger, "", "");
                    Tracer.Info("Using temporary folder: " + this.TemporaryFolderProvider.FolderPath, this, "DoWork");

                    InitialiseParameters();

                    this.InitialiseRealmManagment();

                    // Must exist before AllowOperation and PreVerificationOperations, which both
                    // use its component.
                    this.StoreQueryOperationWrapper = this.inception.CreateStoreQueryOperation();

                    // When the operation is not allowed, the error message from the out parameter
                    // is added in the finally block and the result is Failed.
                    if (!AllowOperation(VerificationPreloadedConfig.HostMachine, null, Entity, VerificationParameters.VerificationLocation, null, this.StoreQueryOperationWrapper.Component, out mainErrorMessage))
                    {
                        controllerResult = BuildOperationResult(BaseResult.Failed);
                    }
                    else
                    {
                        PreVerificationOperations();

                        MainVerificationOperations();

                        PostVerificationOperations();

                        controllerResult = BuildOperationResult(BaseResult.Success, WarningIcon);
                    }
                }
                catch (Exception mainLogicException)
                {
                    var unwrappedMainLogicException = WrappedException.Unwrap(mainLogicException);
                    Tracer.Error("MAIN EXCEPTION IN CONTROLLER", unwrappedMainLogicException, this, "DoWork");

                    // A pending abort takes precedence over the exception type: the result is
                    // Aborted with warnings and a warning message.
                    if (IsAbortPending())
                    {
                        mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VERIFICATIONCONTROLLER_004"), Job.ID, ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Warning, true);
                        controllerResult = BuildOperationResult(BaseResult.Aborted, true);
                    }
                    else if (unwrappedMainLogicException is ControllerException controllerException)
                    {
                        // A ControllerException brings its own message, topped with a
                        // controller-level item, and its own result code.
                        mainErrorMessage = controllerException.ErrorMessage;
                        mainErrorMessage.AddTopLevelItem("ALTERR_VERIFICATIONCONTROLLER_003", ErrorMessageOperationType.Default);
                        controllerResult = BuildOperationResult((BaseResult)controllerException.BaseResult, false);
                    }
                    else
                    {
                        // Any other exception becomes the inner exception of a generic controller
                        // error, and the result is Failed.
                        mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VERIFICATIONCONTROLLER_005", unwrappedMainLogicException), Job.ID, ErrorMessageOperationType.BackupError);
                        controllerResult = BuildOperationResult(BaseResult.Failed, false);
                    }
                }
                finally
                {
                    try
                    {
                        // Host and VM fields are filled in, with empty strings where the job has
                        // no value.
                        if (mainErrorMessage != null)
                        {
                            mainErrorMessage.HostGuid = Job.HostId ?? "";
                            mainErrorMessage.HostName = Job.HostName ?? "";
                            mainErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                            mainErrorMessage.VmName = Job.VmName ?? "";

                            Tracer.Error("MAIN EXCEPTION: Adding main error message object:", mainErrorMessage, this, "DoWork");
                            AddErrorMessage(mainErrorMessage);
                        }

                        // A Failed or Aborted result, or no result at all, leaves the folder on
                        // disk.
                        if (this.TemporaryFolderProvider != null && controllerResult != null && controllerResult.JobResult == BaseResult.Success)
                        {
                            // delete the temp folder unless we had an error
                            this.TemporaryFolderProvider.Dispose();
                        }

                        ProgressObject.CurrentSubOperationCode = "COMPLETED";
                        SetProgressObject(ProgressObject);

                        if (controllerResult != null)
                        {
                            Tracer.Info("CONTROLLER RESULT = " + controllerResult.JobResult.ToString(), this, "DoWork");
                        }
                    }
                    catch (Exception ex2)
                    {
                        // When cleanup itself throws, the log wording depends on whether the job
                        // had succeeded, an extra error message is added, and a success result is
                        // downgraded to Failed.
                        if (controllerResult != null && controllerResult.JobResult == BaseResult.Success)
                        {
                            Tracer.Error("MAIN EXCEPTION: Adding error message encountered in finally block:", ex2, this, "DoWork");
                        }
                        else
                        {
                            Tracer.Error("ADDITIONAL EXCEPTION: Adding error message encountered in finally block:", ex2, this, "DoWork");
                        }

                        var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VERIFICATIONCONTROLLER_009", ex2), Job.ID, ErrorMessageOperationType.BackupError);
                        AddErrorMessage(errorMessage);

                        if (controllerResult != null && controllerResult.JobResult == BaseResult.Success)
                        {
                            controllerResult = BuildOperationResult(BaseResult.Failed, false);
                        }
                    }
                    finally
                    {
                        // Sits in the innermost finally so the store wrappers are released even
                        // when error handling or progress reporting throws.
                        this.DisposeSbl();
                    }
                }
            }

            Tracer.Info("Exiting DoWork", this, "DoWork");
            return controllerResult;
        }

        /// <summary>
        /// The null-conditional calls cover wrappers never created after an early failure, and
        /// nulling them makes a second call do nothing.
        /// </summary>
        private void DisposeSbl()
        {
            this.StoreQueryOperationWrapper?.Dispose();
            this.StoreQueryOperationWrapper = null;
            this.RealmSessionWrapper?.Dispose();
            this.RealmSessionWrapper = null;
        }


        /// <summary>
        /// Get configuration information required for local operations (ie when not using Service).
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(Job job, IConfig config, ILicensing licensingProvider)
        {
            Tracer.Info("Getting Configuration Data", System.Reflection.MethodBase.GetCurrentMethod().Name);

            // The direct cast throws if the job's parameters are not VerificationParameters.
            VerificationParameters parameters = (VerificationParameters)job.OperationParameters;
            var preloaded = new VerificationPreloadedConfig();
            // The config unit of work is disposed whether the method returns or throws.
            using (var configUow = config.GetConfigUow())
            {
                // Master key retrieval sits outside the try below, so a failure there propagates
                // to the caller.
                if (parameters.LoadDecryptionKeyFromConfig)
                {
                    Tracer.Info("Retrieving decryption key from config db", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    preloaded.EncryptionKey = configUow.MasterEncryptionKeys.Get().Key;
                    Tracer.Info("Retrieved master encryption key", System.Reflection.MethodBase.GetCurrentMethod().Name);
                }

                // Failures in the VM, host or license lookups are only logged; fields not yet
                // assigned stay null, e.g. a failing VM lookup leaves HostMachine and
                // LicenseDetails null.
                try
                {
                    var virtualMachine = configUow.VirtualMachines.GetVMIdentifier(job.VirtualMachineDbId);
                    preloaded.HostMachine = configUow.Hosts.GetBase(job.HostId);
                    preloaded.LicenseDetails = configUow.Licenses.Get(virtualMachine.LicenseId);
                    // A licensed record is verified and replaced by the details the licensing
                    // provider returns; null or unlicensed records are kept as read.
                    if (preloaded.LicenseDetails != null && preloaded.LicenseDetails.Edition != LicenseKeyEdition.Unlicensed)
                    {
                        licensingProvider.VerifyLicenseKey(preloaded.LicenseDetails.SignedLicenseKey, preloaded.LicenseDetails.Deactivated,
                                                        preloaded.LicenseDetails.DeactivationDate,
                                                        out LicenseDetails licenseDetails,
                                                        out CannotUseLicenseKeyReason licenseKeyReason);
                        preloaded.LicenseDetails = licenseDetails;
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to get source host license details. For now we will NULL the key only.", ex, null, System.Reflection.MethodBase.GetCurrentMethod().Name);
                }
            }

            return preloaded;
        }

    }
}
