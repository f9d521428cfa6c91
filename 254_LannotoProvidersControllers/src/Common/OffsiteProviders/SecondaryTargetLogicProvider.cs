/*
 * Prepares a secondary backup target for an offsite copy job and manages the store session and
 * history bookkeeping around it. Callers first run StartBackupPhase1, which sets up the working
 * folder and job parameters, prepares the location, handles any start-from-scratch condition and
 * selects a realm. They then run StartBackupPhase2, which opens the locking store session and
 * builds the backup data and history entries; StartBackup runs both phases. EndBackup then saves
 * history, may upload a seed file, and closes the session, and Dispose releases the remaining
 * wrappers. Each step reads fields set by earlier ones, such as operationParameters, RealmId and
 * BackupDescriptor, so the order matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Common.Backup;
using Lannoto.Common.Castle;
using Lannoto.Common.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Seeding;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Controllers.Common.SecondaryOperationHelpers;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.OptionSupport;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using Environment = System.Environment;
using EncryptionKey = Lannoto.Common.Encryption.EncryptionKey;
using RealmSelector = Lannoto.Store.Contracts.RealmSelector;
using BaseOperationResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult;

namespace Lannoto.Providers.Controllers.Common.OffsiteProviders
{
    public sealed class SecondaryTargetLogicProvider : IDisposable
    {
        private readonly BackupLocation targetBackupLocation;
        private readonly string temporaryFolderPath;
        private readonly Job job;
        /// <summary>
        /// Cleared in Dispose.
        /// </summary>
        private Inception inception;
        private readonly EntityIdentifier entity;
        private readonly EncryptionKey encryptionKey;
        /// <summary>
        /// Invoked with a freshly built location descriptor each time a start-from-scratch action
        /// or check is needed.
        /// </summary>
        private readonly Func<LocationOperationDescriptor, CancellationToken, IStartFromScratchProvider> getStartFromScratchProviderFunc;
        private readonly IBackupPathProviderV7 backupPathProviderV7;
        private OptionsManager optionsManager;
        private readonly IBackupLocationPoolManager backupLocationPoolManager;
        private readonly IDriveProvider driveProvider;
        private readonly CancellationToken cancellationToken;

        private readonly IEntityHistoryManagerFactory entityHistoryManagerFactory;

        public Guid RealmId { get; private set; }

        public BackupDescriptor BackupDescriptor { get; private set; }

        public string TargetWorkingDirectory { get; private set; }

        public RealmSelector TargetRealmSelector { get; private set; }

        public ICustomFileEntry NewBackupHistoryEntry => EntityHistoryManager.NewBackupHistoryEntry;
        /// <summary>
        /// True only when a reset flag exists and either no backup has been taken yet or a reset
        /// has been permitted. For example, BackupTaken true with permission false gives false, and
        /// that value is passed on by SelectRealm and PrepareBackupData.
        /// </summary>
        public bool FirstBackupOrPermissionGranted => resetFlag != null && (!resetFlag.BackupTaken || resetFlag.ResetPermissionGranted);

        public IBackupOptions BackupOptions => optionsManager.GetOption<IBackupOptions>();

        public IBackupControllerOptions BackupControllerOptions => optionsManager.GetOption<IBackupControllerOptions>();

        public IRetentionCleanupControllerOptions RetentionCleanupControllerOptions => optionsManager.GetOption<IRetentionCleanupControllerOptions>();

        private IConcurrencyConfig _targetConcurrencyConfig;
        /// <summary>
        /// Resolved on first read for a backup session against this target, then cached for the
        /// life of the object.
        /// </summary>
        public IConcurrencyConfig TargetConcurrencyConfig =>
           _targetConcurrencyConfig ??= ConcurrencyOptionsResolver.Resolve(SessionType.Backup, BackupLocationMapper.ToSblBackupLocation(targetBackupLocation));

        private IConcurrencyOptionsResolver ConcurrencyOptionsResolver => optionsManager.GetOption<IConcurrencyOptionsResolver>();

        /// <summary>
        /// Supplies the realm settings that SelectRealm copies into TargetRealmSelector.
        /// </summary>
        private readonly RealmSelector partialTargetRealmSelector;

        private readonly ResetFlag resetFlag;
        private readonly ILogProvider logger;
        private SblStoreServiceDetails storeServiceDetails;
        public Guid StoreServiceInstallationId => storeServiceDetails.InstallationId;

        public SecondaryTargetLogicProvider(BackupLocation targetBackupLocation,
            Job job,
            RealmSelector partialTargetRealmSelector,
            ResetFlag resetFlag,
            SblStoreServiceDetails storeServiceDetails,
            string temporaryFolderPath,
            Inception inception,
            EncryptionKey encryptionKey,
            Func<LocationOperationDescriptor, CancellationToken, IStartFromScratchProvider> getStartFromScratchProviderFunc,
            IBackupPathProviderV7 backupPathProviderV7,
            IBackupLocationPoolManager backupLocationPoolManager,
            IDriveProvider driveProvider,
            IEntityHistoryManagerFactory entityHistoryManagerFactory,
            CancellationToken cancellationToken,
            ILogProvider logger,
            EntityIdentifier entity = null 
            )
        {
            this.logger = logger;
            this.inception = inception;
            // When no entity is passed, the job's own entity is used for every store call.
            this.entity = entity ?? job.Entity;
            this.encryptionKey = encryptionKey;
            this.targetBackupLocation = targetBackupLocation;
            this.partialTargetRealmSelector = partialTargetRealmSelector;
            this.resetFlag = resetFlag;
            this.storeServiceDetails = storeServiceDetails;
            this.job = job;
            this.temporaryFolderPath = temporaryFolderPath;
            this.backupLocationPoolManager = backupLocationPoolManager;
            this.driveProvider = driveProvider;
            this.entityHistoryManagerFactory = entityHistoryManagerFactory;
            this.getStartFromScratchProviderFunc = getStartFromScratchProviderFunc;
            this.backupPathProviderV7 = backupPathProviderV7;
            this.cancellationToken = cancellationToken;
            // All the options properties read through this manager, which Dispose releases.
            optionsManager = new OptionsManager(inception);
        }

        private IEntityHistoryManager _entityHistoryManager;
        /// <summary>
        /// Built on first use from operationParameters, which Initialise sets, so it must not be
        /// reached before StartBackupPhase1 has run Initialise. The same manager is then reused for
        /// the rest of the backup.
        /// </summary>
        private IEntityHistoryManager EntityHistoryManager => _entityHistoryManager ??= entityHistoryManagerFactory.GetEntityHistoryManager(job, operationParameters.LatestBackupHistory);
        
        public IBackupHistoryManager BackupHistoryManager => EntityHistoryManager.BackupHistoryManager;

        public DateTime VersionTimestamp => EntityHistoryManager.VersionTimestamp;
        public DateTime? PrevVersionTimestamp => EntityHistoryManager.PrevVersionTimestamp;

        public void StartBackup()
        {
            StartBackupPhase1();
            StartBackupPhase2();
        }

        /// <summary>
        /// The start-from-scratch check runs once before realm selection and once after it, each
        /// time with its own reason value.
        /// </summary>
        public void StartBackupPhase1()
        {
            Initialise();
            PrepareBackupLocation();
            HandleStartFromScratch();
            SelectRealm();
            // Raise exception if reset has been detected after the second time in the same step.
            CheckStartFromScratch(ResetBackupReason.ResetReasonSecondAccessCheck);
        }

        private IComponentWrapper<IStoreQueryOperation> storeQueryOperationWrapper;
        /// <summary>
        /// Usable only while the locking session is open; outside that window it throws. The query
        /// wrapper is created once and kept even after the session is stopped, until Dispose.
        /// </summary>
        private IStoreQueryOperation StoreQueryOperation
        {
            get
            {
                if (backupSessionWrapper == null)
                {
                    throw new InvalidOperationException("Backup session not started");
                }
                storeQueryOperationWrapper ??= inception.CreateStoreQueryOperation();
                return storeQueryOperationWrapper.Component;
            }
        }

        public void StartBackupPhase2()
        {
            // Must come before PrepareBackupData, which queries the store through
            // StoreQueryOperation and so needs this session.
            StartLockingLocalBackupSession();
            PrepareBackupData();
            EntityHistoryManager.GetPreviousHistoryEntry();
            EntityHistoryManager.BuildInProgressEntry();
            EntityHistoryManager.CheckEncryptionKeyHash();
        }

        private IComponentWrapper<ISession> backupSessionWrapper;
        /// <summary>
        /// Throws if a session is already open, so phase 2 cannot run twice without EndBackup in
        /// between. It reads BackupDescriptor and RealmId from SelectRealm, so phase 1 must have
        /// run first.
        /// </summary>
        private void StartLockingLocalBackupSession()
        {
            Tracer.Info("Starting local backup session locking", this, nameof(StartLockingLocalBackupSession));
            if (backupSessionWrapper != null)
            {
                throw new InvalidOperationException("Backup session already started");
            }
            //Start the backup session as we are going to retrieve the backup location map which depends on it
            backupSessionWrapper = SecondaryControllerHelpers.CreateEntitySession(job, BackupDescriptor.EncKey.ToCommon(),
                BackupLocationMapper.ToSblBackupLocation(targetBackupLocation), RealmId, inception,
                storeServiceDetails.Address, SessionType.Backup, cancellationToken, entity);
        }

        private void StopLockingLocalBackupSession()
        {
            Tracer.Info("Stopping local backup session locking", this, nameof(StopLockingLocalBackupSession));
            backupSessionWrapper?.Dispose();
            backupSessionWrapper = null;
        }

        /// <summary>
        /// Returns true when there is no previous version, or when the descriptor's timestamp
        /// differs from it. Equal timestamps return false.
        /// </summary>
        public bool IsBackupRequired
        {
            get
            {
                if (PrevVersionTimestamp.HasValue) return BackupDescriptor.BackupTimestamp != PrevVersionTimestamp.Value;
                return true;
            }
        }

        public BackupHistory UpdateBackupHistory()
        {
            return EntityHistoryManager.UpdateBackupHistory(BackupDescriptor.BackupTimestamp);
        }

        // Note: used by FRF, we need backup statistics 
        public BackupHistory UpdateBackupHistory(ICollection<BackupStatistics> backupStatistics)
        {
            return EntityHistoryManager.UpdateBackupHistory(backupStatistics);
        }


        /// <summary>
        /// Initializes the backup controller using the contract passed to it
        /// </summary>
        private void Initialise()
        {
            Tracer.Info("Initializing", this, "Initialise");
            // Working files go into a Target subfolder of the temporary folder, which is created
            // if it does not exist.
            TargetWorkingDirectory = Paths.Combine(temporaryFolderPath, "Target");

            if (!FolderOp.Exists(TargetWorkingDirectory))
            {
                FolderOp.Create(TargetWorkingDirectory);
                Tracer.Info("Created target temp folder at " + TargetWorkingDirectory, this, "Initialise");
            }

            // A null value and a value of another type both give null here, and either one stops
            // the backup with an exception.
            operationParameters = job.OperationParameters as OffsiteCopyParameters;
            if (operationParameters == null)
            {
                throw new NullReferenceException("Missing operation parameters");
            }
            Tracer.Info("Initialize completed", this, "Initialise");
        }

        private void PrepareBackupLocation()
        {
            Tracer.Info("Preparing backup location...", this, "PrepareBackupLocation");
            backupLocationPoolManager.PrepareBackupLocation(targetBackupLocation);
            Tracer.Info("Location prepared...", this, "PrepareBackupLocation");
        }

        private OffsiteCopyParameters operationParameters;

        private void HandleStartFromScratch()
        {
            PerformStartFromScratchIfRequired();
            CheckStartFromScratch(ResetBackupReason.ResetReasonFirstAccessCheck);
        }

        private void PerformStartFromScratchIfRequired()
        {
            // A reset is performed only when permission is granted and the job carries a
            // corruption detail with a known reason. Otherwise nothing happens.
            if (resetFlag.ResetPermissionGranted
                && operationParameters.ResetCorruptionDetail != null && operationParameters.ResetCorruptionDetail.Reason != ResetBackupReason.Unknown)
            {
                getStartFromScratchProviderFunc.Invoke(GetLocationOperationDescriptor(), cancellationToken)
                    .StartFromScratch(operationParameters.ResetCorruptionDetail);
            }
        }

        private void CheckStartFromScratch(ResetBackupReason reason)
        {
            // A check is made only when a backup already exists and no reset permission was given,
            // which for a non-null flag is exactly when FirstBackupOrPermissionGranted is false.
            // The reason passed tells the provider which of the two checks is running.
            if (!resetFlag.ResetPermissionGranted && resetFlag.BackupTaken)
            {
                getStartFromScratchProviderFunc.Invoke(GetLocationOperationDescriptor(), cancellationToken)
                    .CheckSFS(new StartFromScratchStatusParameters
                    {
                        RealmId = RealmId,
                        Reason = reason,
                        Entity = entity,
                        InstallationId = StoreServiceInstallationId
                    });
            }
        }

        private LocationOperationDescriptor GetLocationOperationDescriptor()
        {
            // A new descriptor is built on every call. job.ID must parse as a GUID, or Guid.Parse
            // throws.
            return new LocationOperationDescriptor(Guid.Parse(job.ID), job.StoreAuthToken, job.OperationTimeUtc, SessionType.BackupLocationManagement,
               BackupLocationMapper.ToSblBackupLocation(targetBackupLocation), "VMB9", encryptionKey, false, false, storeServiceDetails.Address);
        }
       
        /// <summary>
        /// Prepares the backup target for use.
        /// </summary>
        private void SelectRealm()
        {
            var targetLocationOperationDescriptor = GetLocationOperationDescriptor();
            // The timeout budget starts here, before the management session is opened and the
            // connection is tested.
            var timeBudget = new Deadline(BackupControllerOptions.SelectRealmTimeout);
            // A new selector is built field by field from the partial one, so realm selection
            // works on its own object rather than on the one passed to the constructor.
            TargetRealmSelector = new RealmSelector
            {
                InstallationId = partialTargetRealmSelector.InstallationId,
                Compression = partialTargetRealmSelector.Compression,
                EncryptionAlgo = partialTargetRealmSelector.EncryptionAlgo,
                KeyCheckValue = partialTargetRealmSelector.KeyCheckValue,
                EncodedPartition = partialTargetRealmSelector.EncodedPartition,
                MinBlockSize = partialTargetRealmSelector.MinBlockSize,
                MaxBlockSize = partialTargetRealmSelector.MaxBlockSize,
                EntityType = partialTargetRealmSelector.EntityType
            };
            var realmSelectionDescriptor = new RealmSelectionDescriptor(TargetRealmSelector, FirstBackupOrPermissionGranted, entity);
            // The connection test and realm selection both run inside the backup location
            // management session, which is closed before the descriptor is built.
            using (inception.StartBackupLocationManagementSession(targetLocationOperationDescriptor, cancellationToken))
            {
                SblCommonHelper.TestConnection(targetBackupLocation, inception);

                using (var realmSelectionProviderWrapper = inception.CreateRealmSelectionProvider(realmSelectionDescriptor))
                {
                    var realmSelectionProvider = realmSelectionProviderWrapper.Component;
                    try
                    {
                        RealmId = realmSelectionProvider.SelectRealm(timeBudget);
                    }
                    catch (ResetException re)
                    {
                        // On a reset, the realm reported by the exception is stored before
                        // rethrowing, so RealmId is still readable by a caller that handles the
                        // reset.
                        RealmId = re.Detail.RealmId;
                        throw;
                    }
                    Tracer.Info($"Selected SBL realm: {RealmId}", this, nameof(SelectRealm));
                }
            }
            
            // This may be the first access to EntityHistoryManager, which creates it. Its
            // VersionTimestamp is passed to the descriptor.
            BackupDescriptor = new BackupDescriptor(targetBackupLocation, RealmId, EntityHistoryManager.VersionTimestamp, entity, TargetWorkingDirectory, encryptionKey.ToDedup(), logger, JobOperationType.Backup)
            {
                CdpBackupType = CdpBackupType.Milestone
            };
            Tracer.Info("Backup Descriptor", BackupDescriptor, this, nameof(SelectRealm));
        }

        private void PrepareBackupData()
        {
            try
            {
                // If it is a general check, we skip the recalculation of the subset of the backup because it will read all the files again
                var calculateBackupData = job.JobType.OperationType == JobOperationType.FailoverGeneralChecks || FirstBackupOrPermissionGranted;
                // calculateBackupData is true for failover general checks and whenever
                // FirstBackupOrPermissionGranted is true; in every other case it is false.
                EntityHistoryManager.PrepareBackupData(StoreQueryOperation, entity, calculateBackupData, TargetWorkingDirectory, cancellationToken);
            }
            catch(Exception ex)
            {
                // The failure is logged and rethrown unchanged, so callers still see the original
                // exception.
                Tracer.Error("Failed to prepare backup data", ex, this, nameof(PrepareBackupData));
                throw;
            }
        }

        public void EndBackup(BaseOperationResult returnResult, ErrorMessage mainErrorMessage = null, Action uploadDb = null)
        {
            Tracer.Info("Finalizing Offsite Backup", this, "EndBackup");
            try
            {
                // The session is stopped in finally, so it is released even when saving history or
                // writing the seed file fails.
                SaveBackupHistory(returnResult, mainErrorMessage, uploadDb);
            }
            finally
            {
                StopLockingLocalBackupSession();
            }
        }

        private void SaveBackupHistory(BaseOperationResult returnResult, ErrorMessage mainErrorMessage = null, Action uploadDb = null)
        {
            // History is closed before the seed file is written, and this happens for every
            // operation type.
            EntityHistoryManager.EndCustomHistoryManager(returnResult, mainErrorMessage, uploadDb);

            // The seed file is written only for remote backups and failover general checks, and
            // not when the sub-operation is RemoteBackupAsDiff.
            if (job.JobType.OperationType is JobOperationType.RemoteBackup or JobOperationType.FailoverGeneralChecks
                && job.JobType.SubOperationType != JobSubOperationType.RemoteBackupAsDiff)
            {
                // Null when the job has no preloaded config. The cast throws if the config is of
                // another type.
                var dedupEnabled = ((OffsiteCopyPreloadedConfig)job.PreloadedConfig)?.VirtualMachine.BackupSettings.DedupEnabled;
                //Write Seeding file to remote target
                //Note: when writing to local target it will be discarded at the end
                var seedingDetails = new SeedDetails(SeedDetails.FORMAT_VERSION, dedupEnabled);
                Tracer.Info($"Writing Seed Details to file named {backupPathProviderV7.SeedDetails}", seedingDetails, this, nameof(SaveBackupHistory));
                try
                {
                    using var stream = new MemoryStream();
                    JsonSerializerHelper.SerializeToStream(seedingDetails, stream);
                    // Rewinds the stream after serialising, so the upload reads it from the start
                    // instead of from its end.
                    stream.Position = 0;
                    var toUpload = new CustomFileDescriptor(backupPathProviderV7.SeedDetails, stream);
                    // Goes through StoreQueryOperation, so it needs the locking session, which
                    // EndBackup keeps open until this method returns.
                    StoreQueryOperation.SaveEntityCustomFileToBackupLocation(entity, toUpload, cancellationToken);
                }
                catch (Exception e)
                {
                    Tracer.Error("Unable to write SeedDetails", e, this, nameof(SaveBackupHistory));
                    // The message joins an error code, the separator and the seed file name, and
                    // the original exception is kept as the inner exception.
                    throw new Exception($"ALTERR_SECONDARYTARGETLOGICPROVIDER_005{Lannoto.Base.Errors.ErrorMessageHandler.ErrorParameterSeperator}{backupPathProviderV7.SeedDetails}", e);
                }
            }
            
        }

        //Note used by FRF. Useful for the calculation of the full remote usage.
        public long GetSafeBackupLocationSize()
        {
            return BackupLocationHelper.GetSafeBackupLocationSize(inception, StoreServiceInstallationId, BackupControllerOptions.BackupLocationSizeCalculationTimeout);
        }

        #region Idisposable

        /// <summary>
        /// Disposes both wrappers if they are still present, which covers a session left open when
        /// EndBackup was never called, then disposes the options manager and drops the inception
        /// reference.
        /// </summary>
        public void Dispose()
        {
            storeQueryOperationWrapper?.Dispose();
            storeQueryOperationWrapper = null;
            backupSessionWrapper?.Dispose();
            backupSessionWrapper = null;
            optionsManager.Dispose();
            inception = null;
        }

        #endregion
    }
}
