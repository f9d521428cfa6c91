/*
 * Copies the newest successful local V7 backup of one virtual machine to its secondary location.
 * That location is a local or network folder, a remote server driven through a session and job
 * API, or cloud storage. DoWork runs InitialiseParameters, InitialiseLocations,
 * PreOffsiteBackupOperations, MainOffsiteBackupOperations and PostOffsiteBackupOperations in that
 * order, and each step reads fields the earlier ones filled. MainOffsiteBackupOperations picks
 * LocalOffsite, AzureOffsite or RemoteOffsite by destination type, and each of these ends in
 * UploadVm. Keep-alive timers run on timer threads and abort the job through the shared
 * keepAliveFailed flag, while DoWork always builds a result and tries to attach a destination
 * reset flag.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.Hashes;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Common;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.Tables;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Vss;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Tables;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Vss;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Data.SecondaryTargetParameters;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;
using Lannoto.Providers.CommonControllers;
using Lannoto.Providers.ControllersV5;
using Lannoto.Providers.ControllersV7.Helpers;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Stores;
using Lannoto.Providers.Deduplication.Stores.RecordBased;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using Lannoto.Resources.Strings;
using RenvaNor.Contracts.CloudStorage.Errors;
using Timer = System.Timers.Timer;

#endregion

namespace Lannoto.Providers.ControllersV7.OffsiteControllers
{
    /// <summary>
    /// Runs one offsite copy job. Most fields below start empty and are filled step by step during
    /// DoWork, then read by later steps. Calling a private step before the ones it depends on
    /// leaves those fields null.
    /// </summary>
    public class LocalSecondaryBackupController : BaseOperationController
    {
        /// <summary>
        /// Tracks the cloud keep-alive session. The timer callback only renews while the state is
        /// not NotStarted. Ending tells the callback that a renewal failure comes from the session
        /// being torn down, so it must not abort the job. StopAzureSessionTimer only acts while the
        /// state is not NotStarted.
        /// </summary>
        private enum AzureSessionState
        {
            NotStarted,
            Started,
            Ending
        }

        /// <summary>
        /// Maps each network location produced by sharing a local drive (only when running
        /// remotely) back to the local location it came from. Job history, reset flag lookup and
        /// the final result use the mapped value, so they always record the unshared location. Only
        /// NetworkBackupLocation results are added, and each key is added once.
        /// </summary>
        private readonly Dictionary<BackupLocation, BackupLocation> backupLocationsUnshared =
            new Dictionary<BackupLocation, BackupLocation>();

        /// <summary>
        /// Serialises and deserialises the JSON payloads of instructions exchanged with the remote
        /// server: retention, migration status, initialisation and rebuild state.
        /// </summary>
        private readonly JsonSerializer jsonSerializer = new JsonSerializer();

        /// <summary>
        /// Set only when DoWork catches a ResetException that concerns the target. Together with
        /// the reason on the next line, it goes into the reset flag written on failure. When no
        /// such exception occurs, the flag stays false and the reason keeps its
        /// BackupStorageContents default.
        /// </summary>
        private bool resetRequiredDuringNextBackup;
        private ResetBackupReason resetRequiredDuringNextBackupReason = ResetBackupReason.BackupStorageContents;

        /// <summary>
        /// One telemetry instance is shared by the SecondaryBackup source and whichever target
        /// provider is built, so both sides of a copy report into the same object.
        /// </summary>
        private readonly Telemetry telemetry = new Telemetry();

        public LocalSecondaryBackupController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
        }

        #region Variables

        private Host hostMachine;
        private VirtualMachine virtualMachine;
        private bool splaLicense;
        private string licenseKey;
        private IDisposableTemporaryFolderProvider temporaryFolderProvider; // Used to store dedup data
        private IBackupHistoryManager backupHistoryManager;
        private IConfigurationProvider configurationProvider;
        /// <summary>
        /// Newest successful history entry found across all source realms by
        /// SetSourceLocationDetails. Its VersionTimestamp selects the version being copied, and its
        /// ECHash is checked against the derived key.
        /// </summary>
        private BackupHistory latestBackupHistoryEntry;
        /// <summary>
        /// History entry produced on the target after the copy by the target logic provider.
        /// BuildOperationResult counts files and sizes from it when there is no server result.
        /// </summary>
        private BackupHistory updatedBackupHistoryEntry;
        private string vmBackupFolder;
        private string realmFolder;
        /// <summary>
        /// Built in PreOffsiteBackupOperations from the key algorithm, the key check value and the
        /// encoded partition of the winning source realm. It is handed to every target path to pick
        /// or create the matching realm on the destination.
        /// </summary>
        private RealmSelector partialTargetRealmSelector;
        private BackupLocation sourceBackupLocation;
        private BackupLocation destinationBackupLocation;
        /// <summary>
        /// Set only when the destination is a server location. RemoteOffsite reads its address,
        /// ports, credential and seeding threshold without a null check.
        /// </summary>
        private ServerBackupLocation serverBackupLocation;
        /// <summary>
        /// Set only when the destination is a cloud location. AzureOffsite reads its credential
        /// from this field.
        /// </summary>
        private CloudBackupLocation cloudBackupLocation;
        private Guid realmId;
        private string encodedPartition;
        private string password;
        private HashTools hashTools;
        private EncryptionKey encKeyBackupLocation;
        private OffsiteCopyPreloadedConfig offsiteCopyPreloadedConfig;
        private OffsiteCopyParameters offsiteCopyParameters;
        /// <summary>
        /// Reset flag matched to the destination by GetResetFlagBasedOnLocation. It is an empty
        /// ResetFlag when no stored flag matched.
        /// </summary>
        private ResetFlag resetFlag;
        /// <summary>
        /// Session id returned by StartSession. Every later instruction, the keep-alive and
        /// EndSession send it.
        /// </summary>
        private string sessionId;
        private Proxy clientProxy;
        private SecondaryTargetLogicProvider secondaryTargetLogic;
        private ControlConnectionDetails connectionDetails;
        private StartBusTransferResponse startBusTransferResponse;
        /// <summary>
        /// Shared by the remote and cloud paths. Each path creates its own timer with a 20 second
        /// interval and attaches its own Elapsed handler.
        /// </summary>
        private Timer sessionKeepAliveTimer;
        /// <summary>
        /// Set from timer threads when the session can no longer be kept alive. Catch blocks use it
        /// to turn the resulting cancellation into an error instead of a plain abort.
        /// </summary>
        private bool keepAliveFailed;
        /// <summary>
        /// Time of the first keep-alive failure in the current run of consecutive failures. It is
        /// reset to null by the next successful keep-alive.
        /// </summary>
        private DateTime? keepAliveFirstFailure;
        /// <summary>
        /// Set while the cloud renewal callback runs. A tick that arrives during a slow renewal
        /// returns at once instead of renewing twice.
        /// </summary>
        private bool keepAliveInProgress;
        private string sourceWorkingDirectory;
		private string targetWorkingDirectory;
        /// <summary>
        /// Set as soon as PreOffsiteBackupOperations has read the source history. DoWork then
        /// writes that history back only if it was actually read.
        /// </summary>
        private bool gotBackupData;
        /// <summary>
        /// Result returned by the server's EndJob on the remote path. When present,
        /// BuildOperationResult takes file counts and sizes from it instead of from local history.
        /// </summary>
        private BaseOperationResult serverBaseOperationResult;
        private ControlEvents controlEvents;
        /// <summary>
        /// True only when the server asked for the V7 migration key and it was sent. MigratedToV7
        /// is reported only if migrationResult then ends as Success.
        /// </summary>
        private bool migrationRequired;
        private V7MigrationResult migrationResult;
        private AzureSessionState azureSessionState;
        /// <summary>
        /// Created only by LocalOffsite and filled by SetAffectedVMs. On the cloud and remote paths
        /// it stays null in the result.
        /// </summary>
        private DataVerificationResults dataVerificationResults;

        #endregion

        /// <summary>
        /// Validates the job parameters, creates the configuration provider used by every later
        /// step, and publishes the first progress state. It must run before InitialiseLocations,
        /// which needs both offsiteCopyParameters and configurationProvider.
        /// </summary>
        private void InitialiseParameters()
        {
            if (Job.OperationParameters == null)
            {
                throw new ArgumentNullException("Job", "BaseOperationParameters are not not set to an instance");
            }

            // Compares exact runtime types, so a subclass of OffsiteCopyParameters is rejected
            // here even though the as-cast below would accept it.
            if (Job.OperationParameters.GetType() != typeof (OffsiteCopyParameters))
            {
                throw new InvalidCastException("BaseOperationParameters are not of type BackupParameters");
            }

            offsiteCopyParameters = Job.OperationParameters as OffsiteCopyParameters;

            if (offsiteCopyParameters != null && Logger != null)
            {
                Logger.Trace(this,
                    MethodBase.GetCurrentMethod(),
                    "OffsiteCopyParameters: SeedToDisk: " + offsiteCopyParameters.SeedToDisk);
                if (offsiteCopyParameters.OffsiteLocationOverride != null)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "OffsiteCopyParameters: BackupLocationOverride: true");
                    Logger.Trace(this,
                        MethodBase.GetCurrentMethod(),
                        "OffsiteCopyParameters: BackupLocationOverride: " + offsiteCopyParameters.OffsiteLocationOverride);
                }
            }

            // The configuration provider supplies the timeouts and repository settings read by the
            // wait loops, repository providers and verification providers later in the run.
            this.configurationProvider = this.ProviderFactory.DedupProvider.CreateConfigurationProvider(
                ProviderFactory.ProfileFolderProvider,
                Logger);

            this.ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "OFFSITEBACKUP",
                CurrentSubOperationCode = "PREPARING"
            };
            this.SetProgressObject(this.ProgressObject, false);
        }

        /// <summary>
        /// Finds the newest successful backup of this job's VM across all offsite-partition realms
        /// of the source store. It scans each realm's tracking file for VmIdPayload records
        /// matching the job's cluster and VM, then loads that VM's history. It keeps the entry with
        /// the latest VersionTimestamp and records its VM folder, realm folder, realm id and
        /// encoded partition. It needs sourceBackupLocation, sourceWorkingDirectory,
        /// configurationProvider and offsiteCopyPreloadedConfig already set.
        /// </summary>
        private void SetSourceLocationDetails()
        {
            // Short lock deadline for opening the source repository. It is passed only to Open,
            // not to the later tracking file locks.
            var timeoutDeadline = new Deadline(Constants.DedupFileLockShortTimeout);
	        var sourceRepositoryProvider = new RepositoryProvider(this.sourceBackupLocation, this.configurationProvider, this.sourceWorkingDirectory, Logger, FileAndFolderNames.V7BasePath);
            sourceRepositoryProvider.Open(FileMode.Open, timeoutDeadline); // Opens secondary partition

            // The dedup service id is needed below to list only the realms of this service, so
            // without it no realm can be chosen.
            if (offsiteCopyPreloadedConfig.DedupServiceDetails == null)
            {
                this.Log(
                    MethodBase.GetCurrentMethod().Name,
                    "Source Dedup Service Details are null",
                    null);
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_065");
            }

            // Get ALL realms in store:
            var allSourceRealms = sourceRepositoryProvider.GetAllRealms(
                RepositoryProvider.BackupPartitionType.Offsite,
                offsiteCopyPreloadedConfig.DedupServiceDetails.Id);

            // An empty store means there is nothing to copy, so the job fails before any history
            // is read.
            if (!allSourceRealms.Any())
            {
                Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    "Cannot take an offsite copy since there aren't any realms for the local location");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_069");
            }

            Logger.Trace(
                this,
                MethodBase.GetCurrentMethod(),
                "Looping through realms...");

            // Loop through all realms in store & obtain backup history & check which has the most recent backup
            foreach (var sourceRealm in allSourceRealms)
            {
                // A realm can be listed while its folder is gone. It is skipped instead of failing
                // the whole job.
                if (!FolderOp.Exists(sourceRepositoryProvider.RepoPathProvider.GetRealmFolder(sourceRealm.RealmId)))
                {
                    Logger.Trace(
                        this,
                        MethodBase.GetCurrentMethod(),
                        "Skipping inexistent realm folder: " + sourceRealm.RealmId);
                    continue;
                }

                Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    "Checking: " + sourceRealm.RealmId);

                // SelectRealm makes the tracking file lock and SelectedRealmPathProvider below
                // refer to this realm. Without it they would still point at the previously checked
                // realm.
                sourceRepositoryProvider.SelectRealm(sourceRealm.RealmId, FileMode.Open);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Realm selected");

                // The tracking file is read under a lock that is released when the using block
                // ends. All matching VMs of this realm are processed while it is held.
                using (var locker = sourceRepositoryProvider.LockAndOpenTrackingFile(FileMode.Open, FileAccess.Read))
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Locked tracking file");

                    // Select the records with the Virtual Machines
                    var allVirtualMachinesInRealm = locker.ReadAll()
                        .Where(x => x.Category == Record.Categories.VmIdPayload)
                        .Select(x => (VmIdPayload)x.Payload);

                    foreach (var vm in allVirtualMachinesInRealm)
                    {
                        // Both ids are compared case-insensitively, and both must match. A VM with
                        // the same system id in another cluster is ignored.
                        if (vm.ClusterId.Equals(Job.ClusterId, StringComparison.OrdinalIgnoreCase) &&
                            vm.VmId.Equals(Job.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                        {
                            // First check health of backup by checking metadata file exists:
                            sourceRepositoryProvider.CheckVmHealth(
                                Job.CustomerId,
                                Job.ClusterId,
                                Job.VirtualMachineSystemId);

                            // If the VM folder exists and the metadata file is present we will continue on to check it for latest backup
                            var vmFolderLocation = sourceRepositoryProvider.SelectedRealmPathProvider.GetVmFolder(
                                vm.CustomerId,
                                vm.ClusterId,
                                vm.VmId);
                            var partitionPhysicalFolder = sourceRepositoryProvider.SelectedRealmPathProvider.DataFolder;

                            var historyManager = this.ProviderFactory.GetIBackupHistoryManagerInstance(
                                vmFolderLocation,
                                this.sourceWorkingDirectory,
                                this.ProviderFactory.BackupPathProvider.BackupDataDbFileName,
                                Logger);

                            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Getting backup data from " + vmFolderLocation);
                            historyManager.GetBackupData();

                            // Takes at most one entry: the latest with a Success result.
                            // FirstOrDefault yields null when this realm has no successful backup.
                            var currentBackupHistory =
                                historyManager.GetLatestHistoryEntries(1, BaseResult.Success, true).FirstOrDefault();

                            if (currentBackupHistory != null)
                            {
                                Logger.Trace(
                                    this,
                                    MethodBase.GetCurrentMethod(),
                                    "Latest backup for this realm: " +
                                    currentBackupHistory.VersionTimestamp.ToLongDateString() + " " +
                                    currentBackupHistory.VersionTimestamp.ToLongTimeString());
                            }

                            // Keeps only strictly newer entries. With realm A at 10:00, realm B at
                            // 12:00 and realm C at 12:00, A is taken first, B replaces it, and C
                            // is skipped because the comparison is >= 0. When nothing has been
                            // chosen yet, the candidate is taken even if its history is null, so a
                            // later realm can still replace it.
                            if (this.latestBackupHistoryEntry != null)
                            {
                                if (currentBackupHistory == null || this.latestBackupHistoryEntry == null)
                                {
                                    continue;
                                }

                                if (this.latestBackupHistoryEntry.VersionTimestamp.CompareTo(
                                        currentBackupHistory.VersionTimestamp) >= 0)
                                {
                                    continue;
                                }
                            }

                            // If the history we are retrieving is newer than any we already have then we update the latest history:
                            Logger.Trace(
                                this,
                                MethodBase.GetCurrentMethod(),
                                "Setting as latest available");

                            this.latestBackupHistoryEntry = currentBackupHistory;
                            this.vmBackupFolder = vmFolderLocation;
                            this.realmFolder = partitionPhysicalFolder;
                            this.realmId = sourceRealm.RealmId;
                            this.encodedPartition = sourceRealm.EncodedPartition;
                        }
                    }
                }
            }

            // Fails when no matching VM in any realm had a successful history entry, even if a VM
            // folder was found.
            if (this.latestBackupHistoryEntry == null)
            {
                Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    "Cannot take an offsite copy since there aren't any recorded successful backups in the primary history");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_067");
            }

            // SpecifyKind only relabels the Kind as UTC without shifting the clock value. The
            // previous timestamps of every file are relabelled the same way, so later comparisons
            // treat all of them consistently.
            this.latestBackupHistoryEntry.VersionTimestamp = DateTime.SpecifyKind(
                this.latestBackupHistoryEntry.VersionTimestamp,
                DateTimeKind.Utc);
            foreach (var fileEntry in this.latestBackupHistoryEntry.Files)
            {
                if (fileEntry.PreviousTimestamp.HasValue)
                {
                    fileEntry.PreviousTimestamp = DateTime.SpecifyKind(fileEntry.PreviousTimestamp.Value, DateTimeKind.Utc);
                }
            }

            // The loop leaves whichever realm it checked last selected, so the winning realm is
            // selected again before anything else uses this repository.
            sourceRepositoryProvider.SelectRealm(this.realmId, FileMode.Open);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Realm selected");

            Logger.Trace(
                this,
                MethodBase.GetCurrentMethod(),
                "VM backup folder with latest local version: " + this.vmBackupFolder);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Realm ID with latest local version: " + this.realmId);
            Logger.Trace(
                this,
                MethodBase.GetCurrentMethod(),
                "Latest Local Version: " + this.latestBackupHistoryEntry.VersionTimestamp);
        }

        /// <summary>
        /// Picks the source location from the VM's primary pool. The pool must be non-empty and
        /// must not contain any server location. It runs after
        /// ConvertLocalSharedLocationsToNetworkLocations, so on a remote run the pool may already
        /// hold network locations made from shared local drives.
        /// </summary>
        private void SetLocalActiveBackupLocation()
        {
            if (this.virtualMachine.PrimaryRepositoryPool?.BackupLocations == null ||
                this.virtualMachine.PrimaryRepositoryPool.BackupLocations.Count == 0)
            {
                Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    "No primary backup location configured.  Abort.");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_240");
            }

            if (this.virtualMachine.PrimaryRepositoryPool.BackupLocations.OfType<ServerBackupLocation>().Any())
            {
                Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    "ServerBackupLocation detected as a source location for offsite copy - this is not supported as a primary location.  Abort.");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_002");
            }

            // InitialiseLocations checks the returned location for null right after this call and
            // fails the job if none was picked.
            this.sourceBackupLocation =
                this.ProviderFactory.BackupLocationPoolManager.GetActiveLocation(this.ProviderFactory.DriveProvider, Logger, this.virtualMachine.PrimaryRepositoryPool, false);

            Logger.Trace(
                this,
                MethodBase.GetCurrentMethod(),
                $"Active backup location set to: {this.sourceBackupLocation}");
        }

        /// <summary>
        /// Picks the destination: the override from the job parameters wins, otherwise the active
        /// location of the secondary pool is used. It then records the location in the job
        /// retrospective and sets serverBackupLocation or cloudBackupLocation. The retrospective
        /// must already exist, because every branch casts it to OffsiteCopyRetrospective, and
        /// InitialiseLocations overwrites CopiedToLocation right after this call.
        /// </summary>
        private void SetDestinationActiveBackupLocation()
        {
            BackupLocation activeBackupLocation;
            if (this.offsiteCopyParameters.OffsiteLocationOverride != null)
            {
                activeBackupLocation = this.offsiteCopyParameters.OffsiteLocationOverride;
            }
            else
            {
                // Drive rotation is refused only when it includes a server location. A single
                // server location passes, two local drives pass, and a server location plus a
                // local drive throws.
                if (this.virtualMachine.SecondaryRepositoryPool.BackupLocations.Count > 1 &&
                    this.virtualMachine.SecondaryRepositoryPool.BackupLocations.OfType<ServerBackupLocation>().Any())
                {
                    Logger.Trace(
                        this,
                        MethodBase.GetCurrentMethod(),
                        "Multiple ServerBackupLocations detected (drive rotation) - drive rotation of Server Locations is not supported.  Abort.");
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_003");
                }

                activeBackupLocation = this.ProviderFactory.BackupLocationPoolManager.GetActiveLocation(this.ProviderFactory.DriveProvider, Logger, this.virtualMachine.SecondaryRepositoryPool, false);
            }

            this.destinationBackupLocation = activeBackupLocation;

            // Set current active location and override credential if required
            if (activeBackupLocation.LocationType == LocationType.Server)
            {
                Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    string.Format(
                        "Backup Location ID: {0} is a Server Backup Location",
                        activeBackupLocation.ID));
                this.serverBackupLocation = (ServerBackupLocation) activeBackupLocation;

                // Force the version to be B2.
                serverBackupLocation.AosVersion = AosVersion.B2;

                Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    string.Format("Server backup location has been set to : {0}", serverBackupLocation));

                // Only user account credentials are accepted. Their id and user name are copied
                // into the retrospective. Any other credential type fails the job with the
                // credential id appended after the |^| separator.
                if (this.serverBackupLocation.Credential.CredentialType == CredentialTypes.UserAccount)
                {
                    // set job vars = credential:
                    ((OffsiteCopyRetrospective) this.Job.OperationRetrospective).UserId = this.serverBackupLocation.Credential.ID;
                    ((OffsiteCopyRetrospective) this.Job.OperationRetrospective).UserName = this.serverBackupLocation.Credential.Username;
                    Logger.Trace(
                        this,
                        MethodBase.GetCurrentMethod(),
                        string.Format(
                            "Credential: {0} is a User Account so it is valid",
                            this.serverBackupLocation.Credential.Username));
                }
                else
                {
                    Logger.Trace(
                        this,
                        MethodBase.GetCurrentMethod(),
                        string.Format(
                            "Credential ID: {0} is not a User Account",
                            this.serverBackupLocation.Credential.ID));
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_004|^|" + this.serverBackupLocation.Credential.ID);
                }
            }
            else if (activeBackupLocation is LocalBackupLocation)
            {
                var localBackupLocation = (LocalBackupLocation) activeBackupLocation;
                ((OffsiteCopyRetrospective) this.Job.OperationRetrospective).CopiedToLocation = localBackupLocation;
            }
            else if (activeBackupLocation is NetworkBackupLocation)
            {
                var networkLocation = (NetworkBackupLocation) activeBackupLocation;
                ((OffsiteCopyRetrospective) this.Job.OperationRetrospective).CopiedToLocation = networkLocation;
            }
            else if (activeBackupLocation is CloudBackupLocation)
            {
                this.cloudBackupLocation = (CloudBackupLocation) activeBackupLocation;
                ((OffsiteCopyRetrospective) this.Job.OperationRetrospective).CopiedToLocation = this.cloudBackupLocation;
            }
            else
            {
                Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    string.Format(
                        "Unexpected Server Backup Location Type.  At this point we are expecting a Local or Network location. LocationID: {0}",
                        activeBackupLocation.ID));
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_005|^|" + activeBackupLocation.ID);
            }
        }

        /// <summary>
        /// When running remotely, replaces each local location in the override, the primary pool
        /// and the secondary pool with a shared network equivalent, and records the mapping in
        /// backupLocationsUnshared. The pools are edited in place on the VirtualMachine object
        /// taken from the preloaded config, so Job.PreloadedConfig sees the converted pools too.
        /// When running locally it changes nothing.
        /// </summary>
        private void ConvertLocalSharedLocationsToNetworkLocations()
        {
            if (!Remote)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name,
                    "Controller is not running remotely.  No need to use shared path");
                return;
            }

            if (this.offsiteCopyParameters.OffsiteLocationOverride != null && Remote &&
                this.offsiteCopyParameters.OffsiteLocationOverride is LocalBackupLocation)
            {
                var networkLocation =
                    this.ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(ProviderFactory.DriveProvider, ProviderFactory.ShareableLocationProvider, Logger,
                        (LocalBackupLocation) this.offsiteCopyParameters.OffsiteLocationOverride, this.hostMachine, this.RemoteInvokerAddress);

                // Only results that actually are network locations are remembered. Anything else
                // is used as returned but is not mapped.
                if (networkLocation is NetworkBackupLocation && !this.backupLocationsUnshared.ContainsKey(networkLocation))
                {
                    this.backupLocationsUnshared.Add(networkLocation, this.offsiteCopyParameters.OffsiteLocationOverride);
                }

                this.offsiteCopyParameters.OffsiteLocationOverride = networkLocation;
            }

            // Checked after the override conversion, so a missing primary pool still fails the job
            // even when an override was given.
            if (this.virtualMachine.PrimaryRepositoryPool == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_064");
            }

            var convertedPrimaryRepositoryPool = new List<BackupLocation>();
            // A failure while sharing a primary drive is not caught here. It propagates and fails
            // the job, unlike the secondary pool below.
            foreach (var backupLocation in this.virtualMachine.PrimaryRepositoryPool.BackupLocations)
            {
                if (Remote && backupLocation is LocalBackupLocation)
                {
                    var networkLocation =
                        this.ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(ProviderFactory.DriveProvider, ProviderFactory.ShareableLocationProvider, Logger,
                            (LocalBackupLocation) backupLocation, this.hostMachine, this.RemoteInvokerAddress);

                    if (networkLocation is NetworkBackupLocation && !this.backupLocationsUnshared.ContainsKey(networkLocation))
                    {
                        this.backupLocationsUnshared.Add(networkLocation, backupLocation);
                    }

                    convertedPrimaryRepositoryPool.Add(networkLocation);
                }
                else
                {
                    convertedPrimaryRepositoryPool.Add(backupLocation);
                }
            }

            // The pool list object is kept and its contents are swapped, so every holder of this
            // pool sees the converted locations.
            this.virtualMachine.PrimaryRepositoryPool.BackupLocations.Clear();
            this.virtualMachine.PrimaryRepositoryPool.BackupLocations.AddRange(convertedPrimaryRepositoryPool);

            if (this.virtualMachine.SecondaryRepositoryPool == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_064");
            }

            var convertedSecondaryRepositoryPool = new List<BackupLocation>();
            foreach (var backupLocation in this.virtualMachine.SecondaryRepositoryPool.BackupLocations)
            {
                // Each secondary drive is converted on its own. A drive that cannot be shared is
                // logged and left out of the rotation instead of failing the job.
                try
                {
                    if (Remote && backupLocation is LocalBackupLocation)
                    {
                        var networkLocation =
                            this.ProviderFactory.BackupLocationPoolManager.GetSharedLocalBackupLocationIfNecessary(ProviderFactory.DriveProvider, ProviderFactory.ShareableLocationProvider, Logger,
                                (LocalBackupLocation) backupLocation, this.hostMachine, this.RemoteInvokerAddress);

                        if (networkLocation is NetworkBackupLocation && !this.backupLocationsUnshared.ContainsKey(networkLocation))
                        {
                            this.backupLocationsUnshared.Add(networkLocation, backupLocation);
                        }

                        convertedSecondaryRepositoryPool.Add(networkLocation);
                    }
                    else
                    {
                        convertedSecondaryRepositoryPool.Add(backupLocation);
                    }
                }
                catch (Exception e)
                {
                    Logger.Trace(
                        this,
                        MethodBase.GetCurrentMethod(),
                        "Failed to convert a shared  offsite physical drive in drive rotation to a network location.  If there are other drives in the rotation then these will be used.  If there is only one then the operation will fail.",
                        e);
                }
            }

            this.virtualMachine.SecondaryRepositoryPool.BackupLocations.Clear();
            this.virtualMachine.SecondaryRepositoryPool.BackupLocations.AddRange(convertedSecondaryRepositoryPool);

            // With two drives in rotation where one fails to share, one remains and the job
            // continues. With a single drive that fails, the pool is empty and the job fails here.
            if (this.virtualMachine.SecondaryRepositoryPool.BackupLocations.Count == 0)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Drive must be shared in order for the host to access it");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_001");
            }
        }

        /// <summary>
        /// Resolves every location and key the copy needs, in a fixed order. It loads or reuses the
        /// preloaded config, converts shared drives, picks the source, creates the retrospective,
        /// picks the destination, and looks up the reset flag. It then derives the encryption key
        /// and finally locates the newest source backup. Each step reads fields set by the ones
        /// before it.
        /// </summary>
        private void InitialiseLocations()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Initialising locations...");

            this.ProgressObject.CurrentSubOperationCode = "PREPARING";
            this.ProgressObject.ShowMarquee = true;
            this.ProgressObject.AllowAbort = false;
            this.SetProgressObject(this.ProgressObject, false);

            // Rejects an offsite job on a Hyper-V host whose override is a local location with
            // ConnectedToHost set.
            if (Job.HostType == HostType.HyperV && Job.JobType.OperationType == JobOperationType.OffsiteBackup &&
                offsiteCopyParameters.OffsiteLocationOverride is LocalBackupLocation &&
                ((LocalBackupLocation) offsiteCopyParameters.OffsiteLocationOverride).ConnectedToHost != null)
            {
                Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    "VMware Seed to disk to a HyperV host is not supported");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_238");
            }

            // Preloaded config may already be on the job. If not, it is read from the config
            // database once and stored back on the job for any later reader.
            this.offsiteCopyPreloadedConfig = Job.PreloadedConfig as OffsiteCopyPreloadedConfig;

            if (this.offsiteCopyPreloadedConfig == null)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "PreloadedConfig is NULL. Must call GetConfigurationData");
                this.offsiteCopyPreloadedConfig = (OffsiteCopyPreloadedConfig) GetConfigurationData(this.Job, this.ProviderFactory.Config, this.ProviderFactory.LicensingProvider, this.configurationProvider, this.ProviderFactory.DedupProvider, ProviderFactory.ProfileFolderProvider, Logger);
                this.Job.PreloadedConfig = this.offsiteCopyPreloadedConfig;
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Setting controller variables from PreloadedConfig");

            this.hostMachine = this.offsiteCopyPreloadedConfig.HostMachine;

            // A cluster id is required: the reset flags and the VM matching in
            // SetSourceLocationDetails are keyed by cluster.
            if (string.IsNullOrEmpty(this.hostMachine.ClusterId))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cluster ID cannot be empty");
                throw new Exception("ALTERR_BASEBACKUPCONTROLLER_003");
            }

            this.virtualMachine = this.offsiteCopyPreloadedConfig.VirtualMachine;
            // Offsite copies are always encrypted, so a missing key fails the job here, before any
            // location work.
            this.password = this.offsiteCopyPreloadedConfig.EncryptionKey;
            if (string.IsNullOrEmpty(this.password))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Offsite backup must be encrypted");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_011");
            }

            // License details are optional. Without them the result reports no SPLA and a null
            // license key.
            if (this.offsiteCopyPreloadedConfig.LicenseDetails != null)
            {
                this.splaLicense = this.offsiteCopyPreloadedConfig.LicenseDetails.Spla;
                this.licenseKey = this.offsiteCopyPreloadedConfig.LicenseDetails.LicenseKey;
            }

            Logger.Trace(this,
                MethodBase.GetCurrentMethod(),
                $"Remote Invoker Address: {this.RemoteInvokerAddress}");

            // Conversion must come before both location pickers, because they choose from the
            // converted pools and rely on the mapping table it fills.
            this.ConvertLocalSharedLocationsToNetworkLocations();

            this.SetLocalActiveBackupLocation();
            if (this.sourceBackupLocation == null)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "LocalBackupLocation was not set. Offsite copy cannot be taken");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_020");
            }

            // The retrospective is created here, before SetDestinationActiveBackupLocation, which
            // casts it and writes into it.
            Job.OperationRetrospective = new OffsiteCopyRetrospective
            {
                Host = hostMachine,
                VirtualMachine = virtualMachine
            };

            // When the source is a shared network path made from a local drive, the history
            // records the original local location instead.
            if (this.backupLocationsUnshared.ContainsKey(this.sourceBackupLocation))
            {
                // Detected that the source backup location needs to use a unshared version for history purposes.
                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Shared source backup location {sourceBackupLocation} found. Using unshared location {backupLocationsUnshared[sourceBackupLocation]} for JobHistory");
                ((OffsiteCopyRetrospective)Job.OperationRetrospective).CopiedFromLocation = this.backupLocationsUnshared[this.sourceBackupLocation];
            }
            else
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                    $"{sourceBackupLocation} is not a shared source backup location. Using it for JobHistory");
                ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedFromLocation = this.sourceBackupLocation;
            }

            SetDestinationActiveBackupLocation();
            if (this.backupLocationsUnshared.ContainsKey(destinationBackupLocation))
            {
                // Detected that the destination backup location needs to use a unshared version for history purposes.
                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Shared destination backup location {destinationBackupLocation} found. Using unshared location {backupLocationsUnshared[destinationBackupLocation]} for JobHistory");
                ((OffsiteCopyRetrospective)Job.OperationRetrospective).CopiedToLocation = this.backupLocationsUnshared[destinationBackupLocation];
            }
            else
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                    $"{destinationBackupLocation} is not a shared destination backup location. Using it for JobHistory");
                ((OffsiteCopyRetrospective) Job.OperationRetrospective).CopiedToLocation = destinationBackupLocation;
            }

            // The reset flag is looked up after the destination is known.
            // GetResetFlagBasedOnLocation throws when the preloaded config or its reset flag list
            // is null.
            this.resetFlag = GetResetFlagBasedOnLocation(this.destinationBackupLocation);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "ResetFlag obtained");
            Logger.Trace(this, MethodBase.GetCurrentMethod(), this.resetFlag.GetLogInformation());

            if (string.IsNullOrEmpty(this.password))
            {
                throw new InvalidOperationException("Encryption key must be provided for offsite copies");
            }

            // The key check value of this key is compared with the source history's ECHash and
            // sent to the target as the EC hash. Changing any input here changes that value, and
            // the check in PreOffsiteBackupOperations then rejects existing backups.
            this.encKeyBackupLocation = EncryptionKey.Create(EncryptionAlgorithm.Aes256Gcm, this.password, Constants.DedupPwdPepper, 100000);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Encryption Key Prepared");

            // Extract location details from backup history and set source location:
            SetSourceLocationDetails();

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Calculated VM backup folder as: " + this.vmBackupFolder);
            if (this.vmBackupFolder == null)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot perform an offsite copy without a VM Backup Folder");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_022");
            }
        }

        /// <summary>
        /// Loads the chosen VM's source history, verifies that the derived key matches the one the
        /// local backup used, and builds the realm selector for the target. It relies on
        /// vmBackupFolder, latestBackupHistoryEntry, encKeyBackupLocation and encodedPartition from
        /// InitialiseLocations.
        /// </summary>
        private void PreOffsiteBackupOperations()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Started PreOffsiteBackupOperations");
            this.backupHistoryManager = this.ProviderFactory.GetIBackupHistoryManagerInstance(this.vmBackupFolder, this.sourceWorkingDirectory, this.ProviderFactory.BackupPathProviderV7.BackupDataDbFileName, Logger);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Getting local backup history");
            this.backupHistoryManager.GetBackupData(true);
            // Set immediately after reading, so DoWork writes the history back even if a later
            // step fails.
            this.gotBackupData = true;

            // A non-empty ECHash must equal the current key's check value, compared
            // case-insensitively as strings. A mismatch means the key changed since the local
            // backup, and the job fails until a new local backup is taken. An empty ECHash skips
            // the check.
            if (!string.IsNullOrEmpty(this.latestBackupHistoryEntry.ECHash))
            {
                if (!this.latestBackupHistoryEntry.ECHash.Equals(
                        this.encKeyBackupLocation.GenerateKeyCheckValue().ToString(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Trace(
                        this,
                        MethodBase.GetCurrentMethod(),
                        "START FROM SCRATCH: Detected change in Local EC hash.  We do not show a start from scratch message here but just show a normal error asking the user to retake the local backup first.");
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_024");
                }
            }
            else
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Local backup does not have encryption enabled but a master encryption key was found. Local EC mismatch check skipped");
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), this.offsiteCopyParameters.SeedToDisk ? "Wan Location = Seed" : "Wan Location = Not Seed");

            this.ProgressObject.CurrentSubOperationCode = "CONNECTING";
            this.ProgressObject.ShowMarquee = true;
            this.ProgressObject.AllowAbort = false;
            this.SetProgressObject(this.ProgressObject, false);

            // The selector combines the algorithm and key check value of the current key with the
            // source realm's encoded partition. A target realm is matched on all three.
            this.partialTargetRealmSelector = new RealmSelector
            {
                EncryptionAlgo = this.encKeyBackupLocation.AlgorithmId,
                KeyCheckValue = encKeyBackupLocation.GenerateKeyCheckValue(),
                EncodedPartition = this.encodedPartition
            };
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "PreOffsiteBackupOperations Completed");
        }

        /// <summary>
        /// Passed as a factory delegate to the target logic providers so they can create history
        /// managers for target folders.
        /// </summary>
        private IBackupHistoryManager GetBackupHistoryManager(string vmFolder, string workingDirectory, string backupDataDbFilename, ILogProvider logger)
        {
            return ProviderFactory.GetIBackupHistoryManagerInstance(vmFolder, workingDirectory, backupDataDbFilename, logger);
        }

        /// <summary>
        /// Passed as a factory delegate to the target logic providers, which create rollback
        /// providers over a given history manager and VM folder.
        /// </summary>
        private IRollbackProvider GetRollbackProvider(IBackupHistoryManager historyManager, string vmFolder, ILogProvider logger)
        {
            return ProviderFactory.GetIRollbackProviderDedup(historyManager, vmFolder, logger);
        }

        /// <summary>
        /// Runs one copy through a target provider. It attaches progress, handles V7 migration on
        /// server destinations, calls Start and then copies the VM. It returns true when data was
        /// copied and false when Start returns false, which the log treats as the backup already
        /// being present. End is sent and the progress handler removed on every exit path.
        /// </summary>
        private bool UploadVm(BackupDescriptor backupDescriptor, SecondaryBackup secondaryBackup, ISecondaryTargetBackupProvider secondaryTargetBackupProvider)
        {
            secondaryBackup.Progress = this.ProgressObject;
            secondaryBackup.ProgressEvent += this.OnProgressEvent;

            // Migration is checked before Start, because the remote target must finish migrating
            // its store before data is sent. For non-server destinations the check returns false
            // at once.
            this.migrationRequired = this.V7MigrationRequiredAndSendKey();

            // V7 MIGRATION: Wait for migration to complete
            if (this.migrationRequired)
            {
                this.migrationResult = this.WaitForMigrationToComplete();
            }

            try
            {
                if (secondaryTargetBackupProvider.Start())
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Secondary target provider started");

                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting VM Copy");
                    secondaryBackup.CopyVm(backupDescriptor, secondaryTargetBackupProvider, this.controlEvents);
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "VM Copied successfully");
                    return true;
                }

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Secondary backup was already found");
                return false;
            }
            catch (Exception ex)
            {
                // Unwraps the exception to classify it. A cancellation rethrows the original
                // wrapped exception with `throw;`, which keeps the stack. Anything else is wrapped
                // in a new exception with the unwrapped cause as inner, so callers see one error
                // code for every copy failure.
                var fail = WrappedException.Unwrap(ex);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed copying VM", fail);

                if (fail is OperationCanceledException)
                {
                    fail = ex;
                }
                else
                {
                    fail = new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_041", fail);
                }

                if (fail == ex)
                {
                    throw;
                }

                throw fail;
            }
            finally
            {

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Sending end command");
                // End is sent even after a failure or cancellation, so the target provider always
                // gets its closing call before the handler is removed.
                secondaryTargetBackupProvider.End();
                secondaryBackup.ProgressEvent -= this.OnProgressEvent;
            }
        }

        /// <summary>
        /// Copies to a local or network destination. It builds the target logic, starts the target
        /// backup, rebuilds the target realm when needed, uploads, and then updates target history
        /// from the upload statistics or from the previous entry. Affected VMs and debug file lists
        /// are collected in the finally block, even on failure.
        /// </summary>
        private void LocalOffsite(BackupDescriptor backupDescriptor, SecondaryBackup secondaryBackup)
        {
            IDataVerificationProvider targetDataVerificationProvider = null;
            try
            {
                Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    string.Format(
                        "Destination location is of type {0} - Initialising target logic provider",
                        this.destinationBackupLocation.LocationType));

                // The DedupEnabled setting is copied from the VM into the job parameters before
                // the target logic reads the job.
                this.offsiteCopyParameters.DedupEnabled = this.virtualMachine.BackupSettings.DedupEnabled;

                // The results object must exist before SetAffectedVMs adds realms to it in the
                // finally block below.
                CreateDataVerificationResult(destinationBackupLocation);

                this.secondaryTargetLogic = new SecondaryTargetLogicProvider(
                    this.destinationBackupLocation,
                    this.Job,
                    this.latestBackupHistoryEntry,
                    this.partialTargetRealmSelector,
                    this.resetFlag,
                    this.offsiteCopyPreloadedConfig.ResetFlags,
                    this.offsiteCopyPreloadedConfig.DedupServiceDetails,
                    this.encKeyBackupLocation.GenerateKeyCheckValue().ToString(),
                    false,
                    this.ProviderFactory.DedupProvider,
                    this.ProviderFactory.ProfileFolderProvider,
                    this.ProviderFactory.BackupPathProviderV7,
                    this.ProviderFactory.BackupLocationPoolManager,
                    this.ProviderFactory.PathTimestampProvider,
                    this.ProviderFactory.DriveProvider,
                    this.virtualMachine.SecondaryRepositoryPool,
                    this.GetBackupHistoryManager,  // as the secondary is never deduped we won't use dedup here.
                    this.GetRollbackProvider,
                    this.temporaryFolderProvider,
                    Logger);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Secondary target logic - Starting backup");
                // StartBackup fills VmBackupFolder, RealmFolder, RepoProvider, DedupService,
                // BackupDescriptor, PrevVersionTimestamp and TargetWorkingDirectory. Everything
                // below reads those.
                this.secondaryTargetLogic.StartBackup();

                Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    "Secondary target logic - Start backup completed");

                if (!string.IsNullOrEmpty(this.secondaryTargetLogic.VmBackupFolder) &&
                    !string.IsNullOrEmpty(this.secondaryTargetLogic.RealmFolder))
                {
                    Logger.DebugLogFileList(this.secondaryTargetLogic.VmBackupFolder,
                        "Pre-offsite backup target VM file list");
                    Logger.DebugLogFileList(this.secondaryTargetLogic.RealmFolder,
                        "Pre-offsite backup target realm data file list");
                }

                targetDataVerificationProvider = ProviderFactory.GetDataVerificationProvider(secondaryTargetLogic.DedupService, this.configurationProvider, this.secondaryTargetLogic.TargetWorkingDirectory, Logger);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Target Data Verification Provider Initialised");

                // The third argument is true when the reset flag says no backup has been taken at
                // this destination yet.
                var secondaryTargetBackupProvider = new LocalSecondaryTargetBackupProvider(
                    this.secondaryTargetLogic.RepoProvider,
                    this.secondaryTargetLogic.BackupDescriptor,
                    !this.resetFlag.BackupTaken,
                    this.secondaryTargetLogic.PrevVersionTimestamp,
                    this.secondaryTargetLogic.DedupService,
                    targetDataVerificationProvider,
                    ProviderFactory.ProfileFolderProvider,
                    Logger,
                    this.telemetry);

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Local Secondary Target Provider Initialised");

                // The target realm is checked and rebuilt if needed before the upload starts. Its
                // progress is forwarded to this controller's progress object.
                RealmRebuildLogicProvider.CheckAndPerformRealmRebuild(
                    this.secondaryTargetLogic.DedupService,
                    this.ProgressObject,
                    prog =>
                    {
                        this.SetProgressObject(prog);
                    },
                    this.destinationBackupLocation,
                    this.configurationProvider,
                    this.secondaryTargetLogic.TargetWorkingDirectory,
                    FileAndFolderNames.V7SBasePath,
                    RepositoryProvider.BackupPartitionType.Offsite,
                    targetDataVerificationProvider,
                    Logger);

                // When Start reports the version already present, copySuccess is false and target
                // history is rebuilt from the previous entry instead of from upload statistics.
                var copySuccess = this.UploadVm(backupDescriptor, secondaryBackup, secondaryTargetBackupProvider);

                // A history update failure is wrapped with its cause, so a finished copy whose
                // history could not be written still fails the job.
                try
                {
                    if (copySuccess)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating backup data from stats");
                        var historyValues = secondaryTargetBackupProvider.StatsAllFiles.Values;
                        this.updatedBackupHistoryEntry = this.secondaryTargetLogic.UpdateBackupHistory(historyValues);
                    }
                    else
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating backup data from previous");
                        this.updatedBackupHistoryEntry = this.secondaryTargetLogic.UpdateBackupHistory();
                    }

                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Backup data updated");
                }
                catch (Exception ex2)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(),
                        "Backup data could not be updated - Add warning", ex2);
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_070", ex2);
                }
            }
            finally
            {
                // Affected VMs are gathered whenever the verification provider was created,
                // including after a failed upload. The source realm id labels the target realm
                // path.
                if (targetDataVerificationProvider != null)
                {
                    SetAffectedVMs(targetDataVerificationProvider, backupDescriptor.RealmId.ToString(),
                        this.secondaryTargetLogic.RepoProvider.SelectedRealmPathProvider.RealmBasePath);
                }

                // Null-conditional access is needed because the target logic is still null if its
                // constructor threw.
                if (!string.IsNullOrEmpty(this.secondaryTargetLogic?.VmBackupFolder))
                {
                    if (!string.IsNullOrEmpty(this.secondaryTargetLogic?.RealmFolder))
                    {
                        Logger.DebugLogFileList(this.secondaryTargetLogic.VmBackupFolder,
                            "Post-offsite backup target VM file list");
                        Logger.DebugLogFileList(this.secondaryTargetLogic.RealmFolder,
                            "Post-offsite backup target realm data file list");
                    }
                }
            }
        }

        /// <summary>
        /// Copies to cloud storage. It builds the cloud target logic, starts the backup (retrying
        /// while another exclusive operation runs) and starts a 20 second session renewal timer. It
        /// then uploads and updates target history like LocalOffsite. The timer is not stopped
        /// here: the finally block only marks the session as Ending, and SaveBackupData stops it
        /// later.
        /// </summary>
        private void AzureOffsite(BackupDescriptor backupDescriptor, SecondaryBackup secondaryBackup)
        {
            try
            {
                Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    string.Format(
                        "Destination location is of type {0} - Initialising target logic provider",
                        this.destinationBackupLocation.LocationType));

                this.offsiteCopyParameters.DedupEnabled = this.virtualMachine.BackupSettings.DedupEnabled;

                var azureSecondaryTargetLogicProvider = new AzureSecondaryTargetLogicProvider(
                    this.destinationBackupLocation,
                    this.Job,
                    this.latestBackupHistoryEntry,
                    this.partialTargetRealmSelector,
                    this.resetFlag,
                    this.offsiteCopyPreloadedConfig.ResetFlags,
                    this.offsiteCopyPreloadedConfig.DedupServiceDetails,
                    this.encKeyBackupLocation.GenerateKeyCheckValue().ToString(),
                    false,
                    this.ProviderFactory.DedupProvider,
                    this.ProviderFactory.ProfileFolderProvider,
                    this.ProviderFactory.BackupPathProviderV7,
                    this.ProviderFactory.BackupLocationPoolManager,
                    this.ProviderFactory.PathTimestampProvider,
                    this.ProviderFactory.DriveProvider,
                    this.virtualMachine.SecondaryRepositoryPool,
                    this.cloudBackupLocation.Credential.Password,
                    this.GetBackupHistoryManager, // as the secondary is never deduped we won't use dedup here.
                    this.GetRollbackProvider,
                    this.temporaryFolderProvider,
                    this.ProviderFactory.GetCloudStorageProvider(this.cloudBackupLocation),
                    this.virtualMachine.BackupSettings.SecondaryRetentionDays,
                    Logger);

                // Stored in the shared field so the renewal callback can cast it back and renew
                // the session, and so SaveBackupData can end the backup.
                this.secondaryTargetLogic = azureSecondaryTargetLogicProvider;

                // Set up and manage the progress object.
                this.StartAzureBackup(azureSecondaryTargetLogicProvider);

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting Azure keepalive timer");
                // System.Timers.Timer intervals are in milliseconds, so 20000 renews every 20
                // seconds. The timer is created disabled and then started explicitly.
                this.sessionKeepAliveTimer = new Timer(20000) // Prepare initial timer
                {
                    Enabled = false
                };
                this.sessionKeepAliveTimer.Elapsed += this.AzureSessionTimerOnElapsed;
                this.sessionKeepAliveTimer.Start(); // Starts session keep alive timer
                this.azureSessionState = AzureSessionState.Started;
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure keepalive timer started");

                // serverBackupLocation is only set for server destinations, so on a cloud
                // destination this evaluates to 0.
                var seedingThreshold = this.serverBackupLocation?.SeedingThreshold ?? 0;

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Calculated Seedingthreshold as: " + seedingThreshold);

                var secondaryTargetBackupProvider = new AzureSecondaryTargetBackupProvider(
                    azureSecondaryTargetLogicProvider.AzureProvider,
                    azureSecondaryTargetLogicProvider.AzureSessionId,
                    azureSecondaryTargetLogicProvider.BackupDescriptor,
                    !this.resetFlag.BackupTaken,
                    azureSecondaryTargetLogicProvider.PrevVersionTimestamp,
                    azureSecondaryTargetLogicProvider.DedupService,
                    ProviderFactory.ProfileFolderProvider,
                    azureSecondaryTargetLogicProvider.ConfigurationProvider,
                    this.temporaryFolderProvider,
                    Logger,
                    this.telemetry,
                    seedingThreshold);

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cloud Secondary Target Provider Initialised");

                var copySuccess = this.UploadVm(backupDescriptor, secondaryBackup, secondaryTargetBackupProvider);

                try
                {
                    if (copySuccess)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating backup data from stats");
                        var historyValues = secondaryTargetBackupProvider.StatsAllFiles.Values;
                        this.updatedBackupHistoryEntry = azureSecondaryTargetLogicProvider.UpdateBackupHistory(historyValues);
                    }
                    else
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating backup data from previous");
                        this.updatedBackupHistoryEntry = azureSecondaryTargetLogicProvider.UpdateBackupHistory();
                    }

                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Backup data updated");
                }
                catch (Exception ex2)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(),
                        "Backup data could not be updated - Add warning", ex2);
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_070", ex2);
                }
            }
            catch (Exception primaryException)
            {
                // Cloud exceptions have their metadata logged and are rethrown unchanged. A
                // cancellation caused by a failed renewal becomes a new error without an inner
                // exception. Every other failure is rethrown as is.
                var ex = WrappedException.Unwrap(primaryException);
                var cloudException = ex as CloudException;
                var cancel = ex as OperationCanceledException;

                if (cloudException != null)
                {
                    Logger.LogExceptionMetaData(this, cloudException, MethodBase.GetCurrentMethod(), "Cloud exception meta data");
                    throw;
                }

                if (cancel != null && this.keepAliveFailed)
                {
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_089");
                }

                throw;
            }
            finally
            {
                // Marks the session as ending, so a renewal failing during teardown is not treated
                // as a lost session and does not abort the job.
                this.azureSessionState = AzureSessionState.Ending;
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure Session State set to ending");
            }
        }

        /// <summary>
        /// Starts the cloud backup and retries while the store reports another exclusive operation,
        /// showing a waiting state meanwhile. The total wait is bounded by
        /// ExclusiveOperationWaitTimeout. Only CloudOperationAlreadyRunningException is retried;
        /// any other exception propagates at once.
        /// </summary>
        private void StartAzureBackup(AzureSecondaryTargetLogicProvider azureSecondaryTargetLogicProvider)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure Secondary target logic - Starting backup");

            var waitDeadline = (Deadline)this.configurationProvider.ExclusiveOperationWaitTimeout;

            var success = false;
            do
            {
                try
                {
                    azureSecondaryTargetLogicProvider.StartBackup();
                    success = true;
                }
                catch (CloudOperationAlreadyRunningException ex)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Cannot start session. Exclusive operation running: {ex.Reason}");
                }

                // Between attempts the progress shows the waiting code and the thread waits up to
                // two minutes. The deadline decides whether another attempt is made.
                if (!success)
                {
                    this.ProgressObject.CurrentSubOperationCode = "WAITINGFORAZURERETENTION";
                    this.ProgressObject.ShowMarquee = true;
                    this.ProgressObject.AllowAbort = false;
                    this.ProgressObject.FileTotal = 0;
                    this.SetProgressObject(this.ProgressObject, false);

                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Exclusive operation running on azure - Waiting for next attempt");
                    waitDeadline.SleepAtMost(TimeSpan.FromMinutes(2));
                }
            }
            while (!success && !waitDeadline.Expired);

            // Reached only when every attempt hit a running exclusive operation and the deadline
            // ran out.
            if (!success && waitDeadline.Expired)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Timeout while waiting for exclusive operation to complete on azure");
                throw new TimeoutException("ALTERR_OFFSITEBACKUPCONTROLLER_088");
            }

            Logger.Trace(
                this,
                MethodBase.GetCurrentMethod(),
                "Azure Secondary target logic - Start backup completed");
        }

        /// <summary>
        /// Renews the cloud session on each timer tick. System.Timers.Timer raises Elapsed on
        /// thread pool threads, so ticks can overlap, and keepAliveInProgress skips a tick while
        /// one is running. Unlike the remote keep-alive, the first unexpected renewal failure stops
        /// the timer and aborts the job.
        /// </summary>
        private void AzureSessionTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            if (this.keepAliveInProgress)
            {
                return;
            }

            this.keepAliveInProgress = true;
            try
            {
                // Nothing is renewed before the session has started or after the target logic has
                // been cleared by SaveBackupData.
                if (this.azureSessionState != AzureSessionState.NotStarted && this.secondaryTargetLogic != null)
                {
                    ((AzureSecondaryTargetLogicProvider)this.secondaryTargetLogic).RenewCloudSession();
                }
            }
            catch (Exception ex)
            {
                // Check this is not the result of the session timer being deliberately ended
                if (this.azureSessionState != AzureSessionState.Ending)
                {
                    Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Azure Renew Session Failed", ex);
                    // The flag tells AzureOffsite and DoWork that the cancellation raised by Abort
                    // came from a lost session, so they report an error instead of a user abort.
                    this.keepAliveFailed = true;

                    // If we cannot renew the azure session we should abort the operation.
                    var cloudException = ex as CloudException;
                    if (cloudException != null)
                    {
                        Logger.LogExceptionMetaData(this, cloudException, MethodBase.GetCurrentMethod(), "Cloud exception meta data");
                    }

                    // Setting NotStarted stops further renewals. StopAzureSessionTimer later skips
                    // this timer, which has already been stopped here.
                    this.azureSessionState = AzureSessionState.NotStarted;
                    this.sessionKeepAliveTimer?.Stop();

                    this.Abort();
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure Session Timer stopped");
                }
            }
            finally
            {
                this.keepAliveInProgress = false;
            }
        }

        /// <summary>
        /// Stops and disposes the cloud timer. It is called from SaveBackupData on every path, but
        /// only acts when a cloud session was started, so on the remote path (which never changes
        /// azureSessionState) it does nothing.
        /// </summary>
        private void StopAzureSessionTimer()
        {
            // Are we running an azure session
            if (this.azureSessionState != AzureSessionState.NotStarted && this.sessionKeepAliveTimer != null)
            {
                try
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Stopping azure session timer");
                    this.sessionKeepAliveTimer.Stop();
                    this.sessionKeepAliveTimer.Dispose();
                    this.azureSessionState = AzureSessionState.NotStarted;

                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure session timer stopped");
                }
                catch (Exception ex)
                {
                    // Nothing we can do if we fail to stop the azure session timer.
                    Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to stop azure session timer", ex);
                }
            }
        }

        /// <summary>
        /// Finishes the server job. On success it first sends the VM's secondary retention days,
        /// where a failure is only logged. It then always sends EndJob and keeps the server's
        /// result for BuildOperationResult. Because it runs in a finally block, any exception
        /// thrown here replaces one already propagating from the upload.
        /// </summary>
        private void EndRemoteJob(bool finalSuccess)
        {
            // Send retention instruction to server
            if (finalSuccess)
            {
                try
                {
                    var retention = new VirtualMachineRetentionPolicy
                    {
                        ClusterId = Job.ClusterId,
                        VmDbId = this.virtualMachine.ID,
                        VmSystemId = this.virtualMachine.VirtualMachineSystemId,
                        RetentionDays = this.virtualMachine.BackupSettings.SecondaryRetentionDays
                    };

                    var instruction = new Instruction
                    {
                        InstructionType = InstructionType.UpdateRetention,
                        InstructionJsonPayload = this.jsonSerializer.Serialize(retention)
                    };

                    // The retention payload is the JSON of the policy built above. ThrowIfError
                    // turns an error response into an exception, which the catch only logs.
                    this.clientProxy.JobsProxy.SendInstruction(this.connectionDetails, instruction, this.sessionId)
                        .ThrowIfError(Logger);
                }
                catch (Exception ex)
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "Cannot send retention instruction to server", ex);
                }
            }

            // Send end instruction to server
            try
            {
                var endJobResponse = this.clientProxy.JobsProxy.EndJob(this.connectionDetails, this.sessionId);
                endJobResponse.ThrowIfError(Logger);

                this.serverBaseOperationResult = endJobResponse.Result;
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Cannot send EndJob instruction to server", ex);

                // A lost EndJob after a successful copy is downgraded to a warning message and a
                // warning icon; after a failed copy it is only logged.
                if (finalSuccess)
                {
                    this.AddErrorMessage(
                        ErrorMessageHandler.BuildFromException(
                            DateTime.Now,
                            new Exception("ALTERR_OFFSITE_BACKUPDATA_001"),
                            this.Job.ID,
                            ErrorMessageOperationType.Backup,
                            ErrorMessageSeverity.Warning));
                    this.WarningIcon = true;
                }
            }

            // A corruption detail from the server becomes a ResetException whether the copy
            // succeeded or not. DoWork treats a ResetException whose Repository is null as a
            // target reset and records a reset for the next backup.
            if (serverBaseOperationResult?.ResetCorruptionDetail != null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Reset corruption detected on server", null);
                throw new ResetException(null, serverBaseOperationResult.ResetCorruptionDetail, null);
            }

            // The copy is failed when the client finished but the server reports a non-success
            // result. When the client had already failed, the server result is only logged.
            if (serverBaseOperationResult != null &&
                serverBaseOperationResult.JobResult != BaseResult.Success)
            {
                if (finalSuccess)
                {
                    // Should be finished happily but server isn't says so:
                    throw new Exception("ALTERR_OFFSITE_BACKUPDATA_001");
                }

                Log(
                    MethodBase.GetCurrentMethod().Name,
                    "Server base operation result contains error",
                    null);
            }
        }

        /// <summary>
        /// Copies to a remote server. It starts a session and checks the protocol version, then
        /// starts the job and waits while the server runs an exclusive operation. It then starts a
        /// 20 second keep-alive timer and a data bus, waits for server initialisation and rebuild,
        /// and uploads. The job is always ended through EndRemoteJob, and the session through
        /// EndSession. On failure it also sends a FailedOperation instruction so the server records
        /// the result.
        /// </summary>
        private void RemoteOffsite(BackupDescriptor backupDescriptor, SecondaryBackup secondaryBackup)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Initialising Remote Secondary Target Provider");

            // Start the remote job
            var jobDetails = new JobDetails
            {
                Id = this.Job.ID,
                JobType = this.Job.JobType,
                VmName = this.Job.VmName,
                VmSystemId = this.Job.VirtualMachineSystemId,
                ClusterId = this.Job.ClusterId,
                HostId = this.Job.HostId,
                HostType = this.Job.HostType,
                HostName = this.Job.HostName,
                HostLabel = this.Job.HostLabel,
                DedupServiceAuthenticationToken = this.Job.DedupServiceAuthenticationToken,
                SecondaryTargetParameters = new SecondaryTargetBackupParameters
                {
                    BackupLocation = this.destinationBackupLocation,
                    ResetFlag = this.resetFlag,
                    ResetCorruptionDetail = this.offsiteCopyParameters.ResetCorruptionDetail,
                    PartialTargetRealmSelector = this.partialTargetRealmSelector,
                    LatestBackupHistory = this.latestBackupHistoryEntry,
                    EcHash = this.encKeyBackupLocation.GenerateKeyCheckValue().ToString(),
                    DedupEnabled = this.virtualMachine.BackupSettings.DedupEnabled,
                    SeedingThreshold = this.serverBackupLocation.SeedingThreshold,
                    ResetFlags = this.offsiteCopyPreloadedConfig.ResetFlags
                }
            };

            var sessionDetails = new SessionDetails(
                SessionType.SecondaryTargetBackup,
                this.serverBackupLocation.Credential.Username,
                this.serverBackupLocation.Credential.Password);

            // The initial connection uses the account credentials. After StartSession these
            // details are switched to the returned token.
            this.connectionDetails = new ControlConnectionDetails
            {
                ServerAddress = this.serverBackupLocation.ServerAddress,
                ServerPort = this.serverBackupLocation.ControlPort,
                UserName = this.serverBackupLocation.Credential.Username,
                Password = this.serverBackupLocation.Credential.Password,
                BaseUrl = "api",
                PasswordHash = "",
                UseHttps = false
            };

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Preparing to connect to server");
            this.clientProxy = new Proxy(Logger);

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting session...");
            var sessionResponse = this.clientProxy.Sessions.StartSession(connectionDetails, sessionDetails);
            sessionResponse.ThrowIfError(Logger);

            // The protocol versions must match, compared case-insensitively. The error carries
            // both versions after |^| separators.
            if (!sessionResponse.ProtocolVersion.Equals(ControlConnectionDetails.ProtocolVersion, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Client protocol version is {ControlConnectionDetails.ProtocolVersion} which does not match with server version {sessionResponse.ProtocolVersion}");
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_071|^|" + ControlConnectionDetails.ProtocolVersion + "|^|" + sessionResponse.ProtocolVersion);
            }

            try
            {
                this.sessionId = sessionResponse.SessionId;
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Session ID = " + this.sessionId);

                this.connectionDetails.SetAuthentictedDetails(sessionResponse.Jwt); // All web API connection after must use the JWT

                StartJobResponse job;
                // StartJob is retried once a minute for as long as the server reports an exclusive
                // operation. The progress code shown depends on the operation type.
                do
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting job...");
                    job = this.clientProxy.JobsProxy.StartJob(connectionDetails, jobDetails, sessionResponse.SessionId, true);
                    job.ThrowIfError(Logger);

                    if (job.ExclusiveOperationRunning)
                    {
                        switch (job.ExclusiveOperationType)
                        {
                            case JobOperationType.ServerOffsiteRetentionCleanup:
                                this.ProgressObject.CurrentSubOperationCode = "WAITINGFORAOSRETENTION";
                                break;
                            case JobOperationType.HealthMonRetryFailure:
                                this.ProgressObject.CurrentSubOperationCode = "WAITINGFORHEALTHMON";
                                break;
                            default:
                                this.ProgressObject.CurrentSubOperationCode = "WAITINGFOREXCLUSIVEOP";
                                break;
                        }

                        this.ProgressObject.ShowMarquee = true;
                        this.ProgressObject.AllowAbort = false;
                        this.ProgressObject.FileTotal = 0;

                        this.SetProgressObject(this.ProgressObject);

                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Exclusive operation running on server {job.ExclusiveOperationType} - Waiting for next attempt");
                        Thread.Sleep(TimeSpan.FromMinutes(1));
                    }
                }
                while (job.ExclusiveOperationRunning);

                // Start keep alive timer
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting keepalive timer");
                // Keep-alive ticks every 20 seconds from here until the finally block below stops
                // and disposes the timer, before the job is ended.
                this.sessionKeepAliveTimer = new Timer(20000) // Prepare initial timer
                {
                    Enabled = false
                };
                this.sessionKeepAliveTimer.Elapsed += this.SessionKeepAliveElapsedEvent;
                this.sessionKeepAliveTimer.Start(); // Starts session keep alive timer

                var finalSuccess = false;
                try
                {
                    // Start dedup bus transfer
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting Bus...");
                    // Starts the data bus on the server. The server's listening port must equal
                    // the configured DataPort, otherwise the job fails with both ports in the
                    // error.
                    this.startBusTransferResponse = this.clientProxy.BusTransferProxy.Start(connectionDetails, sessionResponse.SessionId);
                    this.startBusTransferResponse.ThrowIfError(Logger);
                    if (this.startBusTransferResponse.TcpPort != this.serverBackupLocation.DataPort)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, $"Listening data port is {this.startBusTransferResponse.TcpPort} which does not match with client configured port {this.serverBackupLocation.DataPort}", null);
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_080|^|" + this.startBusTransferResponse.TcpPort + "|^|" + this.serverBackupLocation.DataPort);
                    }

                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Session details for remote connection set");

                    // Prepare the remote connection:
                    var secondaryTargetBackupProvider = new RemoteSecondaryTargetClientBackupProvider(
                        this.connectionDetails.ServerAddress,
                        this.startBusTransferResponse,
                        this.configurationProvider,
                        Logger);

                    // Initialisation must finish on the server before the rebuild wait, and both
                    // must finish before any VM data is uploaded.
                    this.WaitForOffsiteInitialisation();
                    Logger.Trace(
                        this,
                        MethodBase.GetCurrentMethod(),
                        "Remote Secondary Target Provider Initialised");

                    this.WaitForOffsiteRebuild();

                    // get on with the uploading of the vm data...
                    this.UploadVm(backupDescriptor, secondaryBackup, secondaryTargetBackupProvider);
                    // Set only after the upload returns, so EndRemoteJob sends retention and
                    // treats the job as finished only when the copy really completed.
                    finalSuccess = true;
                }
                catch (Exception exPrimary)
                {
                    // Unwraps the failure and tells the server about it with a FailedOperation
                    // instruction carrying the error as a base64 error list. A failure to send
                    // that instruction is only logged. The finally below always throws, so this
                    // catch never completes normally.
                    var ex = WrappedException.Unwrap(exPrimary);
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "MAIN EXCEPTION IN CONTROLLER", ex);

                    var cancel = ex as OperationCanceledException;

                    try
                    {
                        // A cancellation caused by a failed keep-alive is turned into an error
                        // here, so the server and the job see a failure instead of a user abort.
                        if (cancel != null && keepAliveFailed)
                        {
                            ex = new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_072");
                            cancel = null; // Other wise we assume it is an abort and just supply a null exception to the job controller.
                        }

                        var errorMessage = ErrorMessageHandler.BuildFromException(
                            DateTime.Now,
                            ex,
                            this.Job.ID,
                            ErrorMessageOperationType.Backup,
                            ErrorMessageSeverity.Error);

                        var errorMessageBase64 = ErrorMessageHandler.ConvertToBase64String(
                            new List<ErrorMessage>
                            {
                                errorMessage
                            });

                        var failureInstruction = new Instruction(InstructionType.FailedOperation, errorMessageBase64);
                        this.clientProxy.JobsProxy.SendInstruction(this.connectionDetails, failureInstruction, this.sessionId);
                        Log(
                            MethodBase.GetCurrentMethod().Name,
                            "Failed operation instruction sent to server to update result to Failed",
                            null);
                    }
                    catch (Exception ex2)
                    {
                        Log(
                            MethodBase.GetCurrentMethod().Name,
                            "Failed to send failed operation instruction to server",
                            ex2);
                    }
                    finally
                    {
                        // Throw cancellation if a cancel was raised otherwise throw an exception of some type:
                        if (cancel != null)
                        {
                            // A real cancellation is rethrown as the original exception so DoWork
                            // maps it to an abort. Everything else is wrapped in a new exception
                            // with the unwrapped cause as inner.
                            throw exPrimary;
                        }

                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_073", ex);
                    }
                }
                finally
                {
                    // End keep alive timer
                    this.sessionKeepAliveTimer.Stop();
                    this.sessionKeepAliveTimer.Dispose();

                    this.EndRemoteJob(finalSuccess); // send instructions to finish them off:
                }
            }
            finally
            {
                // End remote session
                try
                {
                    // The session is closed on every exit that got this far; a failure to close it
                    // is only logged.
                    this.clientProxy.Sessions.EndSession(
                        this.connectionDetails,
                        this.sessionId).ThrowIfError(Logger);
                    Log(
                        MethodBase.GetCurrentMethod().Name,
                        "Session closed",
                        null);
                }
                catch (Exception ex)
                {
                    Log(
                        MethodBase.GetCurrentMethod().Name,
                        "Session could not be closed",
                        ex);
                }
            }
        }

        /// <summary>
        /// Builds the descriptor of the source version, the source verification provider and the
        /// SecondaryBackup that reads source data. It then dispatches on the destination type.
        /// ControlEvents is created for the copy and disposed afterwards, whether the copy succeeds
        /// or fails.
        /// </summary>
        private void MainOffsiteBackupOperations()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting MainOffsiteBackupOperations");
            CheckControllerAbort();

            // get the source backup history data & create an object containing all information required to get the backup files (including backup timestamp)
            var backupDescriptor = new BackupDescriptor(this.sourceBackupLocation, this.realmId, this.latestBackupHistoryEntry.VersionTimestamp, null,
                Job.ClusterId, this.virtualMachine.VirtualMachineSystemId, this.sourceWorkingDirectory,
                string.IsNullOrEmpty(this.latestBackupHistoryEntry.ECHash) ? null : this.encKeyBackupLocation, Logger);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), backupDescriptor);

            IDataVerificationProvider sourceDataVerificationProvider = null;

            sourceDataVerificationProvider = this.ProviderFactory.GetDataVerificationProvider(null, this.configurationProvider, this.sourceWorkingDirectory, Logger);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Source Data Verification Provider Initialised");

            // SecondaryBackup will only copy the files if any of the below checks fail:
            var backupProcess = new SecondaryBackup(this.sourceBackupLocation, this.configurationProvider, this.realmId, this.encKeyBackupLocation, FileAndFolderNames.V7BasePath,
                this.sourceWorkingDirectory, sourceDataVerificationProvider, Logger, this.telemetry);

            try
            {
                // ControlEvents is handed to CopyVm by UploadVm, and its state changes are
                // forwarded to DataTransferProgressEvent.
                this.controlEvents = new ControlEvents(this, Logger);
                this.controlEvents.StateChange += this.DataTransferProgressEvent;

                // Server goes to RemoteOffsite and Cloud to AzureOffsite. Every other type,
                // including Local and Network, goes to LocalOffsite.
                switch (this.destinationBackupLocation.LocationType)
                {
                    case LocationType.Server:
                        /* LAN / WAN Dedup Offsite Backup */
                        this.RemoteOffsite(backupDescriptor, backupProcess);
                        break;
                    case LocationType.Cloud:
                        this.AzureOffsite(backupDescriptor, backupProcess);
                        break;
                    default:
                        /* Staging / USB Dedup Offsite Backup */
                        this.LocalOffsite(backupDescriptor, backupProcess);
                        break;
                }
            }
            finally
            {
                if (this.controlEvents != null)
                {
                    this.controlEvents.Dispose();
                    this.controlEvents.StateChange -= this.DataTransferProgressEvent;
                }
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "MainOffsiteBackupOperations Completed");
        }

        /// <summary>
        /// Only moves the progress to the completing state with no file total. The result itself is
        /// built afterwards by DoWork.
        /// </summary>
        private void PostOffsiteBackupOperations()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Started PostOffsiteBackupOperations");

            this.ProgressObject.CurrentSubOperationCode = "COMPLETING";
            this.ProgressObject.ShowMarquee = true;
            this.ProgressObject.AllowAbort = false;
            this.ProgressObject.FileTotal = 0;

            this.SetProgressObject(this.ProgressObject, false);

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "PostOffsiteBackupOperations Completed");
        }

        /// <summary>
        /// Starts empty verification results for the given location. Only LocalOffsite calls this,
        /// so the cloud and remote paths report no verification results.
        /// </summary>
        private void CreateDataVerificationResult(BackupLocation backupLocation)
        {
            dataVerificationResults = new DataVerificationResults
            {
                AffectedRealms = new List<DataVerificationRealmResult>(),
                BackupLocation = backupLocation,
                FullScanComplete = false,
                Percentage = 0
            };
        }

        /// <summary>
        /// For the verification provider supplied this method will generate the affected VMs for the realmGuid specified. It will raise a WarningMessage to return to the framework if an
        /// exception is raised in this method as we do not want it to cause the backup to fail.
        /// </summary>
        /// <param name="verificationProvider">The verification control instance</param>
        /// <param name="realmGuid">The guid of the realm</param>
        /// <param name="realmPath">The local physical path to the realm</param>
        protected void SetAffectedVMs(IDataVerificationProvider verificationProvider, string realmGuid, string realmPath)
        {
            try
            {
                if (verificationProvider == null)
                {
                    throw new ArgumentNullException(nameof(verificationProvider));
                }

                if (string.IsNullOrEmpty(realmGuid))
                {
                    throw new ArgumentNullException(nameof(realmGuid));
                }

                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Getting affected VMs for realm: {realmGuid}");
                // The realm path drives the lookup; the realm id only labels the entry added to
                // dataVerificationResults.
                var affectedVms = verificationProvider.GetAffectedVms(realmPath);
                var affectedRealm = new DataVerificationRealmResult(realmGuid, affectedVms.ToList());
                this.dataVerificationResults.AffectedRealms.Add(affectedRealm);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found {affectedVms.Count} affected VMs");
            }
            catch (Exception ex)
            {
                // The failure is only traced. No error message is added and the job result is
                // unchanged.
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Unable to get affected VMs", ex);
            }
        }

        /// <summary>
        /// Builds the job result: timing, licence, verification results, and statistics taken from
        /// the server result or from the updated target history. For Local and Network destinations
        /// it adds disk space and, on success, the tracked size of the target store. StopActiveTime
        /// is called first, so the active duration excludes the time spent building the result.
        /// </summary>
        private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Building offsite backup result: {result}");
            this.StopActiveTime();
            var now = DateTime.Now;
            var opResult = new OffsiteCopyOperationResult
            {
                TimeEnded = now,
                TimeStarted = this.Job.OperationTime,
                ActiveDuration = (long) this.ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long) now.Subtract(this.Job.OperationTime).TotalSeconds,
                VssResult = SnapshotResult.Supported,
                SplaLicense = this.splaLicense,
                LicenseKey = this.licenseKey,
                HasWarnings = warningIcon,
                BackupVersionFormat = BackupVersionFormat.Version7,
                DataVerificationResults = this.dataVerificationResults
            };

            // The source size is reported only for a successful run with a chosen source entry.
            if (result == BaseResult.Success && this.latestBackupHistoryEntry != null)
            {
                opResult.TotalVmSourceSize = this.latestBackupHistoryEntry.OriginalSize;
            }

            // A server result exists only on the remote path after EndJob. Its statistics take
            // precedence over anything computed locally.
            if (this.serverBaseOperationResult != null)
            {
                opResult.FilesProcessedCount = this.serverBaseOperationResult.FilesProcessedCount;
                opResult.OriginalSizeProcessed = this.serverBaseOperationResult.OriginalSizeProcessed;
                opResult.TreatedSizeProcessed = this.serverBaseOperationResult.TreatedSizeProcessed;
                opResult.UncompressedWrittenData = this.serverBaseOperationResult.UncompressedWrittenData;
                opResult.TotalSize = this.serverBaseOperationResult.TotalSize;
            }
            else
            {
                // Counts come from the updated target history and only on success. Config files
                // are left out of the sizes: files with delta sizes 100 and 50 plus a config file
                // of 5 give an OriginalSizeProcessed of 150.
                opResult.FilesProcessedCount = result == BaseResult.Success &&
                                               this.updatedBackupHistoryEntry != null
                    ? this.updatedBackupHistoryEntry.Files.Count()
                    : 0;
                opResult.OriginalSizeProcessed =
                    result == BaseResult.Success && this.updatedBackupHistoryEntry != null
                        ? this.updatedBackupHistoryEntry.Files
                              .Where(file => !SourceFileTypes.IsConfigFile(file.SourceFilePath))
                              .Sum(file => file.DeltaSize)
                        : 0;
                opResult.TreatedSizeProcessed =
                    result == BaseResult.Success && this.updatedBackupHistoryEntry != null
                        ? this.updatedBackupHistoryEntry.Files
                              .Where(file => !SourceFileTypes.IsConfigFile(file.SourceFilePath))
                              .Sum(file => file.TransmittedSize)
                        : 0;

                // Disk figures apply to Local and Network destinations. A null destination also
                // passes this test, and any failure reading free space is only traced.
                if (this.destinationBackupLocation?.LocationType != LocationType.Server &&
                    this.destinationBackupLocation?.LocationType != LocationType.Cloud)
                {
                    try
                    {
                        long totalSize;

                        opResult.DiskFreeSpace =
                            this.ProviderFactory.DriveProvider.GetFreeSpace(this.destinationBackupLocation, out totalSize);
                        opResult.DiskSize = totalSize;
                    }
                    catch (Exception ex)
                    {
                        Logger.Trace(
                            this,
                            MethodBase.GetCurrentMethod(),
                            "Failed getting disk size / free space",
                            ex);
                    }

                    if (opResult.JobResult == BaseResult.Success)
                    {
                        try
                        {
                            // The target store is opened with the target working directory and the
                            // V7S base path, and the tracked size of the offsite partition of this
                            // dedup service is read. A failure only adds a warning to the trace.
                            var rp = new RepositoryProvider(this.destinationBackupLocation,
                                this.configurationProvider, this.targetWorkingDirectory, Logger, FileAndFolderNames.V7SBasePath);
                            rp.Open(FileMode.Open);
                            opResult.TotalSize = rp.GetTrackedSize(RepositoryProvider.BackupPartitionType.Offsite,
                                this.offsiteCopyPreloadedConfig.DedupServiceDetails.Id);
                        }
                        catch (Exception ex)
                        {
                            Logger.TraceWarning(this, MethodBase.GetCurrentMethod(),
                                "Failed getting BackupLocationTrackedSize", ex);
                        }
                    }
                }
            }

            // If everything is ok, set the dedup enabled flag and the migration flag here.
            if (opResult.JobResult == BaseResult.Success)
            {
                try
                {
                    opResult.DedupEnabled = this.virtualMachine.BackupSettings.DedupEnabled;
                }
                catch (Exception ex)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(),
                        "Failed getting dedup enabled", ex);
                }

                // MigratedToV7 is true only when the migration key was sent and the migration then
                // ended in Success.
                opResult.MigratedToV7 = this.migrationRequired && this.migrationResult == V7MigrationResult.Success;
            }

            return opResult;
        }

        /// <summary>
        /// Ends the target backup with the final result and main error, clears the target logic,
        /// and stops the cloud timer. If ending fails after an otherwise successful run, the result
        /// is flipped to Failure and an extra error message is added. If the run had already
        /// failed, the extra error is only traced and no message is added.
        /// </summary>
        private void SaveBackupData(BaseOperationResult returnResult, ErrorMessage mainErrorMessage)
        {
            try
            {
                this.secondaryTargetLogic?.EndBackup(returnResult, mainErrorMessage);
                this.secondaryTargetLogic = null;

                this.StopAzureSessionTimer();
            }
            catch (Exception ex)
            {
                ErrorMessage temp =
                    ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_039", ex),
                        this.Job.ID,
                        ErrorMessageOperationType.Backup,
                        ErrorMessageSeverity.Error);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "ADDITIONAL EXCEPTION: Adding extra SetBackupData error message:");

                if (returnResult != null && returnResult.JobResult == BaseResult.Success)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Changing result to FAILED");
                    returnResult.JobResult = BaseResult.Failure;
                    this.AddErrorMessage(temp);
                }
                else
                {
                    Logger.Trace(
                        this,
                        MethodBase.GetCurrentMethod(),
                        "Result already failed. Ignoring additional error further than to add an additional error message.");
                }
            }
        }

        #region Control Functionality

        /// <summary>
        /// Entry point of the job. It creates the working folders, runs the steps in order unless
        /// AllowOperation refuses, and maps any exception to an error message and result. In the
        /// finally block it clears the key, saves target and source history, and attaches one reset
        /// flag for the destination. The returned result is whatever was built last, or null if
        /// building the result itself threw.
        /// </summary>
        protected override BaseOperationResult DoWork()
        {
            ErrorMessage erm = null;
            BaseOperationResult returnResult = null;
            // Reset at the start of each run, so the finally block can tell whether a temporary
            // folder was created in this run.
            this.temporaryFolderProvider = null;

            try
            {
                Logger.StartRegion(
                    Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Backup Controller: Virtual Machine = " + Job.VirtualMachineSystemId + " (" + Job.VmName + ")");
                this.StartActiveTime();

                // A job cancelled before it starts shows the cancelling state and goes straight to
                // the abort handling in the catch below.
                if (this.Job.Cancelled)
                {
                    this.ProgressObject = new BaseProgressObject
                    {
                        AllowAbort = false,
                        AllowPause = false,
                        ShowMarquee = true,
                        CurrentOperationCode = "OFFSITEBACKUP",
                        CurrentSubOperationCode = "CANCELLING"
                    };
                    throw new OperationCanceledException();
                }

                this.hashTools = new HashTools();

                // The temporary folder holds the Source and Target working directories. It is
                // disposed only after a successful run, so on failure or abort it stays on disk.
                temporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Using temporary folder: " + this.temporaryFolderProvider.FolderPath);

                this.sourceWorkingDirectory = Paths.Combine(this.temporaryFolderProvider.FolderPath, "Source");
                if (!FolderOp.Exists(this.sourceWorkingDirectory))
                {
                    FolderOp.Create(this.sourceWorkingDirectory);
                }

				this.targetWorkingDirectory = Paths.Combine(this.temporaryFolderProvider.FolderPath, "Target");
                if (!FolderOp.Exists(this.targetWorkingDirectory))
                {
                    FolderOp.Create(this.targetWorkingDirectory);
                }

                this.InitialiseParameters();
                this.InitialiseLocations();

                // When AllowOperation refuses, it supplies the error message in erm and the result
                // is a plain failure without running any copy step.
                if (!this.AllowOperation(
                    this.hostMachine,
                    this.virtualMachine,
                    this.sourceBackupLocation,
                    this.destinationBackupLocation,
                    this.vmBackupFolder,
                    out erm))
                {
                    returnResult = this.BuildOperationResult(BaseResult.Failure);
                }
                else
                {
                    this.PreOffsiteBackupOperations();
                    Logger.DebugLogFileList(this.vmBackupFolder, "Pre-offsite source backup VM file list");
                    Logger.DebugLogFileList(this.realmFolder, "Pre-offsite source backup realm data file list");

                    this.MainOffsiteBackupOperations();

                    this.PostOffsiteBackupOperations();
                    Logger.Trace(
                        this,
                        MethodBase.GetCurrentMethod(),
                        string.Format("VM {0} has been successfully backed up", this.virtualMachine.VirtualMachineName));

                    returnResult = this.BuildOperationResult(BaseResult.Success, this.WarningIcon);
                }
            }
            catch (Exception primaryException)
            {
                // Maps the unwrapped failure to an error message and a result. A ResetException
                // fails the job with a reset error, and a ControllerException keeps its own
                // message and result. A cancellation becomes an abort, reported as an error when a
                // keep-alive failed and as a warning otherwise, and anything else becomes a
                // generic failure.
                var ex = WrappedException.Unwrap(primaryException);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "MAIN EXCEPTION IN CONTROLLER", ex);

                // Detect and set warning error messages from server:
                var cancel = ex as OperationCanceledException;
                var resetExp = ex as ResetException;
                var cex = ex as ControllerException;

                if (resetExp != null)
                {
                    // Needs to be repository null due to rebuild triggering reset. If it is not the current realm we assume that
                    // the reset must be from the source repo and do not write it off as a dest reset.
                    if (resetExp.Repository == null ||
                        (this.secondaryTargetLogic != null && resetExp.Repository == this.secondaryTargetLogic.RepoProvider)
                        /* Exception is about target */)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Target Reset Exception");
                        this.resetRequiredDuringNextBackup = true;
                        this.resetRequiredDuringNextBackupReason = resetExp.Detail.Reason;
                        this.offsiteCopyParameters.ResetCorruptionDetail = resetExp.Detail;
                    }
                    else
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Source Reset Exception");
                        // We do not need to set the Reset Flag for the source location as the backup reset can be performed if required.
                    }
                    erm = ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_066", resetExp),
                        this.Job.ID,
                        ErrorMessageOperationType.Backup,
                        ErrorMessageSeverity.Error);
                    returnResult = this.BuildOperationResult(BaseResult.Failure);
                }
                else if (cex != null)
                {
                    // The controller's message keeps its own content and gains a top-level item;
                    // its BaseResult is used as the job result.
                    erm = cex.ErrorMessage;
                    erm.AddTopLevelItem("ALTERR_OFFSITEBACKUPCONTROLLER_034", ErrorMessageOperationType.General);
                    returnResult = this.BuildOperationResult(cex.BaseResult);
                }
                else if (cancel != null)
                {
                    if (this.keepAliveFailed)
                    {
                        // Raise an error
                        erm = ErrorMessageHandler.BuildFromException(
                            DateTime.Now,
                            new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_068"),
                            this.Job.ID,
                            ErrorMessageOperationType.Backup,
                            ErrorMessageSeverity.Error);
                    }
                    else
                    {
                        erm = ErrorMessageHandler.BuildFromException(
                            DateTime.Now,
                            new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_035"),
                            this.Job.ID,
                            ErrorMessageOperationType.Backup,
                            ErrorMessageSeverity.Warning,
                            true);
                    }

                    // An abort always sets the warning icon, whether the message is an error or a
                    // warning.
                    returnResult = this.BuildOperationResult(BaseResult.Abort, true);
                }
                else
                {
                    erm = ErrorMessageHandler.BuildFromException(
                        DateTime.Now,
                        new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_036", ex),
                        this.Job.ID,
                        ErrorMessageOperationType.Backup,
                        ErrorMessageSeverity.Error);
                    returnResult = this.BuildOperationResult(BaseResult.Failure);
                }
            }
            finally
            {
                try
                {
                    // The key is cleared and dropped in the finally block on every path, so
                    // nothing after this point can use it.
                    if (this.encKeyBackupLocation != null)
                    {
                        this.encKeyBackupLocation.Clear();
                        this.encKeyBackupLocation = null;
                    }

                    // Identifies the host and VM on the main error, using empty strings for
                    // missing job fields.
                    if (erm != null)
                    {
                        erm.HostGuid = Job.HostId ?? "";
                        erm.HostName = Job.HostName ?? "";
                        erm.VmGuid = Job.VirtualMachineSystemId ?? "";
                        erm.VmName = Job.VmName ?? "";
                        Logger.Trace(
                            this,
                            MethodBase.GetCurrentMethod(),
                            "MAIN EXCEPTION: Adding main error message object:");
                        this.AddErrorMessage(erm);
                    }

                    // Saving target history comes before the reset flag logic below, because a
                    // failure here can flip a successful result to Failure and so change which
                    // reset flag is written.
                    this.SaveBackupData(returnResult, erm);
                    // Source history is written back only if PreOffsiteBackupOperations read it.
                    if (this.gotBackupData)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Setting backup data...");
                        this.backupHistoryManager?.SetBackupData();
                    }

                    // Always return reset flags irrelevant or not of success or failure:
                    try
                    {
                        var thisResult = returnResult as OffsiteCopyOperationResult;

                        if (thisResult != null)
                        {
                            // Ensure reset flags are not included in job history.
                            thisResult.UpdatedResetFlags.Clear();

                            // Set the local and offsite location
                            thisResult.LocalLocationUsed =
                                this.backupLocationsUnshared.ContainsKey(this.sourceBackupLocation)
                                    ? this.backupLocationsUnshared[this.sourceBackupLocation]
                                    : this.sourceBackupLocation;
                            // If initialisation failed before a location was set, ContainsKey with
                            // a null key throws. The catch below then traces it, and the result
                            // carries no reset flag.
                            thisResult.OffsiteLocationUsed =
                                this.backupLocationsUnshared.ContainsKey(this.destinationBackupLocation)
                                    ? this.backupLocationsUnshared[this.destinationBackupLocation]
                                    : this.destinationBackupLocation;

                            // On success the flag marks a backup as taken, clears any reset
                            // requirement and drops reset permission and forcing, overwriting
                            // earlier reset state for this destination.
                            if (returnResult.JobResult == BaseResult.Success)
                            {
                                // To overwrite any reset flag on success
                                var resetFlagWhenSuccessful = CreateResetFlag(this.hostMachine.ClusterId,
                                    this.virtualMachine.VirtualMachineSystemId, thisResult.OffsiteLocationUsed, true, false,
                                    ResetBackupReason.BackupStorageContents, false,
                                    false);

                                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Updated Reset Flag for successful backup:");
                                Logger.Trace(this, MethodBase.GetCurrentMethod(), resetFlagWhenSuccessful.GetLogInformation());

                                thisResult.UpdatedResetFlags.Add(resetFlagWhenSuccessful);
                            }
                            else
                            {
                                // On failure set reset flag and backup taken flag according to whether reset has failed or not:
                                var resetFlagWhenFailure = CreateResetFlag(this.hostMachine.ClusterId,
                                    this.virtualMachine.VirtualMachineSystemId, thisResult.OffsiteLocationUsed,
                                    this.resetFlag != null && this.resetFlag.BackupTaken, this.resetRequiredDuringNextBackup,
                                    this.resetRequiredDuringNextBackupReason,
                                    this.resetFlag?.ResetPermissionGranted ?? false,
                                    this.resetFlag?.ForceReset ?? false);
                                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Updated Reset Flag for failed backup:");
                                Logger.Trace(this, MethodBase.GetCurrentMethod(), resetFlagWhenFailure.GetLogInformation());

                                thisResult.UpdatedResetFlags.Add(resetFlagWhenFailure);
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "CANNOT BUILD RESET FLAG", ex2);
                    }

                    // Should be set nicely to completed anyway but wipe it just in case:
                    this.ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    this.SetProgressObject(this.ProgressObject);

                    // Delete the working dir:
                    if (this.temporaryFolderProvider != null && returnResult != null && returnResult.JobResult == BaseResult.Success)
                    {
                        temporaryFolderProvider.Dispose();
                    }

                    if (!string.IsNullOrEmpty(vmBackupFolder) && !string.IsNullOrEmpty(realmFolder))
                    {
                        Logger.DebugLogFileList(this.vmBackupFolder, "Post-offsite backup source VM file list");
                        Logger.DebugLogFileList(this.realmFolder, "Post-offsite backup source realm data file list");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Trace(
                        this,
                        MethodBase.GetCurrentMethod(),
                        "ADDITIONAL EXCEPTION: Error message encountered in finally block",
                        ex);
                }
                finally
                {
                    // The log region opened at the start of DoWork is closed on every path, even
                    // when the inner finally work throws.
                    Logger.EndRegion(
                        Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        "Backup Controller");
                    if (returnResult != null)
                    {
                        Logger.Trace(
                            this,
                            MethodBase.GetCurrentMethod(),
                            "CONTROLLER RESULT = " + returnResult.JobResult);
                    }
                }
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Exiting DoWork");
            return returnResult;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Picks the stored reset flag for a destination by comparing location details: volume
        /// serial and directory for local, UNC path for network, address and user name for server,
        /// and user name with an empty address for cloud. A shared network location is looked up
        /// through its original local form. No match yields a new empty ResetFlag, and several
        /// matches yield the first.
        /// </summary>
        private ResetFlag GetResetFlagBasedOnLocation(BackupLocation location)
        {
            var result = new List<ResetFlag>();
            if (location == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_060");
            }

            if (this.offsiteCopyPreloadedConfig == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_061");
            }

            if (this.offsiteCopyPreloadedConfig.ResetFlags == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_062");
            }

            // Flags are stored against the unshared location, so a local drive shared as a network
            // path must be matched by its local volume serial and directory.
            var locationToUse = this.backupLocationsUnshared.ContainsKey(location)
                                 ? this.backupLocationsUnshared[location]
                                 : location;

            foreach (var resetFlag in this.offsiteCopyPreloadedConfig.ResetFlags)
            {
                if (locationToUse is LocalBackupLocation)
                {
                    var localLocation = locationToUse as LocalBackupLocation;
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "localLocation.VolumeSerialNumber: " + localLocation.VolumeSerialNumber);
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "localLocation.Directory: " + localLocation.Directory);
                    if (resetFlag.LocalLocationVolumeSerialNumber.Equals(
                        localLocation.VolumeSerialNumber,
                        StringComparison.OrdinalIgnoreCase) &&
                        resetFlag.LocalLocationDirectory.Equals(
                        localLocation.Directory,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(resetFlag);
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Matching Reset Flag found");
                    }
                }
                else if (locationToUse is NetworkBackupLocation)
                {
                    var networkLocation = locationToUse as NetworkBackupLocation;
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "networkLocation.UncPath: " + networkLocation.UncPath);
                    if (resetFlag.NetworkLocationUncPath.Equals(
                        networkLocation.UncPath,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(resetFlag);
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Matching Reset Flag found");
                    }
                }
                else if (locationToUse is ServerBackupLocation)
                {
                    var serverLocation = locationToUse as ServerBackupLocation;
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "serverLocation.ServerAddress: " + serverLocation.ServerAddress);
                    if (serverLocation.Credential != null)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "serverLocation.UserName: " + serverLocation.Credential.Username);
                    }
                    else
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "serverLocation.Credential: NULL");
                    }
                    if (resetFlag.ServerLocationAddress.Equals(
                        serverLocation.ServerAddress,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        // For server locations both the address and the user name must match,
                        // compared case-insensitively; the same server with another account has
                        // its own flag.
                        if (resetFlag.ServerLocationUserName.Equals(
                            serverLocation.Credential?.Username,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            result.Add(resetFlag);
                            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Matching Reset Flag found");
                        }
                    }
                }
                else if (locationToUse is CloudBackupLocation)
                {
                    var cloudLocation = locationToUse as CloudBackupLocation;
                    if (cloudLocation.Credential != null)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "cloudLocation.UserName: " + cloudLocation.Credential.Username);
                    }
                    else
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "cloudLocation.Credential: NULL");
                    }

                    // An empty server address identifies a cloud location
                    if (string.IsNullOrEmpty(resetFlag.ServerLocationAddress))
                    {
                        if (resetFlag.ServerLocationUserName.Equals(
                            cloudLocation.Credential?.Username,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            result.Add(resetFlag);
                            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Matching Reset Flag found");
                        }
                    }
                }
            }

            if (result.Count == 0)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "No reset flags found for this vm, cluster, location combination.");
                return new ResetFlag();
            }

            // With duplicates, the first flag in preloaded order is used and the rest are ignored.
            if (result.Count > 1)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Multiple reset flags found for the same location, vm, cluster combination.  Using first reset flag.");
                return result.First();
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "One reset flag found for this vm, cluster, location combination.");
            return result.First();
        }

        /// <summary>
        /// Builds a reset flag for a secondary V7 location, filling only the fields that identify
        /// the given location type. A cloud location is stored with a null server address, which
        /// GetResetFlagBasedOnLocation recognises as empty. A null location throws after the flag
        /// is built; other location types keep their location fields unset.
        /// </summary>
        private ResetFlag CreateResetFlag(string cluserId, string vmId, BackupLocation location, bool backupTaken, bool resetRequired, ResetBackupReason resetRequiredReason, bool resetPermissionGranted, bool forceResetOnNextBackup)
        {
            // Create and return a new reset flag
            var result = new ResetFlag
            {
                BackupTaken = backupTaken,
                ClusterId = cluserId,
                VirtualMachineSystemId = vmId,
                ForceReset = forceResetOnNextBackup,
                ResetPermissionGranted = resetPermissionGranted,
                ResetRequired = resetRequired,
                ResetRequiredReason = resetRequiredReason,
                IsPrimaryLocation = false,
                LastBackupVersionFormat = BackupVersionFormat.Version7
            };

            if (location == null)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_063");
            }

            if (location is LocalBackupLocation)
            {
                var localLocation = location as LocalBackupLocation;
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "localLocation.VolumeSerialNumber: " + localLocation.VolumeSerialNumber);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "localLocation.Directory: " + localLocation.Directory);
                result.LocationType = LocationType.Local;
                result.LocalLocationVolumeSerialNumber = localLocation.VolumeSerialNumber;
                result.LocalLocationDirectory = localLocation.Directory;
            }
            else if (location is NetworkBackupLocation)
            {
                var networkLocation = location as NetworkBackupLocation;
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "networkLocation.UncPath: " + networkLocation.UncPath);
                result.LocationType = LocationType.Network;
                result.NetworkLocationUncPath = networkLocation.UncPath;
            }
            else if (location is ServerBackupLocation)
            {
                var serverLocation = location as ServerBackupLocation;
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "serverLocation.ServerAddress: " + serverLocation.ServerAddress);
                if (serverLocation.Credential != null)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "serverLocation.UserName: " + serverLocation.Credential.Username);
                }
                else
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "serverLocation.Credential: NULL");
                }

                result.LocationType = LocationType.Server;
                result.ServerLocationAddress = serverLocation.ServerAddress;
                result.ServerLocationUserName = serverLocation.Credential?.Username;
            }
            else if (location is CloudBackupLocation)
            {
                var cloudLocation = location as CloudBackupLocation;
                if (cloudLocation.Credential != null)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "cloudLocation.UserName: " + cloudLocation.Credential.Username);
                }
                else
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "cloudLocation.Credential: NULL");
                }

                result.LocationType = LocationType.Cloud;
                result.ServerLocationAddress = null; // We use a null server Address to indicate a cloud location
                result.ServerLocationUserName = cloudLocation.Credential?.Username;
            }

            return result;
        }

        /// <summary>
        /// Forwards dedup progress from SecondaryBackup to the job's progress without replacing
        /// this controller's progress object.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            this.SetProgressObject(args.Progress, false);
        }

        #endregion

        #region Static methods

        /// <summary>
        /// Reads everything an offsite copy needs from the configuration database in one unit of
        /// work: host, verified licence, VM, encryption key, dedup service details, and this VM's
        /// reset flags. A missing host or VM throws with its id appended. A licence failure only
        /// nulls the licence details.
        /// </summary>
        public static BasePreloadedConfig GetConfigurationData(
            Job job,
            IConfig config,
            ILicensing licensingProvider,
            IConfigurationProvider configurationProvider,
            IDedupProvider dedupProvider,
            IProfileFolderProvider profileFolderProvider,
            ILogProvider logProvider)
        {
            var result = new OffsiteCopyPreloadedConfig();

            using (var ctx = config.DbContext)
            {
                using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                {
                    result.HostMachine = uow.Hosts.Get(job.HostId);
                    if (result.HostMachine == null)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"HostID: {job.HostId} does not exist");
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_017|^|" + job.HostId);
                    }

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Host {result.HostMachine.HostLabel} found from config db");

                    try
                    {
                        result.LicenseDetails = uow.Licenses.Get(result.HostMachine.LicenseKeyId);
                        // Evaluation licences are kept as stored. Any other edition is replaced by
                        // the details the licensing provider returns from verifying the signed
                        // key.
                        if (result.LicenseDetails != null && result.LicenseDetails.Edition != LicenseKeyEdition.Evaluation)
                        {
                            LicenseDetails licenseDetails;
                            CannotUseLicenseKeyReason cannotUseLicenseKeyReason;
                            licensingProvider.VerifyLicenseKey(
                                result.LicenseDetails.SignedLicenseKey,
                                result.LicenseDetails.Deactivated,
                                result.LicenseDetails.DeactivationDate,
                                out licenseDetails,
                                out cannotUseLicenseKeyReason);

                            result.LicenseDetails = licenseDetails;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.LicenseDetails = null;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to get license details.  For now we will NULL the key only.", ex);
                    }

                    result.VirtualMachine = uow.VirtualMachines.Get(job.VirtualMachineDbId);
                    if (result.VirtualMachine == null)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"VirtualMachineSystemID: {job.VirtualMachineSystemId} does not exist");
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_018|^|" + job.VirtualMachineSystemId);
                    }

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"VM {result.VirtualMachine.VirtualMachineName} found from config db");

                    // Key precedence is VM override, then host override, then the master key, so a
                    // VM override wins even when the host also has one.
                    if (!string.IsNullOrEmpty(result.VirtualMachine.EncryptionKeyOverride))
                    {
                        result.EncryptionKey = result.VirtualMachine.EncryptionKeyOverride;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved VM Encryption Key Override");
                    }
                    else if (!string.IsNullOrEmpty(result.HostMachine.EncryptionKeyOverride))
                    {
                        result.EncryptionKey = result.HostMachine.EncryptionKeyOverride;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved Host Encryption Key Override");
                    }
                    else
                    {
                        result.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                    }

                    result.DedupServiceDetails = dedupProvider.GetDedupServiceDetails(configurationProvider, profileFolderProvider, logProvider);

                    var allHostResetFlags = uow.ResetFlags.Get(new ClusterVmIdentifier { ClusterId = result.HostMachine.ClusterId, VirtualMachineSystemId = job.VirtualMachineSystemId });
                    result.ResetFlags = new List<ResetFlag>();
                    // Only flags for secondary locations in V7 format are kept; primary flags and
                    // flags from older formats are dropped.
                    foreach (var resetFlag in allHostResetFlags.Where(resetFlag => !resetFlag.IsPrimaryLocation && resetFlag.LastBackupVersionFormat == BackupVersionFormat.Version7))
                    {
                        result.ResetFlags.Add(resetFlag);
                    }

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved ResetFlags");
                }
            }

            return result;
        }

        #endregion

        #region Keep Alive

        /// <summary>
        /// Sends a keep-alive every 20 seconds on the remote path. Success clears the failure start
        /// time. The first failure records the time, later failures compare the time elapsed since
        /// then with DedupKeepAliveDeafTimeout, and the first tick past it stops the timer and
        /// aborts once. For failures at 0, 20 and 40 seconds, the tick at 0 records the time and
        /// later ticks wait until the elapsed time passes the timeout.
        /// </summary>
        private void SessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            try
            {
                this.clientProxy.JobsProxy.SendInstruction(
                    this.connectionDetails,
                    new Instruction(InstructionType.KeepAlive, null),
                    this.sessionId).ThrowIfError(Logger);

                this.keepAliveFirstFailure = null;
            }
            catch (Exception ex)
            {
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Keep Alive failed", ex);
                if (!this.keepAliveFirstFailure.HasValue)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Recording time");

                    this.keepAliveFirstFailure = DateTime.UtcNow;
                }
                else
                {
                    if (DateTime.UtcNow - this.keepAliveFirstFailure.Value > Constants.DedupKeepAliveDeafTimeout)
                    {
                        // keepAliveFailed guards against aborting twice if another tick fails
                        // before the timer has stopped.
                        if (!this.keepAliveFailed)
                        {
                            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Aborting job", ex);
                            this.keepAliveFailed = true;
                            this.sessionKeepAliveTimer?.Stop();
                            this.Abort();
                            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Timer stopped");
                        }
                        else
                        {
                            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Job is already being aborted");
                        }
                    }
                    else
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Waiting for reconnect...");
                    }
                }
            }
        }

        #endregion

        #region Wait For the Offsite to Initialise

        /// <summary>
        /// Polls the server with GetBackupInitialisationState until the state leaves
        /// WaitingForInitialisation or DedupSecondaryRemoteOffsiteInitTime expires. Failed throws,
        /// with the server's message as inner exception when one is given. Expiry while still
        /// waiting throws a timeout. Any final state other than WaitComplete also fails.
        /// </summary>
        public void WaitForOffsiteInitialisation()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting wait for Offsite Initialisation");

            var state = RemoteSecondaryBackupState.WaitingForInitialisation;
            RemoteSecondaryBackupStateReturn st = null;
            // Starting one second in the past makes the first iteration log; after that the
            // waiting message is logged at most once a minute.
            var lastMessageTime = DateTime.UtcNow.AddSeconds(-1);
            var waitDeadline = (Deadline) this.configurationProvider.DedupSecondaryRemoteOffsiteInitTime;

            while (state == RemoteSecondaryBackupState.WaitingForInitialisation && !waitDeadline.Expired)
            {
                if (DateTime.UtcNow > lastMessageTime)
                {
                    Logger.Trace(
                        this,
                        MethodBase.GetCurrentMethod(),
                        "Waiting for Offsite Initialisation");
                    lastMessageTime = DateTime.UtcNow.AddMinutes(1);
                }
                // A pending abort stops the wait with a cancellation, which the remote path
                // reports as an abort unless a keep-alive failed.
                if (IsAbortPending())
                {
                    throw new OperationCanceledException();
                }

                var instruction = new Instruction(InstructionType.GetBackupInitialisationState, null);

                var response = this.clientProxy.JobsProxy.SendInstruction(this.connectionDetails, instruction, this.sessionId);
                response.ThrowIfError(Logger);

                st = this.jsonSerializer.Deserialize<RemoteSecondaryBackupStateReturn>(response.InstructionResponseJsonPayload);

                // If the deadline had already expired before the first poll, st stays null and the
                // state remains WaitingForInitialisation, which leads to the timeout branch below.
                state = st.State;
            }

            if (state == RemoteSecondaryBackupState.Failed)
            {
                if (string.IsNullOrEmpty(st?.ErrorMessage))
                {
                    throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_084");
                }

                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_085", new Exception(st.ErrorMessage));
            }

            if (state == RemoteSecondaryBackupState.WaitingForInitialisation && waitDeadline.Expired)
            {
                throw new TimeoutException("ALTERR_OFFSITEBACKUPCONTROLLER_086");
            }

            if (state != RemoteSecondaryBackupState.WaitComplete)
            {
                throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_087");
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Wait for Offsite Initialisation: " + state);
        }

        #endregion

        #region Wait For the Offsite to Rebuild

        /// <summary>
        /// Polls the server's rebuild progress until it reports WaitComplete or Failed, or
        /// RebuildMaxMinutesTimeout expires. Rebuild states update the progress display, None keeps
        /// waiting, and Error or an unknown state throws. Failed ends the wait like WaitComplete,
        /// and no exception is raised here for it. Each poll goes through
        /// SendProcessInstructionWithRetries, so short connection failures do not end the wait.
        /// </summary>
        private void WaitForOffsiteRebuild()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Start wait for Offsite Rebuild");

            RemoteSecondaryBackupRebuildProgressReturn st = null;
            var lastMessageTime = DateTime.UtcNow.AddSeconds(-1);

            var maximumWaitDeadline = (Deadline) Constants.RebuildMaxMinutesTimeout;

            var complete = false;

            // Loop until 1. we are complete, 2. Maximum time has been reached
            while (!complete && !maximumWaitDeadline.Expired)
            {
                if (DateTime.UtcNow > lastMessageTime)
                {
                    Logger.Trace(
                        this,
                        MethodBase.GetCurrentMethod(),
                        "Waiting for Offsite Rebuild");
                    // The waiting message is logged at most once every five minutes.
                    lastMessageTime = DateTime.UtcNow.AddMinutes(5);
                }

                if (IsAbortPending())
                {
                    throw new OperationCanceledException();
                }

                var instruction = new Instruction(InstructionType.GetRebuildProgress, null);
                // Up to RebuildWaitForOffsiteMaxRetries attempts, 60 seconds apart by default; an
                // error response from the server is not retried.
                var respJson = this.SendProcessInstructionWithRetries(() =>
                    this.clientProxy.JobsProxy.SendInstruction(
                        this.connectionDetails,
                        instruction,
                        this.sessionId),
                    this.configurationProvider.RebuildWaitForOffsiteMaxRetries);

                st = this.jsonSerializer.Deserialize<RemoteSecondaryBackupRebuildProgressReturn>(respJson);

                switch (st.RemoteRebuildState)
                {
                    case RemoteSecondaryRebuildState.WaitComplete:
                        complete = true;
                        break;
                    case RemoteSecondaryRebuildState.Failed:
                        complete = true;
                        break;
                    case RemoteSecondaryRebuildState.RebuildInProgress:
                        this.ProgressObject.CurrentSubOperationCode = "REBUILD";
                        this.ProgressObject.ShowMarquee = true;
                        this.ProgressObject.AllowAbort = false;
                        this.SetProgressObject(this.ProgressObject);
                        break;
                    case RemoteSecondaryRebuildState.RebuildCheckInProgress:
                        this.ProgressObject.CurrentSubOperationCode = "REBUILDCHECK";
                        this.ProgressObject.ShowMarquee = true;
                        this.ProgressObject.AllowAbort = false;
                        this.SetProgressObject(this.ProgressObject);
                        break;
                    case RemoteSecondaryRebuildState.WaitingForRebuildCompletion:
                        this.ProgressObject.CurrentSubOperationCode = "REBUILDWAIT";
                        this.ProgressObject.ShowMarquee = true;
                        this.ProgressObject.AllowAbort = false;
                        this.SetProgressObject(this.ProgressObject);
                        break;
                    case RemoteSecondaryRebuildState.Error:
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Server error occured during wait for rebuild : " + st.RemoteRebuildState);
                        if (string.IsNullOrEmpty(st?.ErrorMessage))
                        {
                            throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_081");
                        }

                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Error message: " + st.ErrorMessage);
                        throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_082", new Exception(st.ErrorMessage));
                    case RemoteSecondaryRebuildState.None:
                        break;
                    default:
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Rebuild state not supported : " + st.RemoteRebuildState);
                        throw new NotSupportedException("OffsiteRebuildState: " + st.RemoteRebuildState);
                }
            }

            if (maximumWaitDeadline.Expired && !complete)
            {
                Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    "Wait for Offsite did not finish in time: " + st?.RemoteRebuildState);
                throw new TimeoutException("ALTERR_OFFSITEBACKUPCONTROLLER_083");
            }

            Logger.Trace(
                this,
                MethodBase.GetCurrentMethod(),
                "Wait for Offsite Rebuild complete: " + st?.RemoteRebuildState);
        }

        /// <summary>
        /// Calls the send delegate and retries only when it throws, waiting delayBetweenRetries
        /// milliseconds between attempts. retryCount starts at 1, so maxRetries is the total number
        /// of attempts: with 3, the third failure is rethrown, and with 1 or less the first failure
        /// is rethrown. A pending abort is checked before and after each wait. An error response
        /// that did not throw is only checked once, after the loop.
        /// </summary>
        private string SendProcessInstructionWithRetries(Func<InstructionResponse> sendInstructionAction, int maxRetries, int delayBetweenRetries = 60000)
        {
            var retryCount = 1;
            var retryDelay = TimeSpan.FromMilliseconds(delayBetweenRetries);
            InstructionResponse response = null;

            while (true)
            {
                try
                {
                    response = null;
                    response = sendInstructionAction();
                }
                catch (Exception ex)
                {
                    // Ignore and retry
                    Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed while sending instruction to remote controller", ex);
                    if (retryCount < maxRetries)
                    {
                        if (IsAbortPending())
                        {
                            throw new OperationCanceledException();
                        }

                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Waiting for {retryDelay} before retrying");
                        Thread.Sleep(retryDelay); // Wait the specified delay

                        if (IsAbortPending())
                        {
                            throw new OperationCanceledException();
                        }

                        retryCount++;
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Retrying to send: {retryCount}");
                    }
                    else
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Retries exceeded: giving up");
                        // Give up and re-throw
                        throw;
                    }

                    continue; // Try again
                }

                break; // Successfully Sent
            }

            // If the response shows an error then we can throw
            response?.ThrowIfError(Logger);

            return response?.InstructionResponseJsonPayload;
        }

        #endregion

        #region Wait For Offsite V7 Migration To Complete

        /// <summary>
        /// Asks a server destination whether its store needs V7 migration, polling every 10 seconds
        /// until the answer is not None or V7IsMigrateRequiredTimeout expires. Warning adds a
        /// warning message and returns false, and Error fails the job. KeyRequired sends the
        /// encryption password in a SendMigrateKey instruction and returns true, so UploadVm then
        /// waits for the migration. Local, Network and Cloud destinations return false at once.
        /// </summary>
        private bool V7MigrationRequiredAndSendKey()
        {
            if (this.destinationBackupLocation.LocationType == LocationType.Local ||
                this.destinationBackupLocation.LocationType == LocationType.Network ||
                this.destinationBackupLocation.LocationType == LocationType.Cloud)
            {
                // not a remote offsite skip V7 Migration check
                return false;
            }

            this.ProgressObject.AllowAbort = false;
            this.ProgressObject.CurrentSubOperationCode = "MIGRATINGCHECK";
            this.ProgressObject.Current = 0;
            this.ProgressObject.Total = 0;
            this.ProgressObject.ShowMarquee = true;
            this.SetProgressObject(this.ProgressObject, true);

            var maximumWaitTimeout = this.configurationProvider.V7IsMigrateRequiredTimeout;
            const int delayBetweenChecks = 10;

            // Starting one minute in the past makes the first iteration log; after that the
            // waiting message is logged at most once a minute.
            var lastMessageTime = DateTime.UtcNow.AddMinutes(-1);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting wait for IsV7MigrateRequired");
            var migrationNeeded = V7MigrationResult.None;
            var waitDeadline = (Deadline)maximumWaitTimeout;
            while (migrationNeeded == V7MigrationResult.None && !waitDeadline.Expired)
            {
                if (DateTime.UtcNow > lastMessageTime)
                {
                    Logger.Trace(
                        this,
                        MethodBase.GetCurrentMethod(),
                        "Waiting for IsV7MigrateRequired");
                    lastMessageTime = DateTime.UtcNow.AddMinutes(1);
                }

                if (IsAbortPending())
                {
                    throw new OperationCanceledException();
                }

                var instruction = new Instruction(InstructionType.IsV7MigrateRequired, null);

                var response = this.clientProxy.JobsProxy.SendInstruction(this.connectionDetails, instruction, this.sessionId);
                response.ThrowIfError(Logger);

                migrationNeeded = this.jsonSerializer.Deserialize<V7MigrationResult>(response.InstructionResponseJsonPayload);
                if (migrationNeeded == V7MigrationResult.None)
                {
                    waitDeadline.SleepAtMost(TimeSpan.FromSeconds(delayBetweenChecks));
                }
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "IsV7MigrateRequired wait complete: " + migrationNeeded);

            // None after the loop can only mean the deadline expired, because every other answer
            // ends the loop.
            if (waitDeadline.Expired && migrationNeeded == V7MigrationResult.None) // Migration timed out waiting otherwise we would have a V7MigrationResult other than None
            {
                Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    "Timeout while waiting for IsV7MigrateRequired");
                throw new TimeoutException("ALTERR_OFFSITEMIGRATION_100");
            }

            // Check Migration result for errors and act accordingly
            if (migrationNeeded == V7MigrationResult.Warning)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "V7 Migration Check Warning");
                var warningErrorMessage = new ErrorMessage
                {
                    Severity = ErrorMessageSeverity.Warning
                };

                var exception = new Exception("ALTERR_OFFSITEMIGRATION_101");
                warningErrorMessage.BuildFromException(DateTime.Now, exception, this.Job.ID);
                AddErrorMessage(warningErrorMessage);
            }
            else if (migrationNeeded == V7MigrationResult.Error)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "V7 Migration Check Error");
                throw new Exception("ALTERR_OFFSITEMIGRATION_102");
            }
            else if (migrationNeeded == V7MigrationResult.KeyRequired)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "IsV7MigrateRequired requires key");

                this.ProgressObject.AllowAbort = false;
                this.ProgressObject.CurrentSubOperationCode = "MIGRATING";
                this.SetProgressObject(this.ProgressObject, false);

                var instruction = new Instruction(InstructionType.SendMigrateKey, this.password);
                this.clientProxy.JobsProxy.SendInstruction(
                    this.connectionDetails,
                    instruction, this.sessionId).ThrowIfError(Logger);

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "IsV7MigrateRequired key processed");

                return true;
            }

            // Migration not required
            return false;
        }

        /// <summary>
        /// Polls migration status every 20 seconds until the result leaves InProgress or the
        /// deadline expires, passing this job's abort request to the server on each poll. Warning
        /// adds a warning message and Error throws with the server's message as inner exception.
        /// Expiry without Success throws a timeout. Exceptions are logged and rethrown with their
        /// stack kept.
        /// </summary>
        private V7MigrationResult WaitForMigrationToComplete()
        {
            try
            {
                var maximumWaitTimeout = this.configurationProvider.V7MigrateTimeout;

                var lastMessageTime = DateTime.UtcNow.AddMinutes(-1);
                var progress = new V7MigrateProgressReply
                {
                    MigrationResult = V7MigrationResult.InProgress
                };

                const int delayBetweenChecks = 20;

                var waitDeadline = (Deadline)maximumWaitTimeout;

                // progress starts as InProgress, so the loop polls at least once unless the
                // deadline has already expired.
                while ((progress.MigrationResult == V7MigrationResult.InProgress) && !waitDeadline.Expired)
                {
                    if (DateTime.UtcNow > lastMessageTime)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Waiting for V7 Migration to complete");
                        lastMessageTime = DateTime.UtcNow.AddMinutes(10);
                    }

                    var abort = IsAbortPending();

                    var request = new V7MigrateProgressRequest
                    {
                        AbortRequested = abort
                    };
                    var serialised = this.jsonSerializer.Serialize(request);

                    var instruction = new Instruction(InstructionType.MigrationStatus, serialised);

                    var response = this.clientProxy.JobsProxy.SendInstruction(this.connectionDetails, instruction, this.sessionId);
                    response.ThrowIfError(Logger);

                    progress = this.jsonSerializer.Deserialize<V7MigrateProgressReply>(response.InstructionResponseJsonPayload);

                    // The abort flag is sent before the cancellation is thrown, so the server
                    // learns of a client abort in the same message. A server-side abort is raised
                    // as a cancellation too, with a different message.
                    if (abort || progress.AbortRequested)
                    {
                        throw new OperationCanceledException(abort ? "ABORT" : "SERVERABORT");
                    }

                    if (progress.MigrationResult == V7MigrationResult.InProgress)
                    {
                        // The deadline restarts whenever progress moves forward: with the shown
                        // value at 40 and a reply of 55 it restarts, and a second reply of 55 does
                        // not. The comparison uses the shown value before it is updated below.
                        if (this.ProgressObject.Current < progress.CurrentProgress)
                        {
                            // Restart the deadline while progress is being made.
                            waitDeadline = (Deadline)this.configurationProvider.V7MigrateTimeout;
                        }

                        // Abort is offered only while a total is known and not yet reached; with
                        // no total the progress shows a marquee instead.
                        this.ProgressObject.AllowAbort = progress.TotalProgress > 0 && progress.CurrentProgress != progress.TotalProgress;
                        this.ProgressObject.Current = progress.CurrentProgress;
                        this.ProgressObject.Total = progress.TotalProgress;
                        this.ProgressObject.ShowMarquee = progress.TotalProgress == 0;

                        this.SetProgressObject(this.ProgressObject, true);

                        waitDeadline.SleepAtMost(TimeSpan.FromSeconds(delayBetweenChecks));
                    }
                }

                if (progress.MigrationResult == V7MigrationResult.Warning)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "V7 Migration Warning: " + progress.ErrorMessage);
                    var warningErrorMessage = new ErrorMessage
                    {
                        Severity = ErrorMessageSeverity.Warning
                    };

                    var exception = new Exception("ALTERR_OFFSITEMIGRATION_103", new Exception(progress.ErrorMessage));
                    warningErrorMessage.BuildFromException(DateTime.Now, exception, this.Job.ID);
                    AddErrorMessage(warningErrorMessage);
                }
                else if (progress.MigrationResult == V7MigrationResult.Error)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "V7 Migration Error: " + progress.ErrorMessage);
                    throw new Exception("ALTERR_OFFSITEMIGRATION_104", new Exception(progress.ErrorMessage));
                }
                else if (waitDeadline.Expired && progress.MigrationResult != V7MigrationResult.Success)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Timeout while waiting for V7 Migration");
                    throw new TimeoutException("ALTERR_OFFSITEMIGRATION_105");
                }

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "V7 Migration result: " + progress.MigrationResult);
                return progress.MigrationResult;
            }
            catch (Exception ex)
            {
                Logger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    "Error while waiting for migration to complete: " + ex);
                throw;
            }
        }

        #endregion
    }
}
