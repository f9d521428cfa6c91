/*
 * Runs one continuous-data-protection backup of a virtual machine into a deduplicating store, and
 * can feed a replication session at the same time. DoWork validates the job parameters, then
 * InitialiseBackup resolves locations, reset flags, encryption and the store realm in a fixed
 * order, each step filling fields that later steps read. If the CDP provider allows the operation,
 * the history manager is created, backup data is prepared and the subclass's main operations run.
 * A nested finally then records reset flags and the history entry, ends replication, saves the
 * working-folder config, releases store sessions and may turn a failed interim into a postponed
 * job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Common.Castle;
using Lannoto.Common.Compression;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Constants;
using ControllerException = Lannoto.Contracts.Data.Controllers.ControllerException;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Client;
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Providers.Controllers.Common;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Controllers.Common.Data;
using Lannoto.Providers.Controllers.Common.InternalProviders;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using Lannoto.Providers.Replication.Providers.Source;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Ground.Providers;
using Lannoto.Store.Operation.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.CBT;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Controllers.Retention;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using BackupParameters = Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.BackupParameters;
using JobPostponedException = Lannoto.Contracts.Data.Controllers.JobPostponedException;
using EncryptionKey = Lannoto.Common.Encryption.EncryptionKey;
using RealmSelector = Lannoto.Store.Contracts.RealmSelector;
using FullBackupReason = Lannoto.Vmb.SharedContracts.Data.DataTransfer.FullBackupReason;
using ArchiveType = Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations.ArchiveType;
using Archive = Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations.Archive;
using ChannelExpress = Lannoto.Common.DataTransfer.Tubes.ChannelExpress;
using EncryptionAlgorithm = Lannoto.Common.Encryption.EncryptionAlgorithm;
using SourceFileTypes = Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes;
using CompressionAlgorithm = Lannoto.Common.Compression.CompressionAlgorithm;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    /// <summary>
    /// Subclasses supply the host operating system type, the main data-moving step and the platform
    /// release and follow-up steps, and this base runs everything around them. Nearly all protected
    /// fields below are filled during DoWork's initialisation and read by later steps. They are
    /// meaningful only between InitialiseBackup and the finally block that disposes the store
    /// components, so subclass code should read them from MainBackupOperations or the platform
    /// hooks.
    /// </summary>
    public abstract class CdpBaseBackupController : BaseOperationController
    {
        /// <summary>
        /// Used only by ConvertLocalSharedLocationsToNetworkLocations to turn local backup
        /// locations into locations the host can reach, which may be network locations standing in
        /// for local drives.
        /// </summary>
        private readonly IDriveSharing driveSharing;

        /// <summary>
        /// Not used directly here; it is handed to VmReplicationSourceManager when replication is
        /// performed.
        /// </summary>
        private readonly IReplicationDataTransmitterFactory replicationDataTransmitterFactory;

        /// <summary>
        /// Static, so its value is shared by every controller instance in the process. Once set to
        /// FileNotFound, including after any exception while checking, CheckAndLoadQaOverride stops
        /// looking for the QA file for the rest of the process lifetime; FileFound keeps the check
        /// running on every backup. GetBackupOperationDescriptor also reads it.
        /// </summary>
        private static CdpBackupTypeQaCheck cdpBackupTypeQaCheck;

        /// <summary>
        /// Null until PreBackupOperations runs; FinaliseBackupData checks for null because a
        /// failure earlier in DoWork leaves it unset.
        /// </summary>
        protected IBackupHistoryManager BackupHistoryManager
        {
            get; private set;
        }

        /// <summary>
        /// These option properties ask optionsManager on every access rather than caching, so each
        /// read sees whatever the options manager currently holds.
        /// </summary>
        protected IBackupControllerOptions BackupControllerOptions
        {
            get { return optionsManager.GetOption<IBackupControllerOptions>(); }
        }

        protected IBackupOptions BackupOptions
        {
            get { return optionsManager.GetOption<IBackupOptions>(); }
        }

        protected IConcurrencyOptionsResolver ConcurrencyOptionsResolver
        {
            get { return optionsManager.GetOption<IConcurrencyOptionsResolver>(); }
        }

        protected IOperativeOptions OperativeOptions
        {
            get { return optionsManager.GetOption<IOperativeOptions>(); }
        }

        protected IReplicationControllerOptions ReplicationControllerOptions
        {
            get { return optionsManager.GetOption<IReplicationControllerOptions>(); }
        }

        protected ITubeControllerOptions TubeControllerOptions
        {
            get { return optionsManager.GetOption<ITubeControllerOptions>(); }
        }

        /// <summary>
        /// Filled by SetVirtualMachineConfigurationVersion and written into the new history entry
        /// by PrepareBackupData; null if that method is never called.
        /// </summary>
        protected string ConfigurationVersion;

        /// <summary>
        /// Copied from the preloaded store service details in InitialiseMachineDetails, then used
        /// for the realm selector, start-from-scratch checks and the tracked-size query.
        /// </summary>
        protected Guid storeInstallationId = Guid.Empty;

        // For locations which have been cast into NetworkLocations, creates a mapping of the new location to the original for 
        // us with unique ids, tracked sizes etc...
        private Dictionary<BackupLocation, BackupLocation> backupLocationsUnshared = new Dictionary<BackupLocation, BackupLocation>(); 
        /// <summary>
        /// Set by FinaliseReplication from the replication source manager and copied into results
        /// built afterwards. FinaliseReplication also writes it onto the job result directly when
        /// replication is on.
        /// </summary>
        private BaseResult replicationResult; 
        
        /// <summary>
        /// Stays Guid.Empty until SetupRealm selects a realm. InitialiseLocationsSbl refuses to run
        /// once it is set, and the ResetException handler overwrites it with the realm named in the
        /// exception detail so the recorded reset flag points at that realm.
        /// </summary>
        protected Guid RealmId = Guid.Empty;

        /// <summary>
        /// Set from Job.VirtualMachine in InitialiseParameters; used for store sessions, history
        /// and mapping file names.
        /// </summary>
        protected EntityIdentifier Entity;

        /// <summary>
        /// True only when a reset flag exists and either no backup has been taken at this location
        /// yet or a reset was permitted. Example: BackupTaken true and ResetPermissionGranted false
        /// gives false, so CreateBackupContext logs "Opening" instead of "Opening or creating". A
        /// null ResetFlag also gives false.
        /// </summary>
        protected bool FirstBackupOrPermissionGranted
        {
            get
            {
                return ResetFlag != null && (!ResetFlag.BackupTaken || ResetFlag.ResetPermissionGranted);
            }
        }

        /// <summary>
        /// Obtained once in the constructor; every store session, local folder cache, query
        /// operation and realm selection provider is created through it.
        /// </summary>
        protected readonly Lannoto.Store.Operation.Genesis.Inception inception;

        /// <summary>
        /// Store-side form of BackupLocation, mapped in SetActiveBackupLocation. FinaliseBackupData
        /// builds reset flags only when it is non-null, that is, only once an active location was
        /// chosen.
        /// </summary>
        protected Lannoto.Store.Contracts.Locations.BackupLocation SblBackupLocation;

        /// <summary>
        /// Null when encryption is off. PrepareEncryption derives it from Password, and DoWork's
        /// finally clears and nulls it before any finalisation step runs.
        /// </summary>
        protected EncryptionKey SblEncKey;

        /// <summary>
        /// Built lazily by GetLocationOperationDescriptor and reused, so every later caller gets
        /// the values captured on the first call.
        /// </summary>
        private LocationOperationDescriptor locationOperationDescriptor;

        /// <summary>
        /// Created in InitialiseBackup after realm management starts; disposed and nulled by
        /// DisposeStoreComponents.
        /// </summary>
        protected IComponentWrapper<IStoreQueryOperation> StoreQueryOperationWrapper;

        /// <summary>
        /// Created in ComputeCdpBackupType with the entity session descriptor; disposed by
        /// DisposeStoreComponents.
        /// </summary>
        private IComponentWrapper<ILocalFolderCache> localFolderCacheWrapper;

        /// <summary>
        /// Reads the component straight from the wrapper, so accessing it before
        /// ComputeCdpBackupType or after DisposeStoreComponents throws a NullReferenceException.
        /// </summary>
        protected ILocalFolderCache LocalFolderCache
        {
            get
            {
                return localFolderCacheWrapper.Component;
            }
        }

        /// <summary>
        /// Realm management session started by InitialiseRealmManagment; disposed by
        /// DisposeStoreComponents.
        /// </summary>
        private IComponentWrapper<ISession> RealmSessionWrapper;

        /// <summary>
        /// Holds the entity session that locks the entity's backup location.
        /// StartLockingEntityBackupLocation throws if it is already set, and
        /// StopLockingEntityBackupLocation nulls it, so stopping twice is harmless.
        /// </summary>
        private IComponentWrapper<ISession> entitySessionWrapper = null;

        /// <summary>
        /// Built only after realm selection in CreateBackupContext because it embeds RealmId; the
        /// entity session lock and the local folder cache both need it.
        /// </summary>
        protected EntitySessionOperationDescriptor EntitySessionOperationDescriptor;

        /// <summary>
        /// Filled by PrepareRealmSelector from the controller options and reused for the
        /// replication first-version seed import.
        /// </summary>
        protected BlockSizeParameters blockSizeParameters;

        /// <summary>
        /// Built near the end of InitialiseBackup once the CDP backup type is known;
        /// PreparePreviousTimeStamp later writes the previous backup timestamp into it.
        /// </summary>
        protected BackupDescriptor BackupDescriptor = null;

        /// <summary>
        /// Read by GetBackupOperationDescriptor, which calls All on it, so it has to be assigned
        /// before that method runs unless the backup is a first backup.
        /// </summary>
        protected ExtendedStoreSourceDescriptor[] SourceDescriptors;

        protected BackupPreloadedConfig BackupPreloadedConfig;

        protected VirtualMachineBase VirtualMachine;

        protected HostBase HostMachine;

        protected IList<AffectedEntity> AffectedEntities { get; set; }

        /// <summary>
        /// SplaLicense and LicenseKey keep their defaults when the preloaded config has no license
        /// details; both are copied into every result.
        /// </summary>
        protected bool SplaLicense;

        protected string LicenseKey;

        /// <summary>
        /// Created by PrepareBackupData and null if DoWork fails before then, in which case
        /// FinaliseBackupData skips the history update. A successful result counts its updated
        /// files.
        /// </summary>
        protected BackupHistory NewBackupHistoryEntry;
        
        /// <summary>
        /// The job's parameters cast to BackupParameters. The GFS and QA overrides change them in
        /// place, VersionTime is normalised to UTC, and the ResetException handler stores the
        /// corruption detail here.
        /// </summary>
        protected BackupParameters BackupParameters;

        /// <summary>
        /// Active primary location chosen after local shared locations were converted, so it can be
        /// a network location that stands for a local one; backupLocationsUnshared maps it back to
        /// the original.
        /// </summary>
        protected BackupLocation BackupLocation;

        /// <summary>
        /// Null unless replication is performed and the active replication location is of server
        /// type.
        /// </summary>
        protected ServerBackupLocation ReplicationBackupLocation = null;

        /// <summary>
        /// Created empty in InitialiseParameters and passed into every result; it stays null if
        /// DoWork fails before that.
        /// </summary>
        protected List<RetentionResults> RetentionResults = null;

        protected VssAgentStatus AgentStatus;

        protected bool AddedCbtWarning = false;
        /// <summary>
        /// Copied into the result's CbtBackupStatus by BuildOperationResult; Unknown unless
        /// assigned elsewhere in the class hierarchy.
        /// </summary>
        protected BackupCbtStatus SavedCbtStatusForBackupResult = BackupCbtStatus.Unknown;

        protected ValidationStatus SavedCbtValidationForBackupResult;

        /// <summary>
        /// Reset at the start of DoWork and disposed only when the job succeeds, so a failed run
        /// leaves its temporary folder in place.
        /// </summary>
        protected IDisposableTemporaryFolderProvider TemporaryFolderProvider = null;

        /// <summary>
        /// Created in InitialiseLocationsSbl for the active location; prepares backup data, builds
        /// the new history entry and reports encryption and treatment changes.
        /// </summary>
        protected IBackupProvider BackupProviderSbl;

        /// <summary>
        /// Falls back to Unknown when GetHostOperatingSystemType throws during PrepareBackupData.
        /// </summary>
        protected HostOperatingSystemType OperatingSystemType;

        /// <summary>
        /// Encryption key string from the preloaded config; InitialiseMachineDetails rejects an
        /// empty one when encryption is on, and PrepareEncryption derives SblEncKey from it.
        /// </summary>
        protected string Password;

        /// <summary>
        /// Chosen for the active location by InitialiseResetFlagForBackupLocation; it decides
        /// whether the realm may be created and whether start-from-scratch checks run.
        /// </summary>
        protected ResetFlag ResetFlag = null;

        /// <summary>
        /// Set together with ResetRequiredDuringNextBackupReason when PrepareBackupData detects an
        /// encryption or treatment change, or when a ResetException is caught. FinaliseBackupData
        /// copies both into the reset flag recorded for a non-successful job.
        /// </summary>
        protected bool ResetRequiredDuringNextBackup;

        protected ResetBackupReason ResetRequiredDuringNextBackupReason;

        /// <summary>
        /// Copied from the VM backup settings; CheckReplicationEnabledWithCdp rejects it when CDP
        /// is not also enabled.
        /// </summary>
        protected bool PerformReplication;

        /// <summary>
        /// Set right after the provider prepares backup data, so FinaliseBackupData can still call
        /// SetBackupData when a later step fails before a history entry exists.
        /// </summary>
        private bool gotBackupData;

        /// <summary>
        /// Set in DoWork's general catch; FollowUpOperations then reacts exactly as it does for
        /// delayed-write errors in the event log.
        /// </summary>
        private bool networkDropErrorDetected;

        protected string RealmPath;

        /// <summary>
        /// Timing records for each backup stage, logged as a summary when DoWork exits normally.
        /// </summary>
        private readonly List<KeyPerformanceIndicator> keyPerformanceIndicators = new List<KeyPerformanceIndicator>();

        /// <summary>
        /// Null until ComputeCdpBackupType picks a milestone or interim provider;
        /// FollowUpOperations and FinaliseBackupData check for null because an early failure leaves
        /// it unset.
        /// </summary>
        protected IBackupControllerCdpProvider BackupControllerCdpProvider;

        /// <summary>
        /// Timestamp of the most recently deleted version, set in PrepareBackupData; stays MinValue
        /// when no version has been deleted.
        /// </summary>
        protected DateTime RetentionDateTimeForDtRestore = DateTime.MinValue;

        /// <summary>
        /// Filled through AllowOperation's out parameter; MinValue makes PostVssTimeZoneCheck skip
        /// its comparison.
        /// </summary>
        protected DateTime LastSuccessfulBackupForTimezoneCheck = DateTime.MinValue;

        // internal stats
        protected readonly SortedList<string, SortedList<long, long>> CbtChangeLists = new SortedList<string, SortedList<long, long>>();

        protected readonly SortedList<string, long> CbtChangeSizes = new SortedList<string, long>();

        protected readonly Lannoto.Common.DataTransfer.Tubes.Telemetry Telemetry = new Lannoto.Common.DataTransfer.Tubes.Telemetry();

        // SBL cdp backup type specific
        protected CdpBackupType CdpBackupType;


        // For CDP - createed per session, destroyed per session
        // Used during replication uploads
        protected IPersistentTemporaryFolderProvider SessionPersistentTempFolderProvider;

        /// <summary>
        /// Working-folder cached config for this entity. ComputeCdpBackupType chooses it and
        /// EndWorkingFolder updates and saves it after a fully successful run.
        /// </summary>
        protected WorkingFolderCachedConfig CurrentCachedConfigDetails;

        /// <summary>
        /// UTC timestamp of the previous successful backup, or null for a first backup; inline
        /// retention is skipped while it is null.
        /// </summary>
        protected DateTime? PreviousTimestamp;

        /// <summary>
        /// Either a real replication manager or a no-op one, so later code can call StartSession,
        /// FirstVersionSeedImport and WaitForReplicationSessionToEnd without checking
        /// PerformReplication. It is null only if DoWork fails before it is created.
        /// </summary>
        protected IVmReplicationSourceManager replicationSourceManager;

        /// <summary>
        /// Becomes true only when PerformInlineRetention finishes without an exception, including
        /// when retention is skipped. EndWorkingFolder requires it, so if PerformInlineRetention is
        /// never called the cached config is not saved.
        /// </summary>
        protected bool RetentionSuccess = false;

        /// <summary>
        /// Computed at the end of InitialiseBackup by BackupVssTypeProvider.OverrideSkipVss;
        /// EndWorkingFolder uses it to decide which application-consistent markers to update.
        /// </summary>
        private bool crashConsistentForced = false;

        /// <summary>
        /// Written into the new history entry and read by EndWorkingFolder to decide whether the
        /// application-consistent fail marker is cleared or set.
        /// </summary>
        protected BackupHistoryConsistencyType SnapshotConsistencyType;

        /// <summary>
        /// The base constructor receives job, factory and logger; this one checks only its own two
        /// dependencies, then publishes a hidden progress object until InitialiseParameters
        /// replaces it with a visible one.
        /// </summary>
        protected CdpBaseBackupController(Job job, IProviderFactory providerFactory, IDriveSharing driveSharing, IReplicationDataTransmitterFactory replicationDataTransmitterFactory, ILogProvider logProvider)
            : base(job, providerFactory, logProvider)
        {
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), "ctor"), "Instantiating BaseBackupController");

            if (driveSharing == null)
            {
                throw new ArgumentNullException("driveSharing");
            }
            this.driveSharing = driveSharing;

            if (replicationDataTransmitterFactory == null)
            {
                throw new ArgumentNullException("replicationDataTransmitterFactory");
            }
            this.replicationDataTransmitterFactory = replicationDataTransmitterFactory;

            SetProgressObject(new BaseProgressObject {Visible = false});

            inception = Providers.SblStore.SblStoreHelper.GetInception();
        }

        /// <summary>
        /// Called from PrepareBackupData; any exception it throws is logged and the history entry
        /// records Unknown instead.
        /// </summary>
        protected abstract HostOperatingSystemType GetHostOperatingSystemType();

        /// <summary>
        /// Called only when AllowOperation passes, after PrepareBackupData has built the new
        /// history entry and before the empty AdditionalOperations step.
        /// </summary>
        protected abstract void MainBackupOperations();

        /// <summary>
        /// Called first in DoWork's finally with whatever result the run produced, which may be
        /// Failed, Aborted or Postponed, before backup data and replication are finalised.
        /// </summary>
        protected abstract void PlatformSpecificReleaseOperations(BaseOperationResult returnResult);

        /// <summary>
        /// Called after backup data and replication have been finalised and before the generic and
        /// CDP follow-up operations.
        /// </summary>
        protected abstract void PlatformSpecificFollowUpOperations(BaseOperationResult returnResult);

        /// <summary>
        /// Validates and normalises the job parameters, applies the on-disk overrides, then
        /// publishes a progress object whose visibility depends on the trigger type. The
        /// missing-retention-settings check comes last, after both overrides have run.
        /// </summary>
        protected virtual void InitialiseParameters()
        {
            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException("Job", "BaseOperationParameters are not set to an instance");
            }
            Entity = Job.VirtualMachine;
            // The as cast yields null for any other parameter type, which the next check turns
            // into an InvalidCastException.
            BackupParameters = Job.OperationParameters as BackupParameters;
            if (BackupParameters == null)
            {
                throw new InvalidCastException("BaseOperationParameters are not of type BackupParameters");
            }
            if (BackupParameters != null)
            {
                // MinValue is kept as the unset marker; any other value is converted, and
                // ToUniversalTime treats Local and Unspecified kinds as local time while leaving
                // Utc values unchanged.
                if (BackupParameters.VersionTime != DateTime.MinValue)
                {
                    BackupParameters.VersionTime = BackupParameters.VersionTime.ToUniversalTime();
                }
                Tracer.Info("BackupParameters: version time: " + BackupParameters.VersionTime.ToLongDateString() + " " +
                            BackupParameters.VersionTime.ToLongTimeString());
                Tracer.Info("BackupParameters: snapshot result: " + BackupParameters.SnapshotResult);
                if (BackupParameters.BackupSourceFiles != null)
                {
                    Tracer.Info("BackupParameters: backup source files count: " +
                                BackupParameters.BackupSourceFiles.Count);
                    foreach (BackupSourceFile bsf in BackupParameters.BackupSourceFiles)
                    {
                        Tracer.Info("BackupSourceFile: path: " + bsf.SourcePath);
                        Tracer.Info("BackupSourceFile: platform path: " + bsf.PlatformPath);
                    }
                }
                if (BackupParameters.BackupLocationOverride != null)
                {
                    Tracer.Info("BackupParameters: BackupLocationOverride: true");
                }
            }
            // The cast to the concrete OperativeOptions type throws InvalidCastException if the
            // options manager returns another implementation.
            if (OperativeOptions.VerificationFolder == null)
            {
                ((Lannoto.Store.Ground.Providers.OptionSupport.OperativeOptions)OperativeOptions).ProfilePathProvider =
                    SblStoreHelper.GetProfilePathProvider(ProviderFactory.ProfileFolderProvider);
            }


            // Both overrides run before the progress object is built because the QA override can
            // replace CdpBackupTriggerType, which decides whether progress is shown.
            CheckAndLoadGfsOverride();
            CheckAndLoadQaOverride();

            RetentionResults = new List<RetentionResults>();

            // Progress is shown for every trigger type except Scheduled.
            var showProgress = BackupParameters.CdpBackupTriggerType != CdpBackupTriggerType.Scheduled; 
            Tracer.Info("CdpBackupTriggerType: " + BackupParameters.CdpBackupTriggerType);
            Tracer.Info("CdpApplicationConsistentTimeWindow: " + BackupParameters.CdpApplicationConsistentTimeWindow);
            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "BACKUP",
                CurrentSubOperationCode = "PREPARING",
                Visible = showProgress
            };
            SetProgressObject(ProgressObject);

            // We don't allow retention settings to be empty anymore, but it can happen for backups from old app versions.
            if (BackupParameters.RetentionPolicySettings == null)
            {
                Tracer.Info("No retention settings supplied!");
                throw new ArgumentNullException("RetentionPolicySettings");
            }
        }

        /// <summary>
        /// Check and Load GFS Override
        /// </summary>
        private void CheckAndLoadGfsOverride()
        {
            // Check that a file exists to indicate that the GFS override is in effect
            try
            {
                string gfsOverrideFilePath = Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, "GfsOverride.txt");
                if (FileOp.Exists(gfsOverrideFilePath) &&
                    BackupParameters.RetentionPolicySettings.Archive.ArchiveType == ArchiveType.WeeklyMonthlyYearlyLastBackup)
                {
                    Tracer.Info("GFS Override file found: " + gfsOverrideFilePath);
                    var serializer = new JsonSerializer();
                    var archiveSettings = serializer.DeserializeFromDisk<Archive>(gfsOverrideFilePath);
                    BackupParameters.RetentionPolicySettings.Archive = archiveSettings;
                    Tracer.Info("Override Retention Settings:", BackupParameters.RetentionPolicySettings);
                    Tracer.Info("GFS Override Loaded.");
                }
                else
                {
                    Tracer.Trace("No GFS Override or GFS disabled.");
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("Unable to load GFS override: ", ex);
            }
        }

        /// <summary>
        /// Replaces the job's CDP trigger type with the integer on the first line of
        /// QACdpBackupTriggerTypeOverride.txt. The number is cast to the enum without checking that
        /// it names a member. An empty file or a non-numeric first line changes nothing, but the
        /// static marker still becomes FileFound.
        /// </summary>
        private void CheckAndLoadQaOverride()
        {
            try
            {
                // Once it is determined that the override file does not exist, it should not be performed in subsequent backups, hence the cdpBackupTypeQaCheck marker
                if (cdpBackupTypeQaCheck != CdpBackupTypeQaCheck.FileNotFound)
                {
                    string qaOverrideFilePath = Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, "QACdpBackupTriggerTypeOverride.txt");
                    if (FileOp.Exists(qaOverrideFilePath))
                    {
                        cdpBackupTypeQaCheck = CdpBackupTypeQaCheck.FileFound;
                        Tracer.Info("QA Override file found: " + qaOverrideFilePath);
                        string[] contents = System.IO.File.ReadAllLines(qaOverrideFilePath);
                        int newCdpBackupTriggerType;
                        if (contents.Any() && int.TryParse(contents[0], out newCdpBackupTriggerType))
                        {
                            CdpBackupTriggerType cdpBackupTriggerTypeOverride = (CdpBackupTriggerType)newCdpBackupTriggerType;
                            Tracer.Info("Original CdpBackupTriggerType: " + BackupParameters.CdpBackupTriggerType);
                            BackupParameters.CdpBackupTriggerType = cdpBackupTriggerTypeOverride;
                            Tracer.Info("QA CdpBackupTriggerType: " + BackupParameters.CdpBackupTriggerType);
                        }
                    }
                    else
                    {
                        cdpBackupTypeQaCheck = CdpBackupTypeQaCheck.FileNotFound;
                    }
                }
            }
            catch (Exception ex)
            {
                cdpBackupTypeQaCheck = CdpBackupTypeQaCheck.FileNotFound;
                Tracer.Warn("Unable to check for QA CdpBackupType override: ", ex);
            }
        }

        /// <summary>
        /// Pushes the VM's backup data to the history manager under the VM, host, cluster and
        /// customer identity. Any failure is rethrown with code _001 and the original as inner
        /// exception, so callers see one error code whatever the history manager reported.
        /// </summary>
        private void ProcessSetBackupData(CancellationToken cancellationToken, bool verify = false,
            BaseResult result = default(BaseResult))
        {
            Tracer.Info("Setting backup data...");
            try
            {
                if (!verify)
                {
                    BackupHistoryManager.SetBackupData(VirtualMachine.VirtualMachineName, Job.HostId, Job.HostName, HostMachine.ClusterId, Job.CustomerId, Job.VirtualMachineDbId, cancellationToken);
                }
                else
                {
                    // The verifying form also passes the operation time, the job result and true;
                    // FinaliseBackupData uses it only for a successful job.
                    BackupHistoryManager.SetBackupData(VirtualMachine.VirtualMachineName, Job.HostId, Job.HostName, HostMachine.ClusterId, Job.CustomerId, Job.VirtualMachineDbId, cancellationToken, Job.OperationTime, result, true);
                }

            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_001", ex);
            }
        }



        /// <summary>
        /// Picks the preloaded reset flag whose BackupLocationId matches the location. A location
        /// produced by drive sharing is first mapped back to its original, because flags carry the
        /// original location's ID. With no match it returns a newly constructed ResetFlag, and with
        /// several matches it uses the first.
        /// </summary>
        private ResetFlag GetResetFlagBasedOnLocation(BackupLocation location)
        {
            List<ResetFlag> matchingResetFlags = new List<ResetFlag>();

            if (location == null)
            {
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_021");
            }
            if (BackupPreloadedConfig == null)
            {
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_022");
            }
            if (BackupPreloadedConfig.ResetFlags == null)
            {
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_023");
            }

            // The lookup relies on the same BackupLocation instance, or an equal one, having been
            // stored by ConvertLocalSharedLocationsToNetworkLocations.
            BackupLocation lookupLocation = backupLocationsUnshared.ContainsKey(location) ? backupLocationsUnshared[location] : location;

            foreach (ResetFlag resetFlag in BackupPreloadedConfig.ResetFlags)
            {
                if (resetFlag.BackupLocationId.Equals(lookupLocation.ID))
                {
                    matchingResetFlags.Add(resetFlag);
                    Tracer.Info("Matching Reset Flag found");
                }
            }

            if (!matchingResetFlags.Any())
            {
                Tracer.Info("No reset flags found for this vm, cluster, location combination.");
                return new ResetFlag();
            }
            if (matchingResetFlags.Count > 1)
            {
                Tracer.Info("Multiple reset flags found for the same location, vm, cluster combination.  Using first reset flag.");
                return matchingResetFlags.First(); 
            }
            Tracer.Info("One reset flag found for this vm, cluster, location combination.");
            return matchingResetFlags.First();
        }

        /// <summary>
        /// Builds a reset flag keyed by the given location's ID; FinaliseBackupData passes the
        /// unshared location so the flag matches what GetResetFlagBasedOnLocation will look up next
        /// time. The location details are only logged.
        /// </summary>
        private ResetFlag CreateResetFlag(string clusterId, string vmId, BackupLocation location, bool backupTaken,
            bool resetRequired, ResetBackupReason resetRequiredReason, bool resetPermissionGranted, bool forceResetOnNextBackup, string realmId)
        {
            if (location == null)
            {
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_024");
            }
            ResetFlag resetFlag = new ResetFlag
            {
                BackupTaken = backupTaken,
                ClusterId = clusterId,
                VirtualMachineSystemId = vmId,
                ForceReset = forceResetOnNextBackup,
                ResetPermissionGranted = resetPermissionGranted,
                ResetRequired = resetRequired,
                ResetRequiredReason = resetRequiredReason,
                RealmId = realmId,
                BackupLocationId = location.ID
            };
            LocalBackupLocation localLocation = location as LocalBackupLocation;
            if (localLocation != null)
            {
                Tracer.Info("localLocation.VolumeSerialNumber: " + localLocation.VolumeSerialNumber);
                Tracer.Info("localLocation.Directory: " + localLocation.Directory);
            }
            else
            {
                NetworkBackupLocation networkLocation = location as NetworkBackupLocation;
                if (networkLocation != null)
                {
                    Tracer.Info("networkLocation.UncPath: " + networkLocation.UncPath);
                }
            }
            return resetFlag;
        }

        /// <summary>
        /// Stops the active-time clock and snapshots the controller state into a result.
        /// FilesProcessedCount is counted only for Success, which needs NewBackupHistoryEntry.
        /// HasWarnings needs both warningIcon and at least one recorded BackupError-type error.
        /// Example: Success with WarningIcon true but only replication warnings recorded gives
        /// HasWarnings false.
        /// </summary>
        protected BackupOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Tracer.Info("Building backup result: " + result);

            StopActiveTime();

            DateTime timeEnded = DateTime.Now;

            // vmNotFound is true when any recorded error has operation type BackupError, not only
            // for missing virtual machines.
            bool vmNotFound = GetErrors().Any(x => x.OperationType == ErrorMessageOperationType.BackupError);

            BackupOperationResult returnResult = new BackupOperationResult
            {
                TimeEnded = timeEnded,
                TimeStarted = Job.OperationTime,
                TimeStartedUtc = BackupParameters?.VersionTime,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = GetOperationDuration(timeEnded),
                VssResult = BackupParameters == null ? default(SnapshotResult) : BackupParameters.SnapshotResult,
                FilesProcessedCount = result == BaseResult.Success ? NewBackupHistoryEntry.Files.Count(file => file.Updated == true) : 0,
                HasWarnings = warningIcon && vmNotFound,
                RetentionResults = RetentionResults,
                SplaLicense = SplaLicense,
                LicenseKey = LicenseKey,
                VssAgentStatus = AgentStatus,
                CbtBackupStatus = SavedCbtStatusForBackupResult,
                CbtValidationStatus = SavedCbtValidationForBackupResult,
                BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
                BackupType = CdpBackupType,
                ReplicationResult = replicationResult,
                AffectedEntities = AffectedEntities
            };

            return returnResult;
        }

        /// <summary>
        /// Whole seconds from the job's operation time to the end time, fractions dropped; virtual
        /// so subclasses can measure from another start.
        /// </summary>
        protected virtual long GetOperationDuration(DateTime timeEnded)
        {
            return (long)(timeEnded.Subtract(Job.OperationTime).TotalSeconds);
        }

        /// <summary>
        /// The order of these steps matters: the active location feeds the retrospective and the
        /// reset flag. The reset flag and encryption key must exist before the realm selector is
        /// built, and InitialiseLocationsSbl must run while RealmId is still empty. Realm selection
        /// produces the descriptors that the realm session, entity lock and local folder cache
        /// need. The persistent folder must exist before the replication manager receives it.
        /// </summary>
        protected void InitialiseBackup()
        {
            InitialiseMachineDetails();
            
            SetActiveBackupLocation();
            
            SetReplicationBackupLocation();

            SetOperationRetrospective();

            InitialiseResetFlagForBackupLocation();

            CreatePersistentTemporaryFolder();

            LogConfigurationProperties();

            PrepareEncryption();

            InitialiseLocationsSbl();

            // Opens or creates the realm and sets RealmId and the entity session descriptor; the
            // deadline comes from the SelectRealmTimeout option.
            RealmSelector realmSelector = CreateBackupContext(new Deadline(BackupControllerOptions.SelectRealmTimeout));

            // Repeats the start-from-scratch check now that RealmId is known; the earlier check in
            // InitialiseLocationsSbl ran with an empty realm and reason NoReset.
            CheckStartFromScratch(ResetBackupReason.Unknown);

            InitialiseRealmManagment();

            StoreQueryOperationWrapper = inception.CreateStoreQueryOperation();

            StartLockingEntityBackupLocation();

            InitialiseReplicationSourceManager();

            // Needs the local folder cache descriptor and the replication manager, so it runs
            // after both; it also chooses BackupControllerCdpProvider, which the checks below
            // call.
            ComputeCdpBackupType(realmSelector);


            // The backup timestamp starts as UTC MinValue. Replication is disabled in the
            // descriptor if the replication manager already reported an error while starting its
            // session.
            BackupDescriptor = new BackupDescriptor(BackupLocation, RealmId, DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc), Entity, TemporaryFolderProvider.FolderPath, SblEncKey.ToDedup(), Logger, JobOperationType.Backup)
            {
                CdpBackupType = CdpBackupType,
                CdpEnabledForVm = VirtualMachine.BackupSettings.CdpEnabled.GetValueOrDefault(),
                PerformReplication = PerformReplication && !replicationSourceManager.ErrorOccured
            };

            UpdateCachedConfigWithRealmDetails();

            PerfromInitialiseBackupChecks();

            // Decides whether this run is forced to be crash-consistent, based on the last
            // successful application-consistent time, the job's time window and the CDP backup
            // type.
            crashConsistentForced = BackupVssTypeProvider.OverrideSkipVss(VirtualMachine.BackupSettings,
                CurrentCachedConfigDetails.LastSuccessfulApplicationConsistentUtc,
                BackupParameters.CdpApplicationConsistentTimeWindow, CdpBackupType);

            CheckReplicationFirstVersionSeedImport(realmSelector);
        }

        /// <summary>
        /// Takes the entity session that locks the entity's backup location. Starting twice in one
        /// run throws instead of leaking the first session.
        /// </summary>
        private void StartLockingEntityBackupLocation()
        {
            Tracer.Info("Starting entity backup location locking", EntitySessionOperationDescriptor);
            if (entitySessionWrapper != null)
            {
                throw new InvalidOperationException("entitySessionWrapper");
            }
            entitySessionWrapper = inception.StartEntitySession(EntitySessionOperationDescriptor, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Releases the entity lock. It is called from FollowUpOperationsCdp and again from the
        /// finally block's error path, and the null check makes the second call do nothing.
        /// </summary>
        private void StopLockingEntityBackupLocation()
        {
            Tracer.Info("Stopping entity backup location locking");
            if (entitySessionWrapper != null)
            {
                entitySessionWrapper.Dispose();
                entitySessionWrapper = null;
            }
        }

        /// <summary>
        /// Needs RealmId and SblBackupLocation, so it runs after realm selection. The session is
        /// kept until DisposeStoreComponents.
        /// </summary>
        private void InitialiseRealmManagment()
        {
            // Realm management session
            RealmSessionOperationDescriptor realmSessionOperationDescriptor
                = new RealmSessionOperationDescriptor(JobId, Job.StoreAuthToken, Job.OperationTimeUtc, SessionType.RealmManagement, SblBackupLocation, RealmId, Entity.EntityType, "VMB9", SblEncKey, false, false,
                    BackupPreloadedConfig.SblStoreServiceDetails.Address);

            RealmSessionWrapper = inception.StartRealmManagementSession(realmSessionOperationDescriptor, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Captures RealmId at call time, which is why CreateBackupContext calls it only after
        /// SetupRealm.
        /// </summary>
        private void SetEntitySessionOperationDescriptor()
        {
            EntitySessionOperationDescriptor = new EntitySessionOperationDescriptor(JobId, Job.StoreAuthToken,
                Job.OperationTimeUtc, SblBackupLocation, RealmId, Entity, "VMB9", SessionType.Backup,
                SblEncKey, false, false, BackupPreloadedConfig.SblStoreServiceDetails.Address);
        }

        /// <summary>
        /// A host OS mismatch between job and host is only logged; the CDP provider's own host
        /// check may still reject the host type or OS.
        /// </summary>
        private void PerfromInitialiseBackupChecks()
        {
            // Check the host OS type
            if (Job.HostOperatingSystem != HostMachine.HostOperatingSystemType)
            {
                Tracer.Warn($"Job HostOperatingSystem {Job.HostOperatingSystem}, Host OperationSystem {HostMachine.HostOperatingSystemType}");
            }

            BackupControllerCdpProvider.CheckHostOs(Job.HostType, Job.HostOperatingSystem);
        }

        /// <summary>
        /// Builds the config implied by the current settings, then asks CdpBackupTypeProvider for
        /// the backup type and an updated cached config. A null updated config falls back to the
        /// current-settings one. A Milestone always uses the current-settings config, discarding
        /// any update. The matching CDP provider is then created.
        /// </summary>
        private void ComputeCdpBackupType(RealmSelector realmSelector)
        {
            WorkingFolderCachedConfig cachedConfigDetails = GetCurrentSettingsCachedConfigDetails(realmSelector);

            localFolderCacheWrapper = inception.CreateLocalFolderCache(EntitySessionOperationDescriptor);

            CdpBackupTypeProvider cdpBackupTypeProvider = new CdpBackupTypeProvider();

            (CdpBackupType cdpBackupType, WorkingFolderCachedConfig updatedCdpCachedConfigDetails) =
                cdpBackupTypeProvider.CheckMilestoneInterim(ResetFlag, FirstBackupOrPermissionGranted,
                    BackupParameters.CdpBackupTriggerType, Job.OperationTimeUtc,
                    BackupControllerOptions.TimeInBetweenMilestones, cachedConfigDetails, LocalFolderCache,
                    replicationSourceManager);

            CurrentCachedConfigDetails = updatedCdpCachedConfigDetails ?? cachedConfigDetails;

            CdpBackupType = cdpBackupType;

            if (cdpBackupType == CdpBackupType.Milestone)
            {
                CurrentCachedConfigDetails = cachedConfigDetails;
            }

            Tracer.Info("CurrentCachedconfigDetails", CurrentCachedConfigDetails);

            SetProgressObject(ProgressObject);

            InitialiseBackupControllerCdpProvider(cdpBackupType);
        }

        /// <summary>
        /// Fills the config from the active location, realm selector, replication location and VM
        /// flags; a null ReplicationEnabled or ReplicationActive counts as false.
        /// </summary>
        private WorkingFolderCachedConfig GetCurrentSettingsCachedConfigDetails(RealmSelector realmSelector)
        {
            WorkingFolderCachedConfig cachedConfigDetails = new WorkingFolderCachedConfig();

            cachedConfigDetails.UpdateBackupLocation(BackupLocation);
            cachedConfigDetails.UpdateRealmSelector(realmSelector);
            cachedConfigDetails.UpdateReplicationLocation(ReplicationBackupLocation);
            cachedConfigDetails.ReplicationEnabled = VirtualMachine.BackupSettings.ReplicationEnabled.GetValueOrDefault();
            cachedConfigDetails.ReplicationActive = VirtualMachine.BackupSettings.ReplicationActive.GetValueOrDefault();
            return cachedConfigDetails;
        }

        /// <summary>
        /// Loads the preloaded config and rejects it if it is missing, has no cluster ID, or has
        /// encryption on without a key. A NoSubscription license only adds a warning. Local shared
        /// locations are converted before SetActiveBackupLocation chooses among them.
        /// </summary>
        private void InitialiseMachineDetails()
        {
            Tracer.Info("Initializing Machine Details...");

            ProgressObject.CurrentSubOperationCode = "PREPARING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject);
            BackupPreloadedConfig = Job.PreloadedConfig as BackupPreloadedConfig;
            if (BackupPreloadedConfig == null)
            {
                throw new ArgumentNullException("PreloadedConfig");
            }

            storeInstallationId = BackupPreloadedConfig.SblStoreServiceDetails.InstallationId;

            Tracer.Info("Setting controller variables from PreloadedConfig");
            HostMachine = BackupPreloadedConfig.HostMachine;
            if (string.IsNullOrEmpty(HostMachine.ClusterId))
            {
                Tracer.Error("Cluster ID cannot be empty");
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_003");
            }
            VirtualMachine = BackupPreloadedConfig.VirtualMachine;
            Password = BackupPreloadedConfig.EncryptionKey;
            if (VirtualMachine.BackupSettings.UseEncryption && string.IsNullOrEmpty(Password))
            {
                Tracer.Error("Encryption key has not been set");
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_031");
            }
            if (BackupPreloadedConfig.LicenseDetails != null)
            {
                SplaLicense = BackupPreloadedConfig.LicenseDetails.Spla;
                LicenseKey = BackupPreloadedConfig.LicenseDetails.LicenseKey;

                if (BackupPreloadedConfig.LicenseDetails.SubscriptionStatus == SubscriptionStatus.NoSubscription)
                {
                    // The message is built with Error severity and then downgraded to Warning, so
                    // the job continues.
                    var noSubscriptionError = new Exception("ALTERR_BASEBACKUPCONTROLLER_044");
                    var noSubscriptionErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, noSubscriptionError, Job.ID, ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Error, false); ;
                    noSubscriptionErrorMessage.Severity = ErrorMessageSeverity.Warning;
                    AddErrorMessage(noSubscriptionErrorMessage);
                }
            }

            PerformReplication = BackupPreloadedConfig.VirtualMachine.BackupSettings.PerformReplication;

            ConvertLocalSharedLocationsToNetworkLocations();

            CheckReplicationEnabledWithCdp();
        }

        /// <summary>
        /// Rebuilds backupLocationsUnshared and swaps each local location in the primary pool for
        /// the location drive sharing returns, keeping the pool's order. Only results that are
        /// network locations are recorded in the map, and the first mapping wins for duplicates. A
        /// direct-backup override is also converted but is not recorded in the map.
        /// </summary>
        private void ConvertLocalSharedLocationsToNetworkLocations()
        {
            backupLocationsUnshared = new Dictionary<BackupLocation, BackupLocation>();

            // See if the Backup Location Override (Direct backup) should be replaced to handle a shared local location
            if (BackupParameters.BackupLocationOverride != null &&
                    BackupParameters.BackupLocationOverride is LocalBackupLocation)
            {
                LocalBackupLocation backupLocationOverride = (LocalBackupLocation) BackupParameters.BackupLocationOverride;
                BackupLocation locationAfterSharing = driveSharing.PerformSharingIfNecessaryAndGetAccessibleLocation(backupLocationOverride,
                    Job.HostType, Job.HostOperatingSystem, Job.HostId, BackupPreloadedConfig.HostMachine.HostAddress, true, false);
                BackupParameters.BackupLocationOverride = locationAfterSharing;
            }

            if (BackupPreloadedConfig.PrimaryRepositoryPool == null)
            {
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_026");
            }

            // See if there are any shared local locations and converts them over to network locations instead
            List<BackupLocation> listToStore = new List<BackupLocation>();
            foreach (BackupLocation location in BackupPreloadedConfig.PrimaryRepositoryPool.BackupLocations)
            {
                LocalBackupLocation localLocation = location as LocalBackupLocation;
                if (localLocation != null)
                {
                    BackupLocation locationAfterSharing = driveSharing.PerformSharingIfNecessaryAndGetAccessibleLocation(localLocation,
                    Job.HostType, Job.HostOperatingSystem, Job.HostId, BackupPreloadedConfig.HostMachine.HostAddress, true, false);

                    if (locationAfterSharing is NetworkBackupLocation && !backupLocationsUnshared.ContainsKey(locationAfterSharing))
                    {
                        backupLocationsUnshared.Add(locationAfterSharing, location);
                    }

                    listToStore.Add(locationAfterSharing);
                }
                else
                {

                    listToStore.Add(location);
                }
            }

            // The preloaded pool is changed in place, so SetActiveBackupLocation and later code
            // only see the converted locations.
            BackupPreloadedConfig.PrimaryRepositoryPool.BackupLocations.Clear();
            BackupPreloadedConfig.PrimaryRepositoryPool.BackupLocations.AddRange(listToStore);
        }

        /// <summary>
        /// Replication is rejected unless CDP is explicitly enabled; a null CdpEnabled counts as
        /// disabled.
        /// </summary>
        private void CheckReplicationEnabledWithCdp()
        {
            // Check to ensure CDP is on with replication
            if (PerformReplication)
            {
                Tracer.Info("Replication Enabled and active");
                if (!BackupPreloadedConfig.VirtualMachine.BackupSettings.CdpEnabled.HasValue
                    || !BackupPreloadedConfig.VirtualMachine.BackupSettings.CdpEnabled.Value)
                {
                    Tracer.Info("Replication is enabled but CDP is not");
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_042");
                }
            }
        }

        /// <summary>
        /// Must run after SetActiveBackupLocation and before anything reads
        /// FirstBackupOrPermissionGranted.
        /// </summary>
        private void InitialiseResetFlagForBackupLocation()
        {
            ResetFlag = GetResetFlagBasedOnLocation(BackupLocation);
            Tracer.Info("ResetFlag obtained " + ResetFlag.GetLogInformation());

        }

        /// <summary>
        /// Job history records the original local location rather than the shared network location
        /// used for the transfer. The replication user fields stay null when there is no
        /// replication location. SetupRealm later casts this retrospective to store the realm ID,
        /// so it must exist first.
        /// </summary>
        private void SetOperationRetrospective()
        {
            BackupLocation backupLocation;

            if (backupLocationsUnshared.ContainsKey(BackupLocation))
            {
                Tracer.Info(string.Format("Shared backup location {0} found. Using unshared location {1} for JobHistory", BackupLocation, backupLocationsUnshared[BackupLocation]));
                backupLocation = backupLocationsUnshared[BackupLocation];
            }
            else
            {
                Tracer.Info(string.Format("{0} is not a shared backup location. Using it for JobHistory", BackupLocation));
                backupLocation = BackupLocation;
            }

            Job.OperationRetrospective = new BackupRetrospective
            {
                Host = HostMachine,
                BackedUpToLocation = backupLocation,
                VirtualMachine = VirtualMachine,
                ReplicationLocation = ReplicationBackupLocation,
                ReplicationUserId = ReplicationBackupLocation?.ID,
                ReplicationUserName = ReplicationBackupLocation?.Credential?.Username
            };

            Tracer.Info("Job OperationRetrospective set");
        }

        /// <summary>
        /// Collects everything the store uses to pick or create a realm: block sizes, encryption
        /// algorithm and key check value, entity type, installation ID and the encoded partition.
        /// Without a key the algorithm is None and the check value 0. Compression is left at the
        /// enum default.
        /// </summary>
        private RealmSelector PrepareRealmSelector()
        {
            blockSizeParameters = new BlockSizeParameters
            {
                MinBlockSize = BackupControllerOptions.MinBlockSize,
                MaxBlockSize = BackupControllerOptions.MaxBlockSize
            };

            // note that the realm selector uses another identifier specific implementation
            RealmSelector realmSelector
                = new RealmSelector(
                encryptionAlgorithm: SblEncKey == null ? EncryptionAlgorithm.None : SblEncKey.AlgorithmId,
                    compressionAlgorithm: default(CompressionAlgorithm),
                    entityType: EntityIdentifier.EntityTypes.VirtualMachine,
                    installationId: storeInstallationId,
                    keyCheckValue: SblEncKey == null ? 0L : SblEncKey.GenerateKeyCheckValue(),
                    partitionIdentifier: GetPartition().Encode(),
                    minBlockSize: blockSizeParameters.MinBlockSize,
                    maxBlockSize: blockSizeParameters.MaxBlockSize);
            realmSelector.Normalise();
            return realmSelector;
        }

        /// <summary>
        /// With dedup disabled the partition is scoped to the job's cluster and VM, plus the
        /// customer when set. With dedup enabled only the target location is set, so every
        /// dedup-enabled VM gets the same partition value from here.
        /// </summary>
        private Lannoto.Store.Contracts.Partition GetPartition()
        {
			if (!VirtualMachine.BackupSettings.DedupEnabled)
			{
				// dedup is disabled
				Lannoto.Store.Contracts.Partition partition = new Lannoto.Store.Contracts.Partition
				{
					ClusterId = Job.ClusterId,
					VmId = Job.VirtualMachineSystemId,
					TargetLocation = Lannoto.Store.Contracts.Partition.TargetLocations.None
				};

				// Set the CustomerId/PartnerId if the Job has it set.
				if (Job.CustomerId != null)
				{
					partition.CustomerId = Job.CustomerId;
				}

				return partition;
			}
			else
			{
				// dedup is enabled
				return new Lannoto.Store.Contracts.Partition
				{
					TargetLocation = Lannoto.Store.Contracts.Partition.TargetLocations.None
				};
			}
        }

        /// <summary>
        /// Only Milestone and Interim have providers; any other value, including Scheduled, throws
        /// NotSupportedException.
        /// </summary>
        private void InitialiseBackupControllerCdpProvider(CdpBackupType cdpBackupType)
        {
            switch (cdpBackupType)
            {

                case CdpBackupType.Milestone:
                    Tracer.Info("Performing Milestone Backup");
                    BackupControllerCdpProvider =
                        new BackupControllerMilestoneProvider(BackupControllerOptions);
                    break;

                case CdpBackupType.Interim:
                    Tracer.Info("Performing Interim Backup");
                    BackupControllerCdpProvider =
                        new BackupControllerInterimProvider();
                    break;
                default:
                    throw new NotSupportedException(cdpBackupType.ToString());
            }
        }

        /// <summary>
        /// Creates the backup provider for the active location, then runs a permitted start from
        /// scratch and re-checks. The guard makes calling this after realm selection an error.
        /// </summary>
        protected void InitialiseLocationsSbl()
        {
            if (RealmId != Guid.Empty)
            {
                throw new InvalidOperationException("Realm already selected. Backup location must be initialized before realm selection");
            }

            Tracer.Info("Getting backup provider...");
            BackupProviderSbl = ProviderFactory.GetIBackupProviderSbl(VirtualMachine, BackupLocation, Logger);

            PerformStartFromScratchIfRequired();

            CheckStartFromScratch(ResetBackupReason.NoReset);
        }

        /// <summary>
        /// Runs only when reset permission was granted and the job carries a corruption detail
        /// whose reason is not NoReset.
        /// </summary>
        private void PerformStartFromScratchIfRequired()
        {
            // this means that SFS permission WAS granted, and the reason was detected and MANUAL RESET
            if (ResetFlag.ResetPermissionGranted && BackupParameters.ResetCorruptionDetail != null && BackupParameters.ResetCorruptionDetail.Reason != ResetBackupReason.NoReset)
            {
                var providerFactoryStartFromScratchControllerProvider = ProviderFactory.GetStartFromScratchProvider(GetLocationOperationDescriptor(), cancellationTokenSource.Token);

                providerFactoryStartFromScratchControllerProvider.StartFromScratch(BackupParameters.ResetCorruptionDetail);
            }
        }

        /// <summary>
        /// Asks the store to check start-from-scratch status only when a backup already exists here
        /// and no reset permission was granted; otherwise it does nothing.
        /// </summary>
        private void CheckStartFromScratch(ResetBackupReason reason)
        {
            // this means that SFS permission was not yet confirmed, and the reason was not yet detected
            if (ResetFlag != null && ResetFlag.BackupTaken && !ResetFlag.ResetPermissionGranted)
            {
                StartFromScratchStatusParameters sfsParams = new StartFromScratchStatusParameters
                {
                    RealmId = RealmId,
                    Reason = reason,
                    Entity = Entity,
                    InstallationId = storeInstallationId
                };

                var providerFactoryStartFromScratchControllerProvider = ProviderFactory.GetStartFromScratchProvider(GetLocationOperationDescriptor(), cancellationTokenSource.Token);

                providerFactoryStartFromScratchControllerProvider.CheckSFS(sfsParams);
            }
        }

        /// <summary>
        /// Needs the store query operation and the temporary folder, so it runs after
        /// InitialiseBackup; BackupHistoryManager stays null if DoWork fails earlier.
        /// </summary>
        protected void PreBackupOperations()
        {
            Tracer.Info("Pre-backup operations, Getting backup history manager");
            BackupHistoryManager =
                ProviderFactory.GetIBackupHistoryManagerInstanceSbl(StoreQueryOperationWrapper.Component, Entity, TemporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProviderV7.BackupDataDbFileName, cancellationTokenSource.Token);
            Tracer.Info("Pre-backup operations done");
        }


        /// <summary>
        /// Prepares backup data, builds the in-progress history entry, forces full backups for
        /// shrunken VMware disks and enforces start-from-scratch rules against the previous entry.
        /// Failures to read the product version or host OS only leave those history fields empty.
        /// Each start-from-scratch case records a reset reason before throwing so
        /// FinaliseBackupData can persist it.
        /// </summary>
        protected void PrepareBackupData()
        {
            Tracer.Info("Preparing backup data...");

            ProgressObject.CurrentSubOperationCode = "PREPARING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject);
            BackupProviderSbl.GetAndPrepareBackupData(BackupHistoryManager, FirstBackupOrPermissionGranted, cancellationTokenSource.Token);
            // Set immediately so FinaliseBackupData still calls SetBackupData if a later step here
            // throws.
            gotBackupData = true;

            string addr = "";
            if (HostMachine != null)
            {
                addr = HostMachine.HostName;
            }

            string versionString = "";
            try
            {
                versionString = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
            catch (Exception ex)
            {
                Tracer.Warn("Cannot get product version - ProductVersion in backup history will be empty", ex);
            }
            OperatingSystemType = HostOperatingSystemType.Unknown;
            try
            {
                OperatingSystemType = GetHostOperatingSystemType();
            }
            catch (Exception ex)
            {
                Tracer.Warn("Cannot get OS details - HostOperatingSystem in backup history will be empty", ex);
            }

            var vmHardwareVersion = string.Empty;
            if (Job.HostType == HostType.VmWare)
            {
                vmHardwareVersion = ProviderFactory.VSphereEnvironmentProvider.GetVirtualMachineHardwareVersion(HostMachine, VirtualMachine);
            }

            // The time zone offset is stored in minutes and ignores daylight saving, since it uses
            // BaseUtcOffset; a UTC+5:30 zone stores 330. With encryption on, the key check value
            // is passed as text.
            NewBackupHistoryEntry = BackupProviderSbl.SetUpNewBackupHistoryEntry(BackupParameters.BackupSourceFiles,
                BackupParameters.AdditionalExclusions, BackupHistoryManager, Job,
                BackupParameters.VersionTime, BackupParameters.SnapshotResult, BackupParameters.SnapshotMetadata,
                VirtualMachine.BackupSettings.UseEncryption ? SblEncKey.GenerateKeyCheckValue().ToString() : string.Empty,
                addr, OperatingSystemType, versionString, vmHardwareVersion, TimeZoneInfo.Local.Id,
                Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes), BackupParameters.VirtualMachineState,
                CdpBackupHistoryTypeMapper.ToCdpBackupHistoryType(CdpBackupType, BackupParameters.CdpBackupTriggerType),
                SnapshotConsistencyType, ConfigurationVersion);

            // Only meaningful after GetAndPrepareBackupData; null for a first backup, which skips
            // the checks below.
            BackupHistory previousBackupEntry = BackupProviderSbl.PreviousSuccessfulBackupEntry;
            BackupHistory mostRecentDeletedEntry = BackupHistoryManager.GetMostRecentDeleted();
            if (mostRecentDeletedEntry != null)
            {
                Tracer.Info("Setting most recent deleted timestamp as: " + mostRecentDeletedEntry.VersionTimestamp.ToLongDateString() + " " + mostRecentDeletedEntry.VersionTimestamp.ToLongTimeString());
                RetentionDateTimeForDtRestore = mostRecentDeletedEntry.VersionTimestamp;
            }
            else
            {
                Tracer.Info("No deleted versions found.");
            }

            // Example: a disk with original capacity 100 GB whose previous version was 120 GB, and
            // no other full-backup reason, is marked MaliciousDelta with sequence number 0 and
            // flagged Modified.
            if (Job.HostType == HostType.VmWare)
            {
                // Force whole disk dedup backup until ESXi snapshot is supported (more advanced disk CBT required)
                foreach (BackupFile maliciousFile in NewBackupHistoryEntry.Files.Where(backupFile => backupFile.OriginalDiskCapacity < backupFile.PreviousVersionFileSize)
                    .Where(backupFile => backupFile.FullBackupReason == FullBackupReason.None))
                {
                    maliciousFile.FullBackupReason = FullBackupReason.MaliciousDelta;
                    maliciousFile.SequenceNumber = 0;
                    maliciousFile.Modified = true;
                }
            }

            if (previousBackupEntry != null)
            {
                // The first three checks compare encryption state against the previous entry's EC
                // hash: turning encryption on or off, or a changed hash, each records a reset
                // reason and stops the job. Only a changed hash uses EncryptionKeyChange; the
                // others use Unknown.
                if (VirtualMachine.BackupSettings.UseEncryption && string.IsNullOrEmpty(previousBackupEntry.ECHash))
                {
                    Tracer.Error("START FROM SCRATCH: Encryption is on and previous EC hash is empty");
                    ResetRequiredDuringNextBackup = true;
                    ResetRequiredDuringNextBackupReason = ResetBackupReason.Unknown;
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_006");
                }
                if (!VirtualMachine.BackupSettings.UseEncryption && !string.IsNullOrEmpty(previousBackupEntry.ECHash))
                {
                    Tracer.Error("START FROM SCRATCH: Encryption is off and previous EC hash is not empty");
                    ResetRequiredDuringNextBackup = true;
                    ResetRequiredDuringNextBackupReason = ResetBackupReason.Unknown;
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_007");
                }
                if (VirtualMachine.BackupSettings.UseEncryption && !string.IsNullOrEmpty(previousBackupEntry.ECHash))
                {
                    bool ecHashChange = BackupProviderSbl.CheckEcHashChange(NewBackupHistoryEntry.ECHash);
                    if (ecHashChange)
                    {
                        Tracer.Error("START FROM SCRATCH: Detected change in EC hash!");
                        ResetRequiredDuringNextBackup = true;
                        ResetRequiredDuringNextBackupReason = ResetBackupReason.EncryptionKeyChange;
                        throw new Exception("ALTERR_BASEBACKUPCONTROLLER_008");
                    }
                }
                // A changed treatment also forces start from scratch, and it is checked only when
                // a previous successful entry exists.
                bool treatmentHashChange = BackupProviderSbl.CheckTreatmentChange();
                if (treatmentHashChange)
                {
                    Tracer.Error("START FROM SCRATCH: Detected change in treatment!");
                    ResetRequiredDuringNextBackup = true;
                    ResetRequiredDuringNextBackupReason = ResetBackupReason.Unknown;
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_009");
                }
            }

            PreparePreviousTimeStamp(previousBackupEntry, NewBackupHistoryEntry.Files);

            Tracer.Info("\"IN PROGRESS\" backup history entry created follows:", NewBackupHistoryEntry);
        }



        /// <summary>
        /// Takes the previous entry's timestamp as the reference and requires every file that is
        /// not excluded and is Modified to name the same previous timestamp. An Unspecified kind is
        /// relabelled Utc without shifting the value. Example: a file naming a previous timestamp
        /// when there is no previous entry fails and throws.
        /// </summary>
        private void PreparePreviousTimeStamp(BackupHistory previousBackupHistory, IEnumerable<BackupFile> newEntryFiles)
        {
            var appliedFiles = newEntryFiles.Where(f => !f.Excluded && f.Modified);
            PreviousTimestamp = previousBackupHistory?.VersionTimestamp;
            if (PreviousTimestamp?.Kind == DateTimeKind.Unspecified)
            {
                PreviousTimestamp = DateTime.SpecifyKind(PreviousTimestamp.Value, DateTimeKind.Utc);
            }

            Tracer.Info("Previous history entry timestamp: " + (PreviousTimestamp?.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") ?? "N/A"));
            foreach (BackupFile file in appliedFiles)
            {
                if (file.PreviousTimestamp != null)
                {
                    // DateTime equality compares ticks only, so the kind relabelling above does
                    // not change the result of this comparison.
                    if (!file.PreviousTimestamp.Equals(PreviousTimestamp))
                    {
                        Tracer.Error($"History entry previous timestamp {PreviousTimestamp} does not match previous backup timestamp {file.PreviousTimestamp}", NewBackupHistoryEntry.ToString());
                        throw new InvalidOperationException("Invalid previous timestamp");
                    }
                }
            }

            // Copied into the descriptor so the main backup and inline retention see the same
            // reference timestamp.
            BackupDescriptor.PreviousTimestamp = PreviousTimestamp;
        }

        /// <summary>
        /// Hook that runs after InitialiseBackup and before AllowOperation is evaluated; empty
        /// here.
        /// </summary>
        protected virtual void PreAllowedOperationCalls()
        {

        }

        /// <summary>
        /// Hook that runs after the history manager exists and before backup data is prepared; its
        /// duration is recorded as a KPI.
        /// </summary>
        protected virtual void PlatformSpecificPreBackupCalls()
        {

        }


        /// <summary>
        /// Only switches progress to COMPLETING with no file total; the real finalisation happens
        /// in DoWork's finally.
        /// </summary>
        protected void PostBackupOperations()
        {
            Tracer.Info("Post backup operations...");
            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);
        }

        /// <summary>
        /// Empty stage that is still timed as the AdditionalOperations KPI.
        /// </summary>
        private void AdditionalOperations()
        {

        }


        /// <summary>
        /// Runs the whole backup and maps every failure to a result instead of throwing. Each catch
        /// builds the result and main error message, and the nested finally always finalises data,
        /// replication, follow-ups and retry handling. The outer path returns the result, which the
        /// finally may have downgraded or turned into Postponed.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            ErrorMessage mainErrorMessage = null;
            BackupOperationResult returnResult = null;
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            // Cleared so the finally block never disposes a folder left from an earlier run of
            // this instance.
            TemporaryFolderProvider = null;
            try
            {
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().Name, methodBase.Name), "Backup Controller: Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");

                StartActiveTime();
                // A job cancelled before it starts throws OperationCanceledException; it is
                // reported as Aborted only if an abort is pending, otherwise the general catch
                // reports Failed.
                if (Job.Cancelled)
                {
                    ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "BACKUP",
                        CurrentSubOperationCode = "CANCELLING"
                    };
                    Abort();
                    throw new OperationCanceledException();
                }
                TemporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger);
                Tracer.Info("Using temporary folder: " + TemporaryFolderProvider.FolderPath);

                InitialiseParameters();
                InitialiseBackup();

                PreAllowedOperationCalls();

                // A refused operation is not an exception: the result is Failed and the
                // VM-not-found flag is set from the error message's extra-detail type.
                if (!BackupControllerCdpProvider.AllowOperation(HostMachine, VirtualMachine, Entity as VirtualMachineIdentifier, BackupLocation, null, StoreQueryOperationWrapper.Component,
                    out mainErrorMessage, out LastSuccessfulBackupForTimezoneCheck, new AllowOperationDelegateSbl(AllowOperation), CurrentCachedConfigDetails.LastSuccessfulBackupVersionTimeUtc))
                {
                    returnResult = BuildOperationResult(BaseResult.Failed);
                    UpdateReturnResultWithVmNotFoundFlag(returnResult, mainErrorMessage);
                }
                else
                {
                    var platformSpecificOperationsKpi = new TimeKeyPerformanceIndicator("PlatformSpecificPreBackupCalls",
                        false);
                    var prepareBackupDataKpi = new TimeKeyPerformanceIndicator("PrepareBackupData", false);
                    var mainBackupOperationsKpi = new TimeKeyPerformanceIndicator("MainBackupOperations", false);
                    var additionalOperationsKpi = new TimeKeyPerformanceIndicator("AdditionalOperations", false);
                    // All four KPIs are registered before any starts, so the summary lists every
                    // stage in order.
                    keyPerformanceIndicators.AddRange(new[] { platformSpecificOperationsKpi, prepareBackupDataKpi, mainBackupOperationsKpi, additionalOperationsKpi });


                    PreBackupOperations();

                    platformSpecificOperationsKpi.Start();
                    PlatformSpecificPreBackupCalls();
                    platformSpecificOperationsKpi.Stop();

                    // DATA RETRIEVAL
                    prepareBackupDataKpi.Start();
                    PrepareBackupData();
                    prepareBackupDataKpi.Stop();

                    mainBackupOperationsKpi.Start();
                    MainBackupOperations();
                    mainBackupOperationsKpi.Stop();

                    additionalOperationsKpi.Start();
                    AdditionalOperations();
                    additionalOperationsKpi.Stop();

                    PostBackupOperations();

                    // WarningIcon can have been raised by a retention failure or a replication
                    // warning during the run.
                    returnResult = BuildOperationResult(BaseResult.Success, WarningIcon);
                }
            }
            catch (ResetException ex)
            {
                // Records the reset requirement and adopts the realm ID from the exception detail,
                // so the reset flag written in FinaliseBackupData points at the affected realm.
                Tracer.Error("Reset Exception", ex);
                ResetRequiredDuringNextBackup = true;
                ResetRequiredDuringNextBackupReason = ex.Detail.Reason;
                BackupParameters.ResetCorruptionDetail = ex.Detail;
                RealmId = ex.Detail.RealmId;
                mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_029", ex), Job.ID, ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Error, false);
                returnResult = BuildOperationResult(BaseResult.Failed);
            }
            catch (ControllerException ex)
            {
                // Keeps the controller's own error message, adds a top-level item and uses the
                // exception's result value cast to BaseResult.
                mainErrorMessage = ex.ErrorMessage;
                mainErrorMessage.AddTopLevelItem("ALTERR_BASEBACKUPCONTROLLER_016", default(ErrorMessageOperationType), null);
                returnResult = BuildOperationResult((BaseResult)ex.BaseResult);
            }
            catch (Exception ex) when (ex.All().OfType<JobPostponedException>().Any())
            {
                // Matches a JobPostponedException anywhere in what ex.All() returns; this filter
                // is checked before the abort filter, so a postponement wins over an abort.
                var jobPostponedEx = ex.All().OfType<JobPostponedException>().First();
                mainErrorMessage = jobPostponedEx.ErrorMessage;
                returnResult = BuildOperationResult(BaseResult.Postponed, warningIcon: true);
                returnResult.PostponedReason = jobPostponedEx.PostponedReason;
            }
            catch (Exception ex) when (IsAbortPending() && ex.All().OfType<OperationCanceledException>().Any())
            {
                // Reported as Aborted with a warning only when an abort is pending and a
                // cancellation exception is found; a cancellation without a pending abort falls to
                // the general catch.
                mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_017"), Job.ID, ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Warning, true);
                returnResult = BuildOperationResult(BaseResult.Aborted, warningIcon: true);
            }
            catch (SharingException ex)
            {
                Tracer.Error("SHARING EXCEPTION:", ex);
                mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_036"), Job.ID, ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Error, false);
                // Carries the failing location's ID and marks the share as unavailable so the
                // error can be tied to that location.
                mainErrorMessage.BackupLocationId = ex.BackupLocationId;
                mainErrorMessage.ShareUnavailable = true;
                returnResult = BuildOperationResult(BaseResult.Failed);
            }
            catch (Exception ex)
            {
                // Error code _030 is used when a recovery action was taken for the exception, _018
                // otherwise.
                Exception newEx = new Exception(OperationHelper.WasRecoveryActionTaken(ex) ? "ALTERR_BASEBACKUPCONTROLLER_030" : "ALTERR_BASEBACKUPCONTROLLER_018", ex);

                Tracer.Error("MAIN EXCEPTION IN CONTROLLER:", newEx);
                mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, newEx, Job.ID, ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Error, false);
                returnResult = BuildOperationResult(BaseResult.Failed);
                networkDropErrorDetected = OperationHelper.WasNetworkDropErrorDetected(ex);
                Tracer.Info((networkDropErrorDetected ? "Network" : "No network") + " drop errors detected");
            }
            finally
            {
                try
                {
                    TimeKeyPerformanceIndicator finalizationOperationsKpi =
                        new TimeKeyPerformanceIndicator("FinalizationOperations", true);
                    keyPerformanceIndicators.Add(finalizationOperationsKpi);

                    if (SblEncKey != null)
                    {
                        // The key is cleared before any finalisation step, so nothing in the
                        // finally block can use it afterwards.
                        SblEncKey.Clear();
                        SblEncKey = null;
                    }

                    if (mainErrorMessage != null)
                    {
                        // Host and VM identity are stamped on the main error, with empty strings
                        // for missing values.
                        mainErrorMessage.HostGuid = Job.HostId ?? "";
                        mainErrorMessage.HostName = Job.HostName ?? "";
                        mainErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        mainErrorMessage.VmName = Job.VmName ?? "";
                        Tracer.Error("MAIN EXCEPTION: Adding main error message object");
                        AddErrorMessage(mainErrorMessage, LogOnlyErrorMessage(mainErrorMessage));
                    }

                    // Release runs before backup data is finalised, and replication finalisation
                    // runs after it so the session end sees the final job result.
                    PlatformSpecificReleaseOperations(returnResult);
                    FinaliseBackupData(returnResult, mainErrorMessage);
                    FinaliseReplication(returnResult, mainErrorMessage);

                    PlatformSpecificFollowUpOperations(returnResult);

                    FollowUpOperations(returnResult);

                    // Saves the working-folder config, then releases the entity lock and store
                    // components; it has to follow FinaliseBackupData, which still uses the
                    // history manager and the CDP provider.
                    FollowUpOperationsCdp(returnResult);
                    if (ProgressObject != null)
                    {
                        ProgressObject.CurrentSubOperationCode = "COMPLETED";
                        SetProgressObject(ProgressObject);
                    }

                    // Failed runs keep their temporary folder; only a successful result disposes
                    // it.
                    if (TemporaryFolderProvider != null && returnResult != null && returnResult.JobResult == BaseResult.Success)
                    {
                        TemporaryFolderProvider.Dispose();
                    }

                    finalizationOperationsKpi.Stop();
                }
                catch (Exception e)
                {
                    Tracer.Error(
                        (returnResult != null && returnResult.JobResult == BaseResult.Success
                            ? "MAIN EXCEPTION: Adding error message encountered in finally block"
                            : "ADDITIONAL EXCEPTION: Adding error message encountered in finally block"), e);
                    // Any failure during finalisation adds error _019 and downgrades a successful
                    // result to Failed.
                    ErrorMessage em = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_BASEBACKUPCONTROLLER_019", e), Job.ID, ErrorMessageOperationType.BackupError,
                        ErrorMessageSeverity.Error, false);
                    AddErrorMessage(em, LogOnlyErrorMessage(em));
                    if (returnResult != null && returnResult.JobResult == BaseResult.Success)
                    {
                        returnResult = BuildOperationResult(BaseResult.Failed);
                    }

                    // FollowUpOperationsCdp may not have reached its unlock, so the entity lock is
                    // released here as well.
                    StopLockingEntityBackupLocation();
                }
                finally
                {
                    // Always runs, even after a finalisation failure, so a failed interim is still
                    // turned into a postponed job.
                    DecideRetryRequired(returnResult);

                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().Name, methodBase.Name), "Backup Controller");

                    // Report result
                    if (returnResult != null)
                    {
                        string result = "CONTROLLER RESULT = " + returnResult.JobResult;

                        // Warnings are mentioned only for successful results.
                        if (returnResult.JobResult == BaseResult.Success && returnResult.HasWarnings)
                        {
                            result += " with Warnings";
                        }

                        Tracer.Info(result);
                    }
                }
            }

            Tracer.Info("Exiting DoWork");
            Tracer.Info("Backup statistics execution summary:", keyPerformanceIndicators); 
            return returnResult;
        }

        /// <summary>
        /// Records the reset flag for this run, then completes the history entry with sizes,
        /// durations and statistics and writes it to the history manager. Reset-flag errors only
        /// warn. Any later failure adds error _014 and downgrades a successful result to Failed.
        /// Without a history entry or manager it only pushes backup data, if prepared, and returns.
        /// </summary>
        protected void FinaliseBackupData(BaseOperationResult returnResult, ErrorMessage mainErrorMessage = null)
        {
            Tracer.Info("Finalizing BackupData");

            try
            {
                try
                {
                    BackupOperationResult backupResult = returnResult as BackupOperationResult;
                    if (backupResult != null && SblBackupLocation != null)
                    {
                        // Cleared first so the result carries at most one updated flag, the one
                        // for this run.
                        backupResult.UpdatedResetFlags.Clear();

                        backupResult.SblLocationUsed = SblBackupLocation;

                        backupResult.LocationUsed =
                            backupLocationsUnshared.ContainsKey(BackupLocation)
                                ? backupLocationsUnshared[BackupLocation]
                                : BackupLocation;

                        ResetFlag resetFlagToRecord = null;
                        // Success records a backup taken at this location with no reset pending. A
                        // non-successful run records one only when a reset reason other than
                        // NoReset is pending, keeping the existing flag's taken, permission and
                        // force values. Otherwise no flag is recorded.
                        if (returnResult.JobResult == BaseResult.Success)
                        {
                            resetFlagToRecord = CreateResetFlag(HostMachine.ClusterId, VirtualMachine.VirtualMachineSystemId,
                                backupResult.LocationUsed, true,
                                false, ResetBackupReason.NoReset, false, false, RealmId.ToString());
                        }
                        else if (ResetFlag != null && ResetRequiredDuringNextBackupReason != ResetBackupReason.NoReset)
                        {
                            resetFlagToRecord = CreateResetFlag(HostMachine.ClusterId, VirtualMachine.VirtualMachineSystemId,
                                backupResult.LocationUsed, ResetFlag.BackupTaken,
                                ResetRequiredDuringNextBackup, ResetRequiredDuringNextBackupReason,
                                ResetFlag.ResetPermissionGranted, ResetFlag.ForceReset, RealmId.ToString());
                        }

                        if (resetFlagToRecord != null)
                        {
                            Tracer.Info("Updated Reset Flag for " + returnResult.JobResult + " backup:", resetFlagToRecord);
                            backupResult.UpdatedResetFlags.Add(resetFlagToRecord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warn("CANNOT BUILD RESET FLAG", ex);
                }

                if (NewBackupHistoryEntry == null || BackupHistoryManager == null)
                {
                    if (BackupHistoryManager != null && gotBackupData)
                    {
                        ProcessSetBackupData(cancellationTokenSource.Token);
                    }

                    Tracer.Info("Returning from finalize backup due to null references");
                    return;
                }

                if (mainErrorMessage != null)
                {
                    // The main error is stored in the entry as a Base64-encoded list of one
                    // message.
                    NewBackupHistoryEntry.ErrorMessageEncoded = ErrorMessageHandler.ConvertToBase64String(new List<ErrorMessage>
                {
                    mainErrorMessage
                });
                }

                // Only success is written here; other outcomes keep the BackupResult the entry had
                // when it was created.
                if (returnResult.JobResult == BaseResult.Success)
                {
                    // If the return result to the job was successful, then update BackupResult
                    NewBackupHistoryEntry.BackupResult = BaseResult.Success;
                }

                // set transformed file sizes (i.e. dedup transformation results)      
                NewBackupHistoryEntry.DeltaSize = NewBackupHistoryEntry.Files
                    .Where(file => file.Updated == true && !SourceFileTypes.IsConfigFile(file.SourceFilePath))
                    .Sum(file => file.DeltaSize);

                NewBackupHistoryEntry.TransmittedSize = NewBackupHistoryEntry.Files
                    .Where(file => file.Updated == true && !SourceFileTypes.IsConfigFile(file.SourceFilePath))
                    .Sum(file => file.TransmittedSize);

                NewBackupHistoryEntry.UncompressedWrittenData = NewBackupHistoryEntry.Files
                            .Where(file => file.Updated && !SourceFileTypes.IsConfigFile(file.SourceFilePath))
                            .Sum(file => file.UncompressedWrittenData);

                try
                {
                    // The CDP provider combines this entry's statistics with the history it
                    // already holds; a failure only logs a warning.
                    BackupControllerCdpProvider.AccumulateBackupHistoryEntryStatistics(NewBackupHistoryEntry, BackupHistoryManager);
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to accumulate statistics", ex);
                }

                returnResult.TotalVmSourceSize = NewBackupHistoryEntry.OriginalSize;
                returnResult.OriginalSizeProcessed = NewBackupHistoryEntry.DeltaSize;
                returnResult.TreatedSizeProcessed = NewBackupHistoryEntry.TransmittedSize;
                returnResult.UncompressedWrittenData = NewBackupHistoryEntry.UncompressedWrittenData;

                long diskSize;
                try
                {
                    // Free space is returned and the total disk size comes through the out
                    // parameter; either failing leaves both result fields unset.
                    returnResult.DiskFreeSpace = ProviderFactory.DriveProvider.GetFreeSpace(BackupLocation, out diskSize);
                    returnResult.DiskSize = diskSize;
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed getting disk size / free space", ex);
                }

                // Dedup state and tracked size are reported only for successful jobs, and each
                // lookup failing only warns.
                if (returnResult.JobResult == BaseResult.Success)
                {
                    try
                    {
                        returnResult.DedupEnabled = VirtualMachine.BackupSettings.DedupEnabled;
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warn("Failed getting dedup enabled", ex);
                    }

                    try
                    {
                        returnResult.TotalSize = BackupControllerCdpProvider.GetTrackedSize(storeInstallationId, inception);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warn("Failed getting BackupLocationTrackedSize", ex);
                    }
                }

                // Durations come from the result's whole-second values; a missing end time becomes
                // the UTC minimum value.
                NewBackupHistoryEntry.ActiveDuration = TimeSpan.FromSeconds(returnResult.ActiveDuration);
                NewBackupHistoryEntry.TotalDuration = TimeSpan.FromSeconds(returnResult.TotalDuration);
                NewBackupHistoryEntry.EndTime = returnResult.TimeEnded?.ToUniversalTime() ?? Lannoto.Common.Core.Constants.MinValueUtc;

                try
                {
                    if (returnResult is BackupOperationResult)
                    {
                        Tracer.Info("CBT validation: " +
                                    (returnResult as BackupOperationResult).CbtBackupStatus + ", " +
                                    (returnResult as BackupOperationResult).CbtValidationStatus);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Cannot log CBT validation status", ex);
                }

                // An entry without an ID has not been stored yet, so it is added; otherwise the
                // stored entry is updated.
                if (string.IsNullOrEmpty(NewBackupHistoryEntry.ID))
                {
                    BackupHistoryManager.AddHistoryEntry(NewBackupHistoryEntry);
                }
                else
                {
                    BackupHistoryManager.UpdateHistoryEntry(NewBackupHistoryEntry);
                }

                BackupControllerCdpProvider?.PopulateTotalProtectedVmDataSizeInResult(returnResult, BackupHistoryManager);

                // The verifying form is used only for a successful job.
                ProcessSetBackupData(cancellationTokenSource.Token, returnResult.JobResult == BaseResult.Success, returnResult.JobResult);

                Tracer.Info("Set FINAL backup history entry as follows:", NewBackupHistoryEntry);
            }
            catch (Exception ex)
            {
                ErrorMessage error = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_014", ex), Job.ID, ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Error, false);
                Tracer.Error(returnResult != null && returnResult.JobResult == BaseResult.Success ? "MAIN EXCEPTION: Adding SetBackupData error message:" : "ADDITIONAL EXCEPTION: Adding extra SetBackupData error message:", ex);
                AddErrorMessage(error, LogOnlyErrorMessage(error));
                if (returnResult != null && returnResult.JobResult == BaseResult.Success)
                {
                    returnResult.JobResult = BaseResult.Failed;
                }
            }
        }

        /// <summary>
        /// Waits for the replication session to end given the backup's result. Cancellation maps to
        /// Aborted and any other failure to Failed with a replication warning. When replication is
        /// on, the result always carries the replication outcome, and a non-successful backup adds
        /// a replication error: _017 when aborted, _041 otherwise.
        /// </summary>
        private void FinaliseReplication(BackupOperationResult returnResult, ErrorMessage mainErrorMessage)
        {
            try
            {
                // With no replication manager, because DoWork failed before it was created, the
                // outcome is the BaseResult default.
                replicationResult = replicationSourceManager?.WaitForReplicationSessionToEnd(returnResult.JobResult, mainErrorMessage) ?? default(BaseResult);
            }
            catch (OperationCanceledException)
            {
                replicationResult = BaseResult.Aborted;
            }
            catch (Exception ex)
            {
                ErrorMessage em = ErrorMessageHandler.BuildFromException(DateTime.Now,
                    new Exception("ALTERR_BASEBACKUPCONTROLLER_040", ex), Job.ID, ErrorMessageOperationType.ReplicationError,
                    ErrorMessageSeverity.Warning, false);
                Tracer.Warn("Failed to end replication session", ex);
                AddErrorMessage(em, LogOnlyErrorMessage(em));
                replicationResult = BaseResult.Failed;
            }
            finally
            {
                // The attached-VM state is read before Dispose so it is not lost.
                var isVmAttachedError = replicationSourceManager?.IsVmAttachedError ?? false;

                replicationSourceManager?.Dispose();

                var backupResult = returnResult;
                backupResult.IsVmAttached = isVmAttachedError;
                if (backupResult != null && PerformReplication)
                {
                    backupResult.ReplicationResult = replicationResult;
                    if (backupResult.JobResult != BaseResult.Success)
                    {
                        string errorMessageId =
                            backupResult.JobResult == BaseResult.Aborted
                                ? "ALTERR_BASEBACKUPCONTROLLER_017"
                                : "ALTERR_BASEBACKUPCONTROLLER_041";
                        ErrorMessage em = ErrorMessageHandler.BuildFromException(DateTime.Now,
                            new Exception(errorMessageId), Job.ID, ErrorMessageOperationType.ReplicationError,
                            ErrorMessageSeverity.Error, false);
                        AddErrorMessage(em, LogOnlyErrorMessage(em));
                    }
                }
            }
        }

        /// <summary>
        /// Scans the event log through the CDP provider for errors during the backup; a scan
        /// failure only warns. Delayed-write errors or a detected network drop switch the store to
        /// super paranoid mode, add warning _032 and request the VssUpgrade post-operation action.
        /// Other suspicious errors add warning _033, but only for a successful job.
        /// </summary>
        protected void FollowUpOperations(BaseOperationResult returnResult)
        {
            Tracer.Info("Follow up operations...");

            uint newErrors = 0;
            long otherErrors = 0;
            try
            {
                if (BackupControllerCdpProvider != null)
                {
                    newErrors = BackupControllerCdpProvider.ScanEventLog(
                        ProviderFactory.EventLogQueryProvider, returnResult, Job, OperativeOptions, BackupHistoryManager,
                        out otherErrors);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("Event log scanning failed", ex);
            }

            if (newErrors > 0 || networkDropErrorDetected)
            {
                if (newErrors > 0)
                {
                    Tracer.Error("Event log indicates delayed write failed errors");
                }

                if (networkDropErrorDetected)
                {
                    Tracer.Error("Network drops were detected");
                }
                // we lost data - enable super paranoid mode
                inception.EnableSuperParanoid();
                Exception newException = new Exception("ALTERR_BASEBACKUPCONTROLLER_032");
                ErrorMessage error = ErrorMessageHandler.BuildFromException(DateTime.Now, newException, Job.ID, ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Error, false);
                error.Severity = ErrorMessageSeverity.Warning;
                AddErrorMessage(error);
                returnResult.PostOperationFlag |= BaseOperationResult.PostOperationFlags.VssUpgrade;
            }
            if (otherErrors > 0 && returnResult.JobResult == BaseResult.Success)
            {
                Tracer.Warn($"Event log indicates suspicious {otherErrors} errors.");
                Exception newException = new Exception("ALTERR_BASEBACKUPCONTROLLER_033");
                ErrorMessage error = ErrorMessageHandler.BuildFromException(DateTime.Now, newException, Job.ID, ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Error, false);
                error.Severity = ErrorMessageSeverity.Warning;
                AddErrorMessage(error);
            }
        }

        /// <summary>
        /// Cached config is saved first because it needs the local folder cache, which
        /// DisposeStoreComponents releases; the persistent folder is removed last and only on
        /// success.
        /// </summary>
        private void FollowUpOperationsCdp(BaseOperationResult returnResult)
        {
            EndWorkingFolder(returnResult);

            StopLockingEntityBackupLocation();

            DisposeStoreComponents();

            RemovePersistentFolder(returnResult);



        }

        /// <summary>
        /// Runs retention inline within the store backup session unless the SkipInlineRetention
        /// option is set or there is no previous backup. Either way RetentionSuccess becomes true
        /// when nothing throws. A failure is only a warning, but it raises WarningIcon and leaves
        /// RetentionSuccess false, so EndWorkingFolder will not save the cached config.
        /// </summary>
        protected void PerformInlineRetention(IStoreBackupSession storeBackupSession)
        {
            try
            {
                if (!BackupControllerOptions.SkipInlineRetention && PreviousTimestamp.HasValue)
                {
                    ProgressObject.CurrentSubOperationCode = "RETENTION";
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;
                    ProgressObject.FileTotal = 0;
                    SetProgressObject(ProgressObject);

                    BackupControllerCdpProvider.PerformInlineRetentionSbl(Job.Entity, BackupParameters.RetentionPolicySettings, storeBackupSession, BackupHistoryManager, 
                        PreviousTimestamp.Value, cancellationTokenSource.Token);
                }

                RetentionSuccess = true;
            }
            catch (Exception ex)
            {
                RetentionSuccess = false;
                Tracer.Warn("Retention failed: ", ex);
                ErrorMessage error = ErrorMessageHandler.BuildFromException(DateTime.Now,
                    new Exception("ALTERR_BASEBACKUPCONTROLLER_005", ex), Job.ID, ErrorMessageOperationType.RetentionError,
                    ErrorMessageSeverity.Warning, false);
                AddErrorMessage(error);
                WarningIcon = true;
            }
        }



        # region Private Methods

        /// <summary>
        /// Rejects an empty primary pool, drive rotation and server locations, then asks the pool
        /// manager for the active location and maps it to the store form.
        /// </summary>
        private void SetActiveBackupLocation()
        {
            Tracer.Info("Getting active location");
            if (BackupPreloadedConfig.PrimaryRepositoryPool == null ||
                BackupPreloadedConfig.PrimaryRepositoryPool.BackupLocations == null ||
                BackupPreloadedConfig.PrimaryRepositoryPool.BackupLocations.Count == 0)
            {
                Tracer.Error("No backup location set for this VM - primary backup must be aborted");
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_026");
            }
            if (BackupPreloadedConfig.PrimaryRepositoryPool.IsDriveRotation())
            {
                Tracer.Error("Drive rotation for primary backup is not supported - primary backup must be aborted");
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_043");
            }
            if (BackupPreloadedConfig.PrimaryRepositoryPool.BackupLocations.OfType<ServerBackupLocation>().Any())
            {
                Tracer.Error("ServerBackupLocation detected - this is not supported for primary backup");
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_015");

            }
            BackupLocation = ProviderFactory.BackupLocationPoolManager.GetActiveLocation(BackupPreloadedConfig.PrimaryRepositoryPool);

            SblBackupLocation = BackupLocationMapper.ToSblBackupLocation(BackupLocation);

            if (BackupLocation == null)
            {
                Tracer.Error("Cannot take a backup with a null Backup Location");
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_004");
            }
        }

        /// <summary>
        /// When replication is on, the replication pool must hold at least one server location. The
        /// active location is used only if it is of server type, otherwise
        /// ReplicationBackupLocation stays null without an error. Its credential must be a user
        /// account.
        /// </summary>
        private void SetReplicationBackupLocation()
        {
            Tracer.Info("Getting replication location");
            if (PerformReplication)
            {
                if (BackupPreloadedConfig.ReplicationRepositoryPool == null ||
                    BackupPreloadedConfig.ReplicationRepositoryPool.BackupLocations == null ||
                    !BackupPreloadedConfig.ReplicationRepositoryPool.BackupLocations.Any())
                {
                    Tracer.Error("Replication is enabled but no replication backup location set for this VM - primary backup must be aborted");
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_037");
                }
                if (!BackupPreloadedConfig.ReplicationRepositoryPool.BackupLocations.OfType<ServerBackupLocation>().Any())
                {
                    Tracer.Error("No ServerBackupLocation detected - replication backup location should be of type server");
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_038");
                }
                BackupLocation replicationBackupLocation =
                    ProviderFactory.BackupLocationPoolManager.GetActiveLocation(BackupPreloadedConfig.ReplicationRepositoryPool);
                if (replicationBackupLocation.LocationType == LocationType.Server)
                {
                    Tracer.Info("Backup Location ID: " + replicationBackupLocation.ID + " is a Server Backup Location for replication");
                    ReplicationBackupLocation = (ServerBackupLocation)replicationBackupLocation;
                    Tracer.Info($"Server backup location has been set to : {ReplicationBackupLocation}");
                    if (ReplicationBackupLocation.Credential.CredentialType == CredentialTypes.UserAccount)
                    {
                        Tracer.Info("Credential: " + ReplicationBackupLocation.Credential.Username + " is a User Account so it is valid");
                    }
                    else
                    {
                        Tracer.Error("Credential ID: " + ReplicationBackupLocation.Credential.ID + " is not a User Account");
                        // The credential ID is appended after the |^| separator so the error text
                        // can name it.
                        throw new Exception("ALTERR_BASEBACKUPCONTROLLER_039|^|" + ReplicationBackupLocation.Credential.ID);
                    }
                }
            }
        }

        /// <summary>
        /// A real manager is created only when replication is performed; otherwise a no-op manager
        /// stands in. Either way StartSession is called. The real one receives callbacks for
        /// warnings, fetching mapping databases and decompressing files.
        /// </summary>
        private void InitialiseReplicationSourceManager()
        {
            if (PerformReplication)
            {
                Tracer.Info("Performing replication");

                replicationSourceManager = new VmReplicationSourceManager(HostMachine, VirtualMachine,
                    BackupPreloadedConfig.SecondaryRepositoryPools,
                    BackupPreloadedConfig?.ReplicationRepositoryPool?.ID, ReplicationBackupLocation,
                    BackupPreloadedConfig.LicenseDetails, Job.OperationTime,
                    cancellationTokenSource.Token, LogReplicationWarning, replicationDataTransmitterFactory,
                    new Proxy(ProviderFactory.ProfileFolderProvider, Logger), ReplicationControllerOptions,
                    SessionPersistentTempFolderProvider, FetchMappingDatabaseIfNotFound, DecompressFile, 
                    Logger);

                ProgressObject.ReplicationInProgress = true;
                SetProgressObject(ProgressObject);
            }
            else
            {
                Tracer.Info("Replication not enabled or paused");
                replicationSourceManager = new VmNoReplicationSourceManager();
            }

            replicationSourceManager.StartSession();
        }

        /// <summary>
        /// Downloads the store's mapping file for the given version into the temporary folder under
        /// the name MappingDatabaseHelper produces, and returns its path for the replication
        /// manager.
        /// </summary>
        private string FetchMappingDatabaseIfNotFound(DateTime version)
        {
            IStoreQueryOperation store = StoreQueryOperationWrapper.Component;

            string fileName = MappingDatabaseHelper.GetMappingFileName(Entity, version, true, true);
            string filePath = Path.Combine(TemporaryFolderProvider.FolderPath, fileName);

            using (var fs = new CompatibleFileStream(filePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, Logger))
            {
                store.DownloadMappingFileForVersion(Entity, version, fs, true, cancellationTokenSource.Token);
            }

            return filePath;
        }

        /// <summary>
        /// Lets the replication manager import a first-version seed using the selected realm's
        /// block sizes and the offsite key, republishing progress through the callback.
        /// </summary>
        private void CheckReplicationFirstVersionSeedImport(RealmSelector realmSelector)
        {
            replicationSourceManager.FirstVersionSeedImport(Job, realmSelector, blockSizeParameters,
                BackupPreloadedConfig.OffsiteEncryptionKey, ProgressObject,
                p =>
                {
                    SetProgressObject(p);
                });
        }

        /// <summary>
        /// Replication problems become warnings and raise WarningIcon; they never fail the backup
        /// here.
        /// </summary>
        private void LogReplicationWarning(Exception ex)
        {
            AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, ex, Job.ID,
                ErrorMessageOperationType.ReplicationError, ErrorMessageSeverity.Warning, false));
            WarningIcon = true;
        }

        /// <summary>
        /// Does nothing when encryption is off. Otherwise it derives an AES-256 key from the
        /// password and a fixed pepper constant, and this must happen before the realm selector
        /// takes the key's check value.
        /// </summary>
        private void PrepareEncryption()
        {
            if (!VirtualMachine.BackupSettings.UseEncryption)
            {
                return;
            }

            if (string.IsNullOrEmpty(Password))
            {
                throw new InvalidOperationException("VM has encryption enabled but no password was supplied");
            }

            SblEncKey = EncryptionKey.Create(EncryptionAlgorithm.Aes256, Password, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000);
        }

        /// <summary>
        /// LicenseDetails must be non-null here because its Edition is passed on.
        /// </summary>
        protected void CheckFreeSpace(ExtendedStoreSourceDescriptor[] sourceDescriptors)
        {
            BackupControllerCdpProvider.CheckFreeSpace(sourceDescriptors, BackupParameters.FreeSpaceOverride, ProviderFactory.ProfileFolderProvider, BackupProviderSbl, BackupPreloadedConfig.LicenseDetails.Edition);
        }

        /// <summary>
        /// When replication is on, downloads the uncompressed mapping file for this backup's
        /// timestamp, compresses it and uploads the compressed copy. Milestone backups use
        /// milestone file names. The stream is rewound after the download because compression reads
        /// from the current position.
        /// </summary>
        protected void UploadReplicationMapping()
        {
            if (BackupDescriptor.PerformReplication)
            {
                IStoreQueryOperation store = StoreQueryOperationWrapper.Component;

                string tempPath = TemporaryFolderProvider.FolderPath;

                bool milestone = BackupDescriptor.CdpBackupType == CdpBackupType.Milestone;

                string mappingCompressedFileName =
                    MappingDatabaseHelper.GetMappingFileName(((EntityDescriptor)BackupDescriptor).Entity, BackupDescriptor.BackupTimestamp, true, milestone);
                string mappingCompressedFilePath = Paths.Combine(tempPath, mappingCompressedFileName);

                string mappingUncompressedFileName =
                    MappingDatabaseHelper.GetMappingFileName(((EntityDescriptor)BackupDescriptor).Entity, BackupDescriptor.BackupTimestamp, false, milestone);
                string mappingUncompressedFilePath = Paths.Combine(tempPath, mappingUncompressedFileName);

                using (var mappingFs = new CompatibleFileStream(Paths.Combine(tempPath, mappingUncompressedFileName), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, null))
                {
                    store.DownloadMappingFileForVersion(((EntityDescriptor)BackupDescriptor).Entity,
                        BackupDescriptor.BackupTimestamp, mappingFs, false, default(CancellationToken));
                    mappingFs.Seek(0, SeekOrigin.Begin);

                    Tracer.Info("Compressing mapping file for replication: " + mappingCompressedFileName);
                    ChannelExpress.Compress(mappingFs, mappingCompressedFilePath, Lannoto.Store.Foundation.Providers.Common.Constants.ChannelExpressDegreeOfParallelism, default(CompressionAlgorithm));
                }

                replicationSourceManager.UploadMappingFile(mappingCompressedFilePath);
            }
        }

        /// <summary>
        /// Builds the realm selector, selects or creates the realm, then builds the entity session
        /// descriptor that depends on RealmId; the selector is returned for the cached-config and
        /// seed-import steps.
        /// </summary>
        private RealmSelector CreateBackupContext(Deadline deadline)
        {
            Tracer.Info((FirstBackupOrPermissionGranted ? "Opening or creating" : "Opening") + " realm");

            RealmSelector realmSelector = PrepareRealmSelector();

            SetupRealm(deadline, realmSelector);

            SetEntitySessionOperationDescriptor();

            Tracer.Info("Performed realm selection");


            return realmSelector;
        }

        /// <summary>
        /// Each component is disposed and nulled, so a second call does nothing.
        /// </summary>
        private void DisposeStoreComponents()
        {
            if (StoreQueryOperationWrapper != null)
            {
                StoreQueryOperationWrapper.Dispose();
                StoreQueryOperationWrapper = null;
            }

            if (localFolderCacheWrapper != null)
            {
                localFolderCacheWrapper.Dispose();
                localFolderCacheWrapper = null;
            }

            if (RealmSessionWrapper != null)
            {
                RealmSessionWrapper.Dispose();
                RealmSessionWrapper = null;
            }
        }

        /// <summary>
        /// Per-session folder for replication uploads; RemovePersistentFolder deletes it only after
        /// a successful job, so a failed run leaves it in place.
        /// </summary>
        private void CreatePersistentTemporaryFolder()
        {
            SessionPersistentTempFolderProvider = ProviderFactory.GetIPersistentTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp);
        }

        private void RemovePersistentFolder(BaseOperationResult result)
        {
            if (result != null && result.JobResult == BaseResult.Success)
            {
                if (SessionPersistentTempFolderProvider != null)
                {
                    SessionPersistentTempFolderProvider.Delete();
                }
            }
        }

        /// <summary>
        /// Updates the cached config only after a successful job whose retention also succeeded. It
        /// records the version time and, for milestones, the milestone time. A forced
        /// crash-consistent run only warns if the last application-consistent attempt failed. Other
        /// runs set or clear that marker and record the application-consistent time before the
        /// config is saved.
        /// </summary>
        private void EndWorkingFolder(BaseOperationResult result)
        {
            if (result != null && result.JobResult == BaseResult.Success && RetentionSuccess)
            {
                CurrentCachedConfigDetails.LastSuccessfulBackupVersionTimeUtc = BackupParameters.VersionTime;
                if (CdpBackupType == CdpBackupType.Milestone)
                {
                    Tracer.Info("Setting last successful milestone version to: " + Job.OperationTimeUtc);
                    CurrentCachedConfigDetails.LastSuccessfulMilestoneTimeUtc = Job.OperationTimeUtc;
                }
                // reset app-consistent fail marker
                if (crashConsistentForced)
                {
                    // mark warning if skip vss and last crash fail
                    if (CurrentCachedConfigDetails.LastApplicationConsistentFailed)
                    {
                        Tracer.Warn("Last Application-Consistent failed: set warning");
                        result.HasWarnings = true;
                    }

                }
                else
                {
                    // non-forced crash (driven by host/vm or config)
                    if (SnapshotConsistencyType == BackupHistoryConsistencyType.CrashConsistent || 
                        (SnapshotConsistencyType == BackupHistoryConsistencyType.Mixed && VirtualMachine.BackupSettings.SkipVss))
                    {
                        Tracer.Info("CrashConsistent not forced success");
                        // crash success
                        CurrentCachedConfigDetails.LastApplicationConsistentFailed = false;

                    }
                    // non-forced application
                    else
                    {
                        Tracer.Info("CrashConsistent not forced failed: set warning marker for next backups");
                        // app/mixed success, mark as candidate
                        CurrentCachedConfigDetails.LastApplicationConsistentFailed = true;
                    }
                    Tracer.Info("Setting last successful Application-Consistent time to: " +
                                Job.OperationTimeUtc);
                    CurrentCachedConfigDetails.LastSuccessfulApplicationConsistentUtc = Job.OperationTimeUtc;
                }

                Tracer.Info("CurrentCachedconfigDetails", CurrentCachedConfigDetails);

                LocalFolderCache.SaveDataToEntityFolder(CurrentCachedConfigDetails,
                    FileAndFolderNames.WorkingFolderCachedConfig);
            }
        }

        /// <summary>
        /// A failed interim backup becomes Postponed with warnings and warning _034, so it can be
        /// retried; aborted or postponed interims and every milestone keep their result.
        /// InterimFailed is set only when the job has no postponed reason of its own.
        /// </summary>
        private void DecideRetryRequired(BaseOperationResult result)
        {
            if (result != null && result.JobResult == BaseResult.Failed && CdpBackupType == CdpBackupType.Interim)
            {
                Tracer.Info("Forcing failed interim retry");
                try
                {
                    ErrorMessage em = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_034"), Job.ID, ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Warning, false);
                    result.JobResult = BaseResult.Postponed;
                    result.HasWarnings = true;
                    if (Job.PostponedReason == PostponedReason.None)
                    {
                        result.PostponedReason = PostponedReason.InterimFailed;
                    }
                    AddErrorMessage(em);
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to set followup job for failed interim:", ex);
                }
            }
        }

        /// <summary>
        /// Requires CurrentCachedConfigDetails, so it runs after ComputeCdpBackupType.
        /// </summary>
        private void UpdateCachedConfigWithRealmDetails()
        {
            CurrentCachedConfigDetails.RealmGuid = RealmId;
        }

        /// <summary>
        /// Refuses a backup whose version time is not later than the last successful backup. Both
        /// times are rebuilt as UTC from their components, which drops fractions of a second and
        /// relabels the kind without converting. Example: a last backup at 10:15:30 and a new one
        /// at 10:15:30.4 compare equal and throw _035.
        /// </summary>
        protected void PostVssTimeZoneCheck()
        {
            Tracer.Info("LastSuccessfulBackupForTimezoneCheck = " +
                        LastSuccessfulBackupForTimezoneCheck.ToString("yyyy-MM-dd HH:mm:ss",
                            CultureInfo.InvariantCulture));
            Tracer.Info("BackupParameters.VersionTime = " +
                        BackupParameters.VersionTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

            if (LastSuccessfulBackupForTimezoneCheck != DateTime.MinValue)
            {
                // Compare dates in UTC to remove timezone differences (all DateTime values should be in UTC)
                DateTime lastSuccessfulDateTimeUtc = new DateTime(
                    LastSuccessfulBackupForTimezoneCheck.Year,
                    LastSuccessfulBackupForTimezoneCheck.Month,
                    LastSuccessfulBackupForTimezoneCheck.Day,
                    LastSuccessfulBackupForTimezoneCheck.Hour,
                    LastSuccessfulBackupForTimezoneCheck.Minute,
                    LastSuccessfulBackupForTimezoneCheck.Second,
                    DateTimeKind.Utc);

                DateTime currentBackupDateTimeUtc = new DateTime(
                    BackupParameters.VersionTime.Year,
                    BackupParameters.VersionTime.Month,
                    BackupParameters.VersionTime.Day,
                    BackupParameters.VersionTime.Hour,
                    BackupParameters.VersionTime.Minute,
                    BackupParameters.VersionTime.Second,
                    DateTimeKind.Utc);

                if (lastSuccessfulDateTimeUtc.CompareTo(currentBackupDateTimeUtc) >= 0)
                {
                    throw new Exception("ALTERR_BASEBACKUPCONTROLLER_035|^|" + LastSuccessfulBackupForTimezoneCheck.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                }
            }
        }

        protected void SetVirtualMachineConfigurationVersion()
        {
            // A null result, which happens on hosts without this version information, falls back
            // to "3.0".
            var configurationVersion = Lannoto.Providers.HyperV.VirtualMachineSettings.GetVmConfigurationVersion(VirtualMachine.VirtualMachineSystemId);
            if (configurationVersion == null)
            {
                Tracer.Info("Windows 2008R2 doesn't support V2. Therefore we can't get the HyperV configuration version.");
                configurationVersion = "3.0";
            }

            Tracer.Info($"HyperV configuration version {configurationVersion}.");
            ConfigurationVersion = configurationVersion;
        }

        /// <summary>
        /// Sets the VirtualMachineNotFound post-operation flag when the error's extra-detail type
        /// includes VirtualMachine.
        /// </summary>
        private void UpdateReturnResultWithVmNotFoundFlag(BaseOperationResult returnResult, ErrorMessage mainErrorMessage)
        {
            if (returnResult == null)
            {
                return;
            }

            if (mainErrorMessage.ErrorMessageExtraDetailType.HasFlag(ErrorMessageExtraDetailType.VirtualMachine))
            {
                returnResult.PostOperationFlag |= BaseOperationResult.PostOperationFlags.VirtualMachineNotFound;
            }
        }

		/// <summary>
		/// Callback for the replication manager; both paths must be non-empty before ChannelExpress
		/// decompresses with the store's degree of parallelism and default compression.
		/// </summary>
		private void DecompressFile(string sourceFile, string destinationFile)
		{
			if (string.IsNullOrEmpty(sourceFile))
			{
				throw new ArgumentNullException(nameof(sourceFile));
			}

			if (string.IsNullOrEmpty(destinationFile))
			{
				throw new ArgumentNullException(nameof(destinationFile));
			}

			Lannoto.Common.DataTransfer.Tubes.ChannelExpress.Decompress(sourceFile, destinationFile, Lannoto.Store.Foundation.Providers.Common.Constants.ChannelExpressDegreeOfParallelism, default(CompressionAlgorithm));
		}

        #endregion

        /// <summary>
        /// The returned value is passed to AddErrorMessage. It is false for Milestone and Scheduled
        /// types and for Interim messages below Error severity; it is true for Interim errors and
        /// for any other type. Example: an Interim warning gives false, an Interim error gives
        /// true.
        /// </summary>
        protected bool LogOnlyErrorMessage(ErrorMessage message)
        {
            // for milestones, logging main imported from store level
            // for others, we log warnings as info (not warning)
            // for interims, we log errors as info (so as not to spike the cdp tile with too many errors)
            return !(CdpBackupType == CdpBackupType.Milestone || CdpBackupType == CdpBackupType.Scheduled
                || (CdpBackupType == CdpBackupType.Interim && message.Severity != ErrorMessageSeverity.Error));
        }


        /// <summary>
        /// Logs host, VM and pool configuration; encryption key overrides appear only as presence
        /// flags, and secondary pools as a list of quoted label-ID pairs or the text "null".
        /// </summary>
        private void LogConfigurationProperties()
        {
            Tracer.Info("Configuration", new Dictionary<string, dynamic>
            {
                {
                    "HostMachine",
                    new Dictionary<string, dynamic>
                    {
                        { "HostName", HostMachine.HostName },
                        { "HostLabel", HostMachine.HostLabel },
                        { "HostAddress", HostMachine.HostAddress },
                        { "HostType", HostMachine.HostType },
                        { "AutoBackupAllVms", HostMachine.AutoBackupAllVms },
                        { "EncryptionKeyOverride", !string.IsNullOrEmpty(HostMachine.EncryptionKeyOverride) }
                    }
                },
                {
                    "VirtualMachine",
                    new Dictionary<string, dynamic>
                    {
                        { "VirtualMachineName", VirtualMachine.VirtualMachineName },
                        { "EncryptionKeyOverride", !string.IsNullOrEmpty(VirtualMachine.EncryptionKeyOverride) },
                        { "HostId", VirtualMachine.HostId },
                        { "LastKnowNodeCache", VirtualMachine.LastKnowNodeCache },
                        { "VirtualMachineSystemId", VirtualMachine.VirtualMachineSystemId },
                        { "VirtualMachineType", VirtualMachine.VirtualMachineType },
                        {
                            "BackupSettings",
                            new Dictionary<string, dynamic>
                            {
                                { "ReplicationEnabled", VirtualMachine.BackupSettings.ReplicationEnabled },
                                { "ReplicationActive", VirtualMachine.BackupSettings.ReplicationActive }
                            }
                        }
                    }
                },
                {
                    "BackupPreloadedConfig",
                    new Dictionary<string, dynamic>
                    {
                        { "PrimaryRepositoryPool", BackupPreloadedConfig.PrimaryRepositoryPool?.PoolLabel },
                        {
                            "SecondaryRepositoryPools",
                            BackupPreloadedConfig.SecondaryRepositoryPools == null ||
                            !BackupPreloadedConfig.SecondaryRepositoryPools.Any()
                                ? "null"
                                : string.Join(",",
                                    BackupPreloadedConfig.SecondaryRepositoryPools.Select(
                                        x => "'" + x.PoolLabel + "'-" + "'" + x.ID + "'"))
                        },
                        { "ReplicationRepositoryPool", BackupPreloadedConfig.ReplicationRepositoryPool?.PoolLabel }
                    }
                }
            });
        }

        /// <summary>
        /// Built once with the current location, key and store address and then reused, so all
        /// backup-location management sessions of the run share the same descriptor.
        /// </summary>
        private LocationOperationDescriptor GetLocationOperationDescriptor()
        {
            if (locationOperationDescriptor == null)
            {
                locationOperationDescriptor = new LocationOperationDescriptor(JobId, Job.StoreAuthToken,
                    Job.OperationTimeUtc, SessionType.BackupLocationManagement, SblBackupLocation, "VMB9", SblEncKey, false, false, BackupPreloadedConfig.SblStoreServiceDetails.Address);
            }

            return locationOperationDescriptor;
        }

        /// <summary>
        /// Inside a backup-location management session, tests the connection only for Manual or
        /// Unknown triggers, then selects the realm within the deadline. Creating a realm is
        /// allowed only when FirstBackupOrPermissionGranted holds. The realm ID is also stored in
        /// the job's retrospective, which SetOperationRetrospective must already have created.
        /// </summary>
        private void SetupRealm(Deadline deadline, RealmSelector realmSelector)
        {
            RealmSelectionDescriptor rsd = new RealmSelectionDescriptor(realmSelector,
                FirstBackupOrPermissionGranted, Entity);
            using (inception.StartBackupLocationManagementSession(GetLocationOperationDescriptor(), cancellationTokenSource.Token))
            {
                // the head backup type or milestone is triggered by the user, so we want to check the connection
                // anyway the connection should be checked eventually before starting main backup
                if (BackupParameters.CdpBackupTriggerType == CdpBackupTriggerType.Manual ||
                    BackupParameters.CdpBackupTriggerType == CdpBackupTriggerType.Unknown)
                {
                    SblCommonHelper.TestConnection(BackupLocation, inception);
                }
                else
                {
                    Tracer.Verbose("Skipping test connection");
                }
                using (IComponentWrapper<IRealmSelectionProvider> realmSelectionProviderWrapper = inception.CreateRealmSelectionProvider(rsd))
                {
                    IRealmSelectionProvider realmSelectionProvider = realmSelectionProviderWrapper.Component;

                    RealmId = realmSelectionProvider.SelectRealm(deadline);

                    Tracer.Info(String.Format("Selected SBL realm: {0}", RealmId));

                    BackupRetrospective br = (BackupRetrospective)this.Job.OperationRetrospective;
                    br.RealmId = this.RealmId;
                }
            }
        }

        /// <summary>
        /// Logs at Info without an exception and at Error with one, tagging the message with this
        /// controller and the method's name.
        /// </summary>
        protected void Log(MethodBase methodBase, string message, Exception ex = null)
        {
            if (ex == null)
            {
                Tracer.Info(message, this, methodBase.Name);
            }
            else
            {
                Tracer.Error(message, ex, this, methodBase.Name);
            }
        }

        /// <summary>
        /// Data is written directly to the mapping on a first backup, or when CDP is disabled and
        /// every source changes fully or not at all. Example: CDP off with one source Full and one
        /// None gives true; any partial change range gives false. CdpEnabled.Value throws when it
        /// is null and the first-backup test is false.
        /// </summary>
        protected BackupOperationDescriptor GetBackupOperationDescriptor(bool isFirstBackup)
        {
            bool writeDirectToMapping = isFirstBackup || (!VirtualMachine.BackupSettings.CdpEnabled.Value && SourceDescriptors.All(desc => desc.ChangeRangeType == ChangeRangeTypes.Full || desc.ChangeRangeType == ChangeRangeTypes.None));

            Tracer.Info($"writeDirectToMapping {writeDirectToMapping}");

            bool cdpEnabledOnBackupLocationInPast = BackupPreloadedConfig.CdpEnabledOnBackupLocationInPast;
            // Skip the cdpEnabledOnBackupLocationInPast check for the Qa_Tests as it may have been set to true after a previous backup, in the same session.
            if (cdpBackupTypeQaCheck == CdpBackupTypeQaCheck.FileFound)
            {
                Tracer.Info($"QA Override file found. Setting {nameof(BackupPreloadedConfig.CdpEnabledOnBackupLocationInPast)} to {true} " +
                            $"in backup operation descriptor (original: {cdpEnabledOnBackupLocationInPast})");
                cdpEnabledOnBackupLocationInPast = true;
            }

            return new BackupOperationDescriptor(CdpBackupType,
                BackupParameters.VersionTime,
                VirtualMachine.BackupSettings.DedupEnabled,
                writeDirectToMapping,
                cdpEnabledOnBackupLocationInPast,
                BackupHistoryManager,
                PreviousTimestamp
                );
        }
    }
}
