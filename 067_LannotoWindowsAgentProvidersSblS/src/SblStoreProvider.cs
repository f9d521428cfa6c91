/*
 * Adapts the agent's store interface to the store library. Init builds one Inception, which lives
 * as long as the provider. After that, each call does one of three things: it opens a short
 * backup-location management session, it runs a query that carries its own realm session, or it
 * works inside the entity session that StartBackupSession or StartRestoreSession opened. A backup
 * runs StartBackupSession and SetupBackupSession, then StartDiskBackup, block calls and
 * EndDiskBackup for each disk, then FinishAllFilesBackup and EndBackupSession. A restore runs
 * StartRestoreSession, then block reads or one-pass streams, then EndRestoreSession. The fields
 * realmId, versionTimestamp, entity and encryptionKey are shared by all calls, so each operation's
 * values are what the next call sees.
 */
using Lannoto.Common.Backup;
using Lannoto.Common.Castle;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Contracts.OffsiteServer.Service;
using Lannoto.Obs.SharedContracts;
using Lannoto.Store.AosV7;
using Lannoto.Store.AosV7.Wcf;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Data.Enums;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Operation.Backup.Contracts;
using Lannoto.Store.Operation.Contracts.Backup;
using Lannoto.Store.Operation.Contracts.Restore;
using Lannoto.Store.Operation.Essential.Contracts.Progress;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Store.OnePass;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Data.Repository;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Providers.Common.Contracts;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Interfaces;
using Lannoto.WindowsAgent.Providers.Common.Databases;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RestoreDetailsRequest = Lannoto.Obs.SharedContracts.Service.Data.PostArguments.RestoreDetailsRequest;

#pragma warning disable 1591

namespace Lannoto.WindowsAgent.Providers.SblStore
{
    /// <summary>
    /// The agent's store on top of the store library (Inception): one entity session per backup
    /// or restore, disks as source files, metadata and catalogue files as the version's config
    /// files and the results and skipped-files databases as the entity's custom files. Local
    /// copies live under the database folder in StoreConstants.StoreRoot. Offsite (AOS) server
    /// calls go through the library's AOS v7 operations over a WCF connection.
    /// </summary>
    public class SblStoreProvider : IStore, IProfilePathProvider
    {
        /// <summary>
        /// Supplies LocalRoot and the profile and override folders that the library reads through
        /// IProfilePathProvider.
        /// </summary>
        private readonly IFolderPaths folderPaths;
        private readonly ITimeStamps timestamps;
        private readonly ITraceSource logger;

        /// <summary>
        /// Null until the first Init. Every store call goes through it, so Init must run before
        /// anything else.
        /// </summary>
        private Inception inception;
        /// <summary>
        /// Set by every Init call. Entity descriptors, custom-file transfers and the offsite calls
        /// use it to name whose data is read or written.
        /// </summary>
        private EntityIdentifier entity;
        /// <summary>
        /// When true, SetupBackupSession passes no previous version to the store, even if the
        /// caller gives one.
        /// </summary>
        private bool isFirstBackup;
        /// <summary>
        /// Written by SelectRealm, StartBackupSession, StartRestoreSession, DeleteEntity and
        /// TakeOffsiteCopy. Descriptors, custom-file transfers, GetCatalogueFilePath and the short
        /// DownloadMetadataFile overload read it.
        /// </summary>
        private Guid realmId;
        /// <summary>
        /// Assigned only in FindRealmId, so descriptors and results-file downloads run without a
        /// key until FindRealmId has been called.
        /// </summary>
        private EncryptionKey encryptionKey;
        /// <summary>
        /// The version being backed up or restored. It names the metadata and catalogue files and
        /// is the reference point for retention in EndBackupSession.
        /// </summary>
        private DateTime versionTimestamp;
        /// <summary>
        /// Keyed by disk number. StartDiskBackup looks up a disk's size here, and it is replaced on
        /// each SetupBackupSession.
        /// </summary>
        private Dictionary<int, DiskBackupInfo> disksToBackup = new Dictionary<int, DiskBackupInfo>();
        /// <summary>
        /// The entity session wraps the backup or restore session. CloseSessions disposes all three
        /// and sets them to null.
        /// </summary>
        private IComponentWrapper<ISession> entitySession;
        private IComponentWrapper<IStoreBackupSession> backupSession;
        private IComponentWrapper<IStoreRestoreSession> restoreSession;
        /// <summary>
        /// The offsite operations are kept after they start, so their warnings can be read and they
        /// can be ended later.
        /// </summary>
        private IComponentWrapper<ISecondaryRestoreOperation> offsiteRestore;
        private IComponentWrapper<ISecondaryBackupOperation> offsiteCopy;

        /// <summary>
        /// Touches neither the store library nor the disk. MappingOperations is set when a session
        /// starts, and BackupResultsOperations is left for the caller to set.
        /// </summary>
        public SblStoreProvider(ILocationDetails repositoryDetails, IFolderPaths folderPaths, ITimeStamps timestamps, ITraceSource logger)
        {
            RepositoryDetails = repositoryDetails;
            this.folderPaths = folderPaths;
            this.timestamps = timestamps;
            this.logger = logger;
            MetadataOperations = new MetadataOperations(logger);
        }

        public ILocationDetails RepositoryDetails { get; }
        /// <summary>
        /// Replaced at each session start with a mapping over that session's backup or restore
        /// component.
        /// </summary>
        public IMappingOperations MappingOperations { get; set; }
        public IMetadataOperations MetadataOperations { get; set; }
        /// <summary>
        /// May stay null. EndBackupSession then applies no retention, and ResultsHistory reports no
        /// milestones.
        /// </summary>
        public IBackupResultsOperations BackupResultsOperations { get; set; }

        /// <summary>
        /// Exposed explicitly because the Inception is built with this provider and reads these
        /// folders through the interface.
        /// </summary>
        string IProfilePathProvider.ProfileFolder => folderPaths.ProfileFolder;
        string IProfilePathProvider.OptionsFolder => folderPaths.OverrideFolder;

        /// <summary>
        /// Root of every local copy of store files, laid out as
        /// &lt;DatabaseFolder&gt;\&lt;StoreRoot&gt;\&lt;realmId&gt;\... for per-realm files.
        /// </summary>
        private string LocalRoot => Path.Combine(folderPaths.DatabaseFolder, StoreConstants.StoreRoot);

        #region Setup and locations

        /// <summary>
        /// Treats the run as a repeat backup to the primary location.
        /// </summary>
        public void Init(EntityIdentifier entity = null) => Init(false, true, entity);

        /// <summary>
        /// A repeated call keeps the existing Inception and only replaces entity and isFirstBackup.
        /// A null entity means this machine, named by Environment.MachineName.
        /// </summary>
        public void Init(bool isFirstBackup, bool isPrimaryLocation = true, EntityIdentifier entity = null)
        {
            this.isFirstBackup = isFirstBackup;
            this.entity = entity ?? new PhysicalMachineIdentifier(Environment.MachineName, null);
            if (inception == null)
            {
                // The inception installs only assemblies already loaded, so the cloud providers it
                // names are loaded first.
                Lannoto.Store.Foundation.Providers.S3.IOC.Loader.Load();
                Lannoto.Store.Foundation.Providers.Azure.IOC.Loader.Load();
                inception = new Inception(this);
                inception.Setup();
            }
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(LocalRoot);
            // Builds the location to log it, so an unknown location type throws here, after the
            // Inception has been set up.
            logger.Info($"Store initialised for {this.entity} at {GetBackupLocation()}", this);
        }

        /// <summary>
        /// Folder and server locations use the repository path as both target and name; for a
        /// server, the path is the server address. Cloud details are mapped by their own helper.
        /// </summary>
        public BackupLocation GetBackupLocation()
        {
            switch (RepositoryDetails.LocationType)
            {
                case LocationType.Local:
                    return new DriveBackupLocation { Path = RepositoryDetails.Path, Name = RepositoryDetails.Path };
                case LocationType.Network:
                    return new NetworkBackupLocation { Path = RepositoryDetails.Path, Name = RepositoryDetails.Path };
                case LocationType.Server:
                    return new ServerBackupLocation { ServerAddress = RepositoryDetails.Path, Name = RepositoryDetails.Path };
                case LocationType.Cloud:
                    return RepositoryDetails.CloudLocationDetails.MapToSblLocation();
                default:
                    // Every descriptor, IsAzureLocation and NoSasTokens go through this method, so
                    // they also throw for an unknown type.
                    throw new NotSupportedException($"Unknown location type {RepositoryDetails.LocationType}.");
            }
        }

        /// <summary>
        /// Gives one entry, keyed by the location name. The key falls back to the path only when
        /// Name is null, which can only happen for cloud locations, since the other branches set
        /// Name to the path.
        /// </summary>
        public Dictionary<string, string> ListBackupLocations()
        {
            var location = GetBackupLocation();
            return new Dictionary<string, string> { { location.Name ?? RepositoryDetails.Path, RepositoryDetails.Path } };
        }

        public void TestConnection()
        {
            // The test runs inside a management session. Both are disposed in reverse order when
            // the block ends.
            using (StartLocationSession())
            using (var test = inception.CreateTestConnection())
            {
                // No client protocol version: the agent talks to folder and cloud locations directly.
                test.Component.TestConnection(null);
            }
        }

        public long GetBackupLocationSize()
        {
            using (StartLocationSession())
            using (var info = inception.CreateBackupLocationInfo())
            {
                // A location that reports no used size is counted as 0.
                return info.Component.GetBackupLocationUsedSize() ?? 0;
            }
        }

        /// <summary>
        /// Needs Init first, because it goes straight to the Inception.
        /// </summary>
        public void EnableSuperParanoidCheck() => inception.EnableSuperParanoid();

        /// <summary>
        /// Gives back the exception it was passed, unchanged.
        /// </summary>
        public Exception GetExceptionChangefRequired(Exception ex) => ex;

        /// <summary>
        /// Deletes, with all contents, the downloads folder that holds each offsite restore's
        /// per-job temp folder. The offsite copy working folder is not touched.
        /// </summary>
        public void RemoveTempFiles()
        {
            var downloads = Path.Combine(LocalRoot, StoreConstants.DownloadsWorkingFolder);
            if (Directory.Exists(downloads))
            {
                Directory.Delete(downloads, true);
            }
        }

        #endregion

        #region Realms

        /// <summary>
        /// The key is stored for every later descriptor and file transfer. With a null key, the
        /// selector asks for EncryptionAlgorithm.None and carries no key check value.
        /// </summary>
        public Guid FindRealmId(EncryptionKey encryptionKey, bool canCreateRealm)
        {
            this.encryptionKey = encryptionKey;
            var selector = new RealmSelector
            {
                InstallationId = StoreConstants.InstallationId,
                // The agent's data transfer cuts blocks of these sizes and compresses each new one
                // with QuickLZ level 1 before writing it.
                Compression = Lannoto.Common.Compression.CompressionAlgorithm.QuickLZLevel1,
                MinBlockSize = Lannoto.WindowsAgent.Contracts.Constants.MinRabinBlockSize,
                MaxBlockSize = Lannoto.WindowsAgent.Contracts.Constants.MaxRabinBlockSize,
                EntityType = entity.EntityType,
                EncryptionAlgo = encryptionKey?.AlgorithmId ?? EncryptionAlgorithm.None
            };
            if (encryptionKey != null)
            {
                selector.KeyCheckValue = encryptionKey.GenerateKeyCheckValue();
            }
            // Selecting the realm also stores its id in realmId.
            return SelectRealm(selector, canCreateRealm);
        }

        /// <summary>
        /// Gives the library five minutes to pick or create the realm. The id it returns becomes
        /// the realm for later sessions and queries.
        /// </summary>
        public Guid SelectRealm(RealmSelector realmSelector, bool canCreateRealm)
        {
            using (StartLocationSession())
            using (var selection = inception.CreateRealmSelectionProvider(new RealmSelectionDescriptor(realmSelector, canCreateRealm, entity)))
            {
                realmId = selection.Component.SelectRealm(new Deadline(TimeSpan.FromMinutes(5)));
                return realmId;
            }
        }

        /// <summary>
        /// Gives false when no realm has this id. A null key matches only an unencrypted realm. Any
        /// other key matches only when its key check value equals the realm's.
        /// </summary>
        public bool VerifyEncryptionKey(Guid realmId, EncryptionKey encryptionKey)
        {
            var realm = GetRealms().FirstOrDefault(r => r.RealmId == realmId);
            return realm != null && (encryptionKey == null
                ? realm.EncryptionAlgo == EncryptionAlgorithm.None
                : encryptionKey.GenerateKeyCheckValue() == realm.KeyCheckValue);
        }

        /// <summary>
        /// Runs one query per realm. An entity that appears in several realms is listed once per
        /// realm, with that realm's key check value and its ToString as both id and name.
        /// </summary>
        public List<StoreRealmDetails> GetServersAvailableForRestore()
        {
            var servers = new List<StoreRealmDetails>();
            foreach (var realm in GetRealms())
            {
                using (var query = CreateQuery(realm.RealmId, CancellationToken.None))
                {
                    foreach (var found in query.Component.GetAllEntitesWithinRealm())
                    {
                        servers.Add(new StoreRealmDetails(found.ToString(), found.ToString(), realm.KeyCheckValue, null));
                    }
                }
            }
            return servers;
        }

        /// <summary>
        /// Always throws.
        /// </summary>
        public void DeleteRealm(Guid realmId) =>
            throw new NotSupportedException("No caller deletes a whole realm; entities are deleted one by one.");

        private List<RealmDetails> GetRealms()
        {
            using (StartLocationSession())
            using (var realms = inception.CreateRealmEnumerationProvider())
            {
                // ToList reads every realm before the using blocks dispose the enumeration
                // provider and end the management session.
                return realms.Component.GetRealmsDetails(null).ToList();
            }
        }

        #endregion

        #region Backup

        /// <summary>
        /// realmId and versionTimestamp are set before the descriptor is built, because
        /// EntityDescriptor reads realmId. SetupBackupSession needs this entity session to be open.
        /// </summary>
        public void StartBackupSession(Guid jobId, Guid realmId, DateTime currentVersionTimestamp, CancellationToken cancellationToken)
        {
            this.realmId = realmId;
            versionTimestamp = currentVersionTimestamp;
            entitySession = inception.StartEntitySession(EntityDescriptor(jobId, SessionType.Backup), cancellationToken);
        }

        /// <summary>
        /// Replaces disksToBackup and MappingOperations. The previous version is converted to UTC,
        /// and it is dropped on a first backup.
        /// </summary>
        public void SetupBackupSession(Guid jobId, Dictionary<int, DiskBackupInfo> disksToBackup, bool sfsGranted,
            CancellationToken cancellationToken, DateTime? previousVersionTimestamp = default(DateTime?))
        {
            this.disksToBackup = disksToBackup;
            var previous = isFirstBackup ? null : previousVersionTimestamp?.ToUniversalTime();
            // Every agent backup is a milestone, which writes its mapping directly; the previous
            // version only lets the store reuse its mapping.
            backupSession = inception.CreateStoreBackupSession(new BackupOperationDescriptor(CdpBackupType.Milestone,
                versionTimestamp.ToUniversalTime(), true, true, false, new ResultsHistory(BackupResultsOperations), previous));
            // The session is set up before the mapping wraps it, so the mapping sees a ready
            // backup session with no restore session beside it.
            backupSession.Component.SetupBackupSession();
            MappingOperations = new SblMappingOperations(backupSession.Component, null, timestamps, logger);
        }

        public void StartDiskBackup(string diskMetadata, string diskIdentifier)
        {
            // Matches either the "Disk {number}" identifier or the metadata. For example, key 2
            // matches "Disk 2". With no match, the default pair has a null Value, and the size
            // becomes 0.
            var disk = disksToBackup.FirstOrDefault(d => $"Disk {d.Key}" == diskIdentifier || d.Value.DiskMetadata == diskMetadata);
            backupSession.Component.StartFileBackup(new SourceDescriptor(diskMetadata, disk.Value?.DiskSize ?? 0));
        }

        /// <summary>
        /// These block calls use backupSession, which is null until SetupBackupSession runs.
        /// </summary>
        public void LookupBlock(BlockInfo blockInfo) => backupSession.Component.LookupBlock(blockInfo);

        public void WriteBlock(BlockInfo dataBlock) => backupSession.Component.WriteBlock(dataBlock);

        public void HandleCheckpoint() => backupSession.Component.HandleCheckpoint();

        /// <summary>
        /// Ends the disk's source file, then uploads its local metadata file as a config file of
        /// the version. The file must already exist at GetMetadataFilePath for the realmId
        /// argument, because SaveConfigFile opens it for reading.
        /// </summary>
        public void EndDiskBackup(Guid realmId, string diskMetadata, string diskIdentifier, EncryptionKey encryptionKey)
        {
            backupSession.Component.EndFileBackup();
            SaveConfigFile(GetMetadataFilePath(realmId, diskIdentifier, versionTimestamp), encryptionKey);
        }

        public void FinishAllFilesBackup() => backupSession.Component.FinishAllFilesBackup();

        /// <summary>
        /// Retention applies only to a successful backup with positive retentionDays and a results
        /// object. For example, a version on day 40 with 30 days gives a cutoff of day 10. Versions
        /// before day 10 are returned in versionToDelete, and the rest are kept.
        /// </summary>
        public bool EndBackupSession(Guid jobId, Guid realmId, int retentionDays, bool isSuccess, EncryptionKey encryptionKey,
            CancellationToken cancellationToken, out VersionsToDelete versionToDelete, bool uploadResultFile = true)
        {
            versionToDelete = new VersionsToDelete { RealmId = realmId, TimeStamps = new List<DateTime>() };
            try
            {
                if (isSuccess && retentionDays > 0 && BackupResultsOperations != null)
                {
                    var oldest = versionTimestamp.AddDays(-retentionDays);
                    versionToDelete.TimeStamps = BackupResultsOperations.GetAllVersions().Where(v => v < oldest).ToList();
                    // The current version is appended so that it is kept even when the results
                    // file does not yet list it. Distinct drops the duplicate when the file does
                    // list it, after all times are converted to UTC.
                    var keep = BackupResultsOperations.GetAllVersions().Where(v => v >= oldest).Append(versionTimestamp)
                        .Select(v => v.ToUniversalTime()).Distinct().ToList();
                    backupSession?.Component.DeleteBackupVersions(keep);
                }

                // Without a backup session, the result is null, and only the results-file upload
                // and the cleanup run.
                var result = backupSession?.Component.EndBackupSession(isSuccess ? GroundLayerOperationStatus.Success : GroundLayerOperationStatus.Fail);
                if (uploadResultFile)
                {
                    // Uploads through a query that has its own realm session. A failed upload
                    // lands in the catch, so the method returns false even though the session
                    // already ended.
                    UploadCustomFile(GetResultFilePath(realmId), StoreConstants.ResultsFileName, encryptionKey, cancellationToken);
                }
                logger.Info($"Backup session ended: {result}", this);
                return true;
            }
            catch (Exception e)
            {
                // Any failure is logged and reported as false. versionToDelete keeps whatever was
                // assigned before the failure.
                logger.Error("Failed to end the backup session.", e, this);
                return false;
            }
            finally
            {
                // The sessions are disposed on both success and failure, so the next
                // StartBackupSession begins with empty fields.
                CloseSessions();
            }
        }

        #endregion

        #region Restore

        /// <summary>
        /// Opens the entity session first, because the restore session is created and started
        /// inside it. The version time is passed to the store in UTC.
        /// </summary>
        public void StartRestoreSession(Guid jobId, Guid realmId, DateTime restoreVersionTimestamp, CancellationToken cancellationToken)
        {
            this.realmId = realmId;
            versionTimestamp = restoreVersionTimestamp;
            entitySession = inception.StartEntitySession(EntityDescriptor(jobId, SessionType.Restore), cancellationToken);
            restoreSession = inception.CreateStoreRestoreSession(new RestoreOperationDescriptor(jobId, null, DateTime.UtcNow,
                entity, restoreVersionTimestamp.ToUniversalTime()));
            restoreSession.Component.StartRestoreSession();
            MappingOperations = new SblMappingOperations(null, restoreSession.Component, timestamps, logger);
        }

        /// <summary>
        /// Fills the block's payload from the version that StartRestoreSession opened.
        /// </summary>
        public void PopulateBlockData(BlockInfo blockInfo) => restoreSession.Component.PopulateBlockPayload(blockInfo);

        public void EndRestoreSession(bool isSuccess)
        {
            try
            {
                // An exception from ending the session still propagates, but only after the
                // finally block has closed the sessions.
                restoreSession?.Component.EndRestoreSession(isSuccess ? GroundLayerOperationStatus.Success : GroundLayerOperationStatus.Fail);
            }
            finally
            {
                CloseSessions();
            }
        }

        /// <summary>
        /// InitResultFile downloads the results file, or creates an empty one when none exists. Any
        /// corruption it captured while opening is discarded here.
        /// </summary>
        public List<DateTime> GetAllVersions(Guid realmId) => InitResultFile(realmId, out _, CancellationToken.None).GetAllVersions();

        /// <summary>
        /// Guid.Parse throws a FormatException for a string that is not a Guid.
        /// </summary>
        public List<DateTime> GetAllVersions(string realmId) => GetAllVersions(Guid.Parse(realmId));

        /// <summary>
        /// Lists volumes per disk of the given version. A disk whose metadata download fails is
        /// left out rather than failing the whole call. A version missing from the results gives an
        /// empty dictionary.
        /// </summary>
        public Dictionary<DiskResult, List<SavedVolumeDetails>> GetVolumesAvailableForRestore(Guid realmId, DateTime backupTimestamp, EncryptionKey encryptionKey)
        {
            var result = new Dictionary<DiskResult, List<SavedVolumeDetails>>();
            var backup = InitResultFile(realmId, out _, CancellationToken.None).GetResult(backupTimestamp);
            foreach (var disk in backup?.DiskResults ?? new List<DiskResult>())
            {
                var metadataPath = GetMetadataFilePath(realmId, disk.DiskIdentifier, backupTimestamp);
                if (DownloadMetadataFile(disk.DiskIdentifier, realmId, backupTimestamp, metadataPath, encryptionKey, CancellationToken.None, false))
                {
                    result.Add(disk, MetadataOperations.GetVolumesAvailableForRestore(metadataPath, false));
                }
            }
            return result;
        }

        #endregion

        #region Local paths

        /// <summary>
        /// Kept directly under LocalRoot, shared by all realms.
        /// </summary>
        public string GetCustomFileInfoPath() => Path.Combine(LocalRoot, "CustomFileInfo.altdb");

        /// <summary>
        /// Uses the realmId field and does not create the folder. Only its file name serves as the
        /// config id when downloading.
        /// </summary>
        public string GetCatalogueFilePath(string diskIdentifier, DateTime versionTimeStamp) =>
            Path.Combine(LocalRoot, realmId.ToString(), StoreConstants.MetadataFolder,
                timestamps.GetDbFileWithTimestamp(versionTimeStamp, $"{StoreConstants.FileCataloguePrefix}-{diskIdentifier}"));

        /// <summary>
        /// The folder is created on every call. The file name also serves as the config file id, so
        /// uploads and downloads of the same disk and version use the same id.
        /// </summary>
        public string GetMetadataFilePath(Guid realmId, string diskIdentifier, DateTime versionTimeStamp) =>
            EnsureFolder(Path.Combine(LocalRoot, realmId.ToString(), StoreConstants.MetadataFolder,
                timestamps.GetDbFileWithTimestamp(versionTimeStamp, $"{StoreConstants.MetadataFilePrefix}-{diskIdentifier}")));

        /// <summary>
        /// One results file and two skipped-files databases are kept per realm: the merged database
        /// and the latest run's database.
        /// </summary>
        public string GetResultFilePath(Guid realmId) =>
            EnsureFolder(Path.Combine(LocalRoot, realmId.ToString(), StoreConstants.ResultsFileName));

        public string GetSkippedFilesDatabasePath(Guid realmId) =>
            EnsureFolder(Path.Combine(LocalRoot, realmId.ToString(), StoreConstants.SkippedFilesDbName));

        public string GetLatestSkippedFilesDatabasePath(Guid realmId) =>
            EnsureFolder(Path.Combine(LocalRoot, realmId.ToString(), StoreConstants.SkippedFilesDbNameLatest));

        /// <summary>
        /// Creates the parent folder if needed and returns the path unchanged, so it can wrap a
        /// path inline.
        /// </summary>
        private static string EnsureFolder(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        #endregion

        #region Files

        public IBackupResultsOperations InitResultFile(Guid realmId, out bool previousFileAvailable, CancellationToken cancellationToken,
            EntityIdentifier entityIdentifier = null) =>
            InitBackupResultFile(realmId, out previousFileAvailable, out _, cancellationToken, entityIdentifier);

        /// <summary>
        /// Downloads the file with the encryptionKey field. When the file is absent, it creates a
        /// new one. Reading the latest version checks the file: any exception from that read is
        /// returned in fileCorruptedException instead of thrown, and the results object is returned
        /// either way. Download failures still throw.
        /// </summary>
        public IBackupResultsOperations InitBackupResultFile(Guid realmId, out bool previousFileAvailable, out Exception fileCorruptedException,
            CancellationToken cancellationToken, EntityIdentifier entityIdentifier = null)
        {
            fileCorruptedException = null;
            var path = GetResultFilePath(realmId);
            previousFileAvailable = DownloadCustomFile(path, StoreConstants.ResultsFileName, encryptionKey, cancellationToken, entityIdentifier);
            var results = new BackupResultsOperations(path);
            try
            {
                if (!previousFileAvailable)
                {
                    results.Create();
                }
                results.GetLatestVersion();
            }
            catch (Exception e)
            {
                fileCorruptedException = e;
            }
            return results;
        }

        /// <summary>
        /// Always downloads a fresh copy over the local file. It returns the path even when nothing
        /// was downloaded, and then previousFileAvailable is false.
        /// </summary>
        public string InitSkippedFilesDatabase(Guid realmId, out bool previousFileAvailable, out Exception fileCorruptedException,
            EncryptionKey encryptionKey, CancellationToken cancellationToken, EntityIdentifier entityIdentifier = null)
        {
            fileCorruptedException = null;
            var path = GetSkippedFilesDatabasePath(realmId);
            previousFileAvailable = DownloadSkippedFilesDatabase(path, realmId, encryptionKey, cancellationToken, entityIdentifier, false);
            return path;
        }

        public SkippedFilesUploadResult UploadSkippedFilesDatabase(Guid realmId, EncryptionKey encryptionKey, CancellationToken cancellationToken,
            bool uploadMergedDatabse = false)
        {
            // Either database is uploaded under the same remote name, SkippedFilesDbName, so the
            // last upload replaces the earlier one.
            var path = uploadMergedDatabse ? GetSkippedFilesDatabasePath(realmId) : GetLatestSkippedFilesDatabasePath(realmId);
            if (!File.Exists(path))
            {
                // A missing local file counts as Skipped, not as a failure.
                return SkippedFilesUploadResult.Skipped;
            }
            try
            {
                UploadCustomFile(path, StoreConstants.SkippedFilesDbName, encryptionKey, cancellationToken);
                return SkippedFilesUploadResult.Success;
            }
            catch (Exception e)
            {
                logger.Error("Failed to upload the skipped files database.", e, this);
                return SkippedFilesUploadResult.Failed;
            }
        }

        /// <summary>
        /// With the cache allowed, any existing local file is used as it is, and nothing is
        /// fetched.
        /// </summary>
        public bool DownloadSkippedFilesDatabase(string downloadedFilePath, Guid realmId, EncryptionKey encryptionKey, CancellationToken cancellationToken,
            EntityIdentifier entityIdentifier = null, bool useCahcedFileIfAvailable = true)
        {
            if (useCahcedFileIfAvailable && File.Exists(downloadedFilePath))
            {
                return true;
            }
            return DownloadCustomFile(downloadedFilePath, StoreConstants.SkippedFilesDbName, encryptionKey, cancellationToken, entityIdentifier);
        }

        /// <summary>
        /// fileId is the custom file's remote name.
        /// </summary>
        public void UploadFile(string filePath, string fileId, EncryptionKey encryptionKey) =>
            UploadCustomFile(filePath, fileId, encryptionKey, CancellationToken.None);

        public bool DownloadFile(string fileId, string filePath, EncryptionKey encryptionKey) =>
            DownloadCustomFile(filePath, fileId, encryptionKey, CancellationToken.None);

        /// <summary>
        /// Downloads a config file of the given version through a realm query, so no session needs
        /// to be open.
        /// </summary>
        public bool DownloadFile(string filePath, string fileId, Guid realmId, DateTime version, EncryptionKey encryptionKey,
            CancellationToken cancellationToken) =>
            DownloadConfigFile(filePath, fileId, realmId, version, encryptionKey, cancellationToken);

        /// <summary>
        /// Saves the catalogue into the current backup session under its local file name. It needs
        /// SetupBackupSession and an existing local catalogue file.
        /// </summary>
        public void UploadFileCatalogue(string diskIdentifier, EncryptionKey encryptionKey) =>
            SaveConfigFile(GetCatalogueFilePath(diskIdentifier, versionTimestamp), encryptionKey);

        /// <summary>
        /// Reads from the open restore session, with the id built from the current
        /// versionTimestamp.
        /// </summary>
        public bool DownloadFileCatalogue(string diskIdentifier, string catalogueFilePath, EncryptionKey encryptionKey) =>
            TransferConfigFile(catalogueFilePath, Path.GetFileName(GetCatalogueFilePath(diskIdentifier, versionTimestamp)), encryptionKey);

        /// <summary>
        /// Builds the id from the requested version, not from versionTimestamp.
        /// </summary>
        public bool DownloadFileCatalogue(string diskIdentifier, Guid realmId, DateTime version, string databaseFilePath,
            EncryptionKey encryptionKey, CancellationToken cancellationToken) =>
            DownloadConfigFile(databaseFilePath, Path.GetFileName(GetCatalogueFilePath(diskIdentifier, version)), realmId, version,
                encryptionKey, cancellationToken);

        /// <summary>
        /// Builds the id from the realmId and versionTimestamp fields, so it follows the restore
        /// session that StartRestoreSession opened.
        /// </summary>
        public bool DownloadMetadataFile(string diskIdentifier, string metadataFilePath, EncryptionKey encryptionKey,
            CancellationToken cancellationToken) =>
            TransferConfigFile(metadataFilePath, Path.GetFileName(GetMetadataFilePath(realmId, diskIdentifier, versionTimestamp)), encryptionKey);

        /// <summary>
        /// When throwIfError is false, any failure is logged as a warning and reported as false.
        /// Otherwise the exception passes out unchanged.
        /// </summary>
        public bool DownloadMetadataFile(string diskIdentifier, Guid realmId, DateTime version, string metadataFilePath,
            EncryptionKey encryptionKey, CancellationToken cancellationToken, bool throwIfError = true, bool secondaryFile = false)
        {
            try
            {
                return DownloadConfigFile(metadataFilePath, Path.GetFileName(GetMetadataFilePath(realmId, diskIdentifier, version)),
                    realmId, version, encryptionKey, cancellationToken);
            }
            catch (Exception e) when (!throwIfError)
            {
                logger.Warn($"Metadata file for {diskIdentifier} not downloaded.", e, this);
                return false;
            }
        }

        /// <summary>
        /// The local file name becomes the config file id in the version.
        /// </summary>
        private void SaveConfigFile(string path, EncryptionKey encryptionKey)
        {
            using (var stream = File.OpenRead(path))
            {
                backupSession.Component.SaveVmConfigFileToBackupLocation(stream, Path.GetFileName(path), false, encryptionKey);
            }
        }

        /// <summary>
        /// File.Create truncates an existing file. The method returns true, or throws when the
        /// transfer fails.
        /// </summary>
        private bool TransferConfigFile(string path, string cfgId, EncryptionKey encryptionKey)
        {
            using (var stream = File.Create(EnsureFolder(path)))
            {
                restoreSession.Component.TransferVmConfigFile(stream, cfgId, encryptionKey);
            }
            return true;
        }

        /// <summary>
        /// Uses the entity field and a query with its own realm session, so it works with or
        /// without an entity session. The version is passed in UTC.
        /// </summary>
        private bool DownloadConfigFile(string path, string cfgId, Guid realmId, DateTime version, EncryptionKey encryptionKey,
            CancellationToken cancellationToken)
        {
            using (var query = CreateQuery(realmId, cancellationToken))
            using (var stream = File.Create(EnsureFolder(path)))
            {
                query.Component.DownloadConfigFileFromBackupLocation(entity, stream, version.ToUniversalTime(), cfgId, cancellationToken, encryptionKey);
            }
            return true;
        }

        /// <summary>
        /// Stores the file under the entity field, in the realm named by the realmId field.
        /// </summary>
        private void UploadCustomFile(string path, string fileName, EncryptionKey encryptionKey, CancellationToken cancellationToken)
        {
            using (var query = CreateQuery(realmId, cancellationToken))
            using (var stream = File.OpenRead(path))
            {
                query.Component.SaveEntityCustomFileToBackupLocation(entity,
                    new CustomFileDescriptor(fileName, stream, encryptionKey: encryptionKey), cancellationToken);
            }
        }

        /// <summary>
        /// Checks that the file exists first, so that a missing remote file gives false without
        /// creating or truncating the local file. entityIdentifier lets another entity's file be
        /// read.
        /// </summary>
        private bool DownloadCustomFile(string path, string fileName, EncryptionKey encryptionKey, CancellationToken cancellationToken,
            EntityIdentifier entityIdentifier = null)
        {
            using (var query = CreateQuery(realmId, cancellationToken))
            {
                var descriptor = new CustomFileDescriptor(fileName, null, encryptionKey: encryptionKey);
                if (!query.Component.EntityCustomFileExists(entityIdentifier ?? entity, descriptor))
                {
                    return false;
                }
                // The file's contents go to the descriptor's stream; the call returns its checksum.
                using (var file = File.Create(EnsureFolder(path)))
                {
                    query.Component.DownloadEntityCustomFileFromBackupLocation(entityIdentifier ?? entity,
                        new CustomFileDescriptor(fileName, file, encryptionKey: encryptionKey), cancellationToken);
                }
                return true;
            }
        }

        #endregion

        #region Maintenance

        /// <summary>
        /// The cutoff is measured from the newest recorded version, not from the current time. For
        /// example, versions on days 1, 20 and 40 with 30 days give a cutoff of day 10. Days 20 and
        /// 40 are kept, and day 1 is listed for deletion. With no versions, nothing is done.
        /// </summary>
        public void PerformStaleInlineRetention(Guid jobId, int retentionDays, CancellationToken cancellationToken,
            out List<VersionsToDelete> listVersionsToDelete)
        {
            listVersionsToDelete = new List<VersionsToDelete>();
            var versions = InitResultFile(realmId, out _, cancellationToken).GetAllVersions();
            if (versions.Count == 0)
            {
                return;
            }
            var oldest = versions.Max().AddDays(-retentionDays);
            var keep = versions.Where(v => v >= oldest).Select(v => v.ToUniversalTime()).ToList();
            listVersionsToDelete.Add(new VersionsToDelete { RealmId = realmId, TimeStamps = versions.Where(v => v < oldest).ToList() });

            using (inception.StartEntitySession(EntityDescriptor(jobId, SessionType.Retention), cancellationToken))
            using (var retention = inception.CreateStoreStaleEntityInlineRetention())
            {
                retention.Component.SetupStaleEntityInlineRetentionSession();
                // The status stays Fail unless the retention call returns. The session is stopped
                // with that status either way, and an exception still propagates afterwards.
                var status = GroundLayerOperationStatus.Fail;
                try
                {
                    retention.Component.PerformInlineRetentionOnEntity(keep, versions.Max().ToUniversalTime());
                    status = GroundLayerOperationStatus.Success;
                }
                finally
                {
                    retention.Component.StopStaleEntityInlineRetentionSession(status);
                }
            }
        }

        public void Repair(Guid jobId, ResetCorruptionDetail resetDetail, CancellationToken cancellationToken)
        {
            // Runs the reset inside a location-level descriptor with a fresh job id, so no realm
            // or entity session is needed.
            using (var reset = inception.CreateStartFromScratch(LocationDescriptor(SessionType.BackupLocationManagement), resetDetail, cancellationToken))
            {
                reset.Component.PerformReset();
            }
        }

        /// <summary>
        /// Deletes the entity passed in, not the entity field. The descriptor is built inline for
        /// that reason, because EntityDescriptor uses the field. The realmId field is overwritten.
        /// </summary>
        public void DeleteEntity(Guid jobId, EntityIdentifier entity, Guid realmId, CancellationToken cancellationToken)
        {
            this.realmId = realmId;
            using (inception.StartEntitySession(new EntitySessionOperationDescriptor(jobId, null, DateTime.UtcNow, GetBackupLocation(), realmId,
                       entity, StoreConstants.StoreRoot, SessionType.DeleteEntity, encryptionKey, false, Disconnected), cancellationToken))
            using (var delete = inception.CreateDeleteEntity())
            {
                delete.Component.DeleteEntity();
            }
        }

        #endregion

        #region Customer files and SAS tokens

        /// <summary>
        /// The product under which customer files are kept as origin files of the backup location.
        /// </summary>
        private const string CustomerFilesProduct = "customer";

        /// <summary>
        /// Message of the NotSupportedException that the SAS token methods throw for Azure
        /// locations.
        /// </summary>
        private const string NoSasTokenProvider = "SAS tokens for Azure backup locations need the store library's SAS token " +
            "provider (SasTokens/SasTokenProvider in Lannoto.Store.Foundation.Providers.Azure), which belongs to an older " +
            "generation of the Azure store and is not built.";

        /// <summary>
        /// Customer files are origin files of the backup location, outside any realm: one set per
        /// customer, each file under its own file name.
        /// </summary>
        public void UploadCustomerFile(string customerId, string filePath, CancellationToken cancellationToken) =>
            WithOriginLocation(cancellationToken, origin =>
            {
                // The blob is keyed by the customer and the bare file name of filePath.
                using (var stream = File.OpenRead(filePath))
                {
                    origin.PutOriginFile(CustomerFileKey(customerId, Path.GetFileName(filePath)), stream, cancellationToken);
                }
                return true;
            });

        /// <summary>
        /// Fetches the customer file named like filePath to filePath. When the customer has no such
        /// file, nothing is left at filePath.
        /// </summary>
        public void FetchCustomerFile(string customerId, string filePath, CancellationToken cancellationToken) =>
            WithOriginLocation(cancellationToken, origin =>
            {
                // The customer's set is listed and compared with the file name by exact equality
                // before fetching. A missing file therefore becomes a logged false return instead
                // of a fetch.
                var key = CustomerFileKey(customerId, Path.GetFileName(filePath));
                if (!origin.EnumerateOriginFiles(key.Product, key.Key1).Any(file => file.Key2 == key.Key2))
                {
                    logger.Info($"Customer {customerId} has no file {key.Key2} at {GetBackupLocation()}", this);
                    if (File.Exists(filePath))
                    {
                        // A stale local copy is removed, so the caller cannot read an earlier
                        // customer file as if it had just been fetched.
                        File.Delete(filePath);
                    }
                    return false;
                }
                using (var stream = File.Create(EnsureFolder(filePath)))
                {
                    origin.FetchOriginFile(key, stream, cancellationToken);
                }
                return true;
            });

        /// <summary>
        /// The key carries no file name. Only the product and the customer key select the set.
        /// </summary>
        public List<OriginFileKey> ListCustomerFiles(string customerId) =>
            WithOriginLocation(CancellationToken.None, origin =>
            {
                var key = CustomerFileKey(customerId, null);
                return origin.EnumerateOriginFiles(key.Product, key.Key1).ToList();
            });

        public void DeleteAllCustomerFiles(string customerId) =>
            WithOriginLocation(CancellationToken.None, origin =>
            {
                var key = CustomerFileKey(customerId, null);
                // The delete's return value satisfies the generic helper, and
                // DeleteAllCustomerFiles drops it.
                return origin.DeleteOriginFileSet(key.Product, key.Key1);
            });

        /// <summary>
        /// A customer id that is not a Guid is turned into one by its MD5 hash, so that every call
        /// for that customer finds the same set.
        /// </summary>
        private static OriginFileKey CustomerFileKey(string customerId, string fileName)
        {
            // A customer id in Guid form is used as it is. Any other string, for example a plain
            // account name, is hashed: MD5 gives exactly the 16 bytes a Guid takes, and the same
            // string always gives the same Guid.
            if (!Guid.TryParse(customerId, out var key1))
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    key1 = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(customerId)));
                }
            }
            return new OriginFileKey { Product = CustomerFilesProduct, Key1 = key1, Key2 = fileName };
        }

        /// <summary>
        /// Each call gets its own origin provider inside a management session. The cancellation
        /// token is set before the operation runs, and the provider is released even when the
        /// operation throws.
        /// </summary>
        private T WithOriginLocation<T>(CancellationToken cancellationToken, Func<IOriginLocationProvider, T> operation)
        {
            using (StartLocationSession())
            {
                var origin = inception.CreateOriginLocationProvider(GetBackupLocation());
                try
                {
                    origin.SetCancellationToken(cancellationToken);
                    return operation(origin);
                }
                finally
                {
                    inception.Release(origin);
                }
            }
        }

        /// <summary>
        /// Always throws. The message depends on whether the location is Azure.
        /// </summary>
        public (RealmResource realmResource, string signature) GenerateEntitySasTokens(Guid realmId, EntityIdentifier entity,
            string accessPolicyName, TimeSpan sasTokenTime, bool allowEntityCreation) =>
            throw new NotSupportedException(IsAzureLocation ? NoSasTokenProvider : NoSasTokens);

        public IDictionary<RealmResource, string> GenerateSasTokens(Guid realmId, EntityIdentifier entity, string accessPolicyName,
            TimeSpan sasTokenTime, bool allowEntityCreation) =>
            throw new NotSupportedException(IsAzureLocation ? NoSasTokenProvider : NoSasTokens);

        /// <summary>
        /// Only Azure locations hold access policies; elsewhere there is none to extend or delete,
        /// so false is returned.
        /// </summary>
        public bool ExtendSasTokens(Guid realmId, EntityIdentifier entity, string accessPolicyName, TimeSpan sasTokenTime) =>
            IsAzureLocation ? throw new NotSupportedException(NoSasTokenProvider) : false;

        /// <summary>
        /// Same as ExtendSasTokens: it throws on Azure and gives false elsewhere.
        /// </summary>
        public bool DeleteSasTokens(Guid realmId, EntityIdentifier entity, string accessPolicyName) =>
            IsAzureLocation ? throw new NotSupportedException(NoSasTokenProvider) : false;

        public bool DeleteEntitySasTokens(Guid realmId, EntityIdentifier entity, string accessPolicyName) =>
            IsAzureLocation ? throw new NotSupportedException(NoSasTokenProvider) : false;

        /// <summary>
        /// Builds the location on every use, so an unknown location type throws here as well.
        /// </summary>
        private bool IsAzureLocation => GetBackupLocation().BackupLocationType.GetStorageMedium() == StorageMedium.Azure;

        private string NoSasTokens => $"SAS tokens exist only for Azure backup locations, not for {GetBackupLocation().BackupLocationType} ones.";

        #endregion

        #region Offsite (AOS)

        /// <summary>
        /// entityDetails is the JSON that GetServersAvailableForRestoreAos produces, and only its
        /// entity identifier is used. Every custom file entry of every matching detail becomes one
        /// version, with its hash as the key check value.
        /// </summary>
        public List<AosVersionDetails> GetAllVersionsAos(AosServerDetails aosServerDetails, string entityDetails)
        {
            var details = JsonSerializerHelper.DeserializeFromString<RestorableServerDetailsAos>(entityDetails);
            return GetRestoreDetailsAos(aosServerDetails, new RestoreDetailsRequest(details.EntityIdentifier))
                .SelectMany(d => d.CustomFileEntries ?? new List<ICustomFileEntry>())
                .Select(v => new AosVersionDetails { KeyCheckValue = v.ECHash, VersionTimestamp = v.VersionTimestamp })
                .ToList();
        }

        /// <summary>
        /// The offsite copy lives in a realm of its own on the server, so the primary realmId does
        /// not select it; the versions of this machine's entity are listed instead.
        /// </summary>
        public List<AosVersionDetails> GetAllVersionsAos(AosServerDetails aosServerDetails, Guid realmId, string keyCheckValue,
            string machineName, bool machineRequiresUefi) =>
            GetAllVersionsAos(aosServerDetails, JsonSerializerHelper.SerializeToString(new RestorableServerDetailsAos
            {
                EntityIdentifier = entity,
                KeyCheckValue = keyCheckValue,
                MachineName = machineName,
                MachineRequiresUefi = machineRequiresUefi
            }));

        /// <summary>
        /// Copies the version in resultEntry from this realm to the offsite server, read within an
        /// entity session on the primary location. canCreateRealm is not used: the server picks or
        /// creates the copy's realm from the key.
        /// </summary>
        public BackupOperationResult TakeOffsiteCopy(Guid jobId, Guid realmId, AosServerDetails aosServerDetails, bool isPrimaryBackupEncrypted,
            EncryptionKey encryptionKey, ResultEntry resultEntry, bool canCreateRealm, bool resetPermissionGranted,
            ResetCorruptionDetail resetCorruptionDetail, IProgress<SecondaryBackupProgress> offsiteCopyProgress,
            CancellationToken cancellationToken)
        {
            // Each job gets its own temp folder under the offsite copy working folder.
            this.realmId = realmId;
            var tempFolder = Path.Combine(LocalRoot, StoreConstants.OffsiteCopyWorkingFolder, jobId.ToString());
            Directory.CreateDirectory(tempFolder);
            // The server is sent the version's file entry as its contract knows it (the agent's
            // result entry is a type of the agent's own).
            var fileEntry = new PhysicalMachineFileEntry
            {
                ECHash = resultEntry.ECHash, MachineName = resultEntry.MachineName,
                MachineRequiresUefi = resultEntry.MachineRequiresUefi, VersionTimestamp = resultEntry.VersionTimestamp
            };
            // The final flag is true exactly when a reset corruption detail is given.
            var descriptor = new SecondaryBackupOpDescriptor(jobId, null, DateTime.UtcNow, entity, fileEntry, isPrimaryBackupEncrypted,
                encryptionKey, ToServerLocation(aosServerDetails), tempFolder, null, realmId, GetBackupLocation(), ServiceVersions.Current.Vmb,
                resetCorruptionDetail, resetPermissionGranted, false, resetCorruptionDetail != null);
            // The primary version is read inside a Restore-type entity session, which ends when
            // this method returns. offsiteCopy stays set for GetOffsiteCopyWarnings until
            // EndBackupSessionAos.
            using (inception.StartEntitySession(EntityDescriptor(jobId, SessionType.Restore), cancellationToken))
            {
                offsiteCopy = inception.CreateSecondaryBackupOperation(descriptor, new AosWcfConnection(ServiceVersions.CheckObsVersion));
                return offsiteCopy.Component.TakeBackup(descriptor, offsiteCopyProgress, cancellationToken);
            }
        }

        /// <summary>
        /// Upserts one policy for the entity field, over a connection that is disposed after the
        /// call.
        /// </summary>
        public void SetAosRetentionPolicy(AosServerDetails aosServerDetails, Guid realmId, int retentionDays)
        {
            using (var connection = new AosWcfConnection(ServiceVersions.CheckObsVersion))
            {
                new AosOperationProvider(connection, ServiceVersions.Current.Vmb).UpsertEntityRetentionPolicies(ToServerLocation(aosServerDetails),
                    new List<EntityRetentionPolicy> { new EntityRetentionPolicy { Entity = entity, RetentionDays = retentionDays } });
            }
        }

        /// <summary>
        /// One entry per entity and key: its entity details are the RestorableServerDetailsAos (as
        /// JSON) that the offsite restore and version listing take back.
        /// </summary>
        public List<StoreRealmDetails> GetServersAvailableForRestoreAos(AosServerDetails aosServerDetails)
        {
            // Versions are grouped by key hash, and each group is reported by its latest version.
            // For example, an entity with hash A at times 1 and 3 and hash B at time 2 gives two
            // entries: A at time 3 and B at time 2.
            var servers = new List<StoreRealmDetails>();
            foreach (var details in GetRestoreDetailsAos(aosServerDetails, new RestoreDetailsRequest(EntityIdentifier.EntityTypes.PhysicalMachine, null)))
            {
                var versions = (details.CustomFileEntries ?? new List<ICustomFileEntry>()).OfType<PhysicalMachineFileEntry>();
                foreach (var byKey in versions.GroupBy(v => v.ECHash))
                {
                    var latest = byKey.OrderBy(v => v.VersionTimestamp).Last();
                    // A hash that is not a number leaves keyCheckValue at 0.
                    long.TryParse(latest.ECHash, out var keyCheckValue);
                    var entityDetails = JsonSerializerHelper.SerializeToString(new RestorableServerDetailsAos
                    {
                        EntityIdentifier = details.Entity,
                        KeyCheckValue = latest.ECHash,
                        MachineName = latest.MachineName,
                        MachineRequiresUefi = latest.MachineRequiresUefi,
                        RealmFolderPath = details.RealmFolderPath
                    });
                    servers.Add(new StoreRealmDetails(entityDetails, latest.MachineName, keyCheckValue, latest.VersionTimestamp));
                }
            }
            return servers;
        }

        /// <summary>
        /// The offsite realm is read from the folder path recorded in entityDetails. The temp
        /// folder sits under the downloads folder that RemoveTempFiles deletes. The operation stays
        /// in offsiteRestore for StartRestoreAos, the metadata calls and EndRestoreSessionAos.
        /// </summary>
        public void StartRestoreSessionAos(Guid jobId, AosServerDetails aosServerDetails, string entityDetails, DateTime versionTimestamp,
            EncryptionKey encryptionKey, string restoreToHost, string restoreAsName, IProgress<SecondaryRestoreProgress> offsiteRestoreProgress,
            CancellationToken cancellationToken)
        {
            var details = JsonSerializerHelper.DeserializeFromString<RestorableServerDetailsAos>(entityDetails);
            BackupLocationPathParser.TryParseRealmId(details.RealmFolderPath.NormalizePath(), out var aosRealmId);
            var tempFolder = Path.Combine(LocalRoot, StoreConstants.DownloadsWorkingFolder, jobId.ToString());
            Directory.CreateDirectory(tempFolder);
            var descriptor = new SecondaryRestoreOpDescriptor(jobId, null, DateTime.UtcNow, details.EntityIdentifier,
                versionTimestamp.ToUniversalTime(), ToServerLocation(aosServerDetails), encryptionKey, ServiceVersions.Current.Vmb, tempFolder,
                aosRealmId, restoreToHost, restoreAsName, VerificationChecksumMode.Disabled);
            offsiteRestore = inception.CreateSecondaryRestoreOperation(descriptor, new AosWcfConnection(ServiceVersions.CheckObsVersion));
            offsiteRestore.Component.StartRestoreOperation(descriptor, offsiteRestoreProgress, cancellationToken);
        }

        /// <summary>
        /// Blank blocks are not written: the agent's disk streams start out zeroed.
        /// </summary>
        public RestoreOperationResult StartRestoreAos(Func<SourceFile, Stream> streamFactory) =>
            offsiteRestore.Component.RestoreEntity(sourceFile => new DisposableLease<Stream>(streamFactory(sourceFile)), false, false);

        /// <summary>
        /// Throws when no copy has been taken or EndBackupSessionAos has already cleared it, so
        /// read the warnings before ending.
        /// </summary>
        public List<ErrorInfo> GetOffsiteCopyWarnings() => offsiteCopy.Component.State.Warnings.ToList();

        /// <summary>
        /// Needs offsiteRestore, so read the warnings before EndRestoreSessionAos clears it.
        /// </summary>
        public List<ErrorInfo> GetOffsiteRestoreWarnings() => offsiteRestore.Component.OperationState.Warnings.ToList();

        /// <summary>
        /// The library's secondary backup ends its own sessions within the copy; only the operation
        /// (kept for its warnings) is released here.
        /// </summary>
        public void EndBackupSessionAos()
        {
            // The null check lets this run when no copy was taken, or a second time.
            offsiteCopy?.Dispose();
            offsiteCopy = null;
        }

        /// <summary>
        /// Errors met while ending (recorded by the library on the operation state) are thrown.
        /// </summary>
        public void EndRestoreSessionAos(bool isSuccess)
        {
            try
            {
                // The stop status follows isSuccess. The null checks make the method do nothing
                // when no offsite restore is open.
                offsiteRestore?.Component.StopRestoreOperation(isSuccess ? GroundLayerOperationStatus.Success : GroundLayerOperationStatus.Fail);
                offsiteRestore?.Component.OperationState?.ThrowIfError();
            }
            finally
            {
                // Disposed and cleared even when stopping or ThrowIfError throws, so a second call
                // does nothing.
                offsiteRestore?.Dispose();
                offsiteRestore = null;
            }
        }

        /// <summary>
        /// The version's config files that hold disk metadata (the rest are file catalogues).
        /// </summary>
        public IEnumerable<string> GetMetadataFileIdsAos() =>
            offsiteRestore.Component.GetAllConfigFileIds().Where(id => id.StartsWith(StoreConstants.MetadataFilePrefix + "-")).ToList();

        /// <summary>
        /// Creates or truncates the local file and fills it from the open offsite restore. It
        /// returns true or throws.
        /// </summary>
        public bool DownloadMetadataFileAos(string metadataFileId, string metadataFilePath)
        {
            using (var stream = File.Create(EnsureFolder(metadataFilePath)))
            {
                offsiteRestore.Component.DownloadConfigFile(stream, metadataFileId);
            }
            return true;
        }

        /// <summary>
        /// Uses a fresh connection for this one call and disposes it afterwards.
        /// </summary>
        public string GetAosInstallationId(AosServerDetails aosServerDetails)
        {
            using (var connection = new AosWcfConnection(ServiceVersions.CheckObsVersion))
            {
                return new AosOperationProvider(connection, ServiceVersions.Current.Vmb).GetInstallationId(ToServerLocation(aosServerDetails));
            }
        }

        /// <summary>
        /// Reads one disk of the version that StartRestoreSession opened, for file-level restores.
        /// </summary>
        public Stream CreateOnePassStream(SourceFile sourceFile, EncryptionKey encryptionKey) =>
            new OnePassStream(restoreSession.Component, sourceFile, encryptionKey);

        /// <summary>
        /// A response with no restore details becomes an empty array, so callers can enumerate it
        /// directly.
        /// </summary>
        private EntityRestoreDetails[] GetRestoreDetailsAos(AosServerDetails aosServerDetails, RestoreDetailsRequest request)
        {
            using (var connection = new AosWcfConnection(ServiceVersions.CheckObsVersion))
            {
                return new AosOperationProvider(connection, ServiceVersions.Current.Vmb)
                    .GetRestoreDetails(ToServerLocation(aosServerDetails), request).RestoreDetails ?? new EntityRestoreDetails[0];
            }
        }

        /// <summary>
        /// Carries only the address, credentials and ports. Realm and paths are chosen by each
        /// operation.
        /// </summary>
        private static ServerBackupLocation ToServerLocation(AosServerDetails aosServerDetails) => new ServerBackupLocation
        {
            ServerAddress = aosServerDetails.ServerAddress,
            Username = aosServerDetails.Username,
            Password = aosServerDetails.Password,
            ControlPort = aosServerDetails.ControlPort,
            DataPort = aosServerDetails.DataPort
        };

        #endregion

        #region Sessions

        /// <summary>
        /// The agent reaches its folder or cloud location directly, with no store service beside
        /// it, so its sessions run disconnected: locks and dedup lookups stay in this process.
        /// </summary>
        private const bool Disconnected = true;

        /// <summary>
        /// Reads realmId, entity and encryptionKey at call time, so the callers set those fields
        /// before building the descriptor.
        /// </summary>
        private EntitySessionOperationDescriptor EntityDescriptor(Guid jobId, SessionType sessionType) =>
            new EntitySessionOperationDescriptor(jobId, null, DateTime.UtcNow, GetBackupLocation(), realmId, entity,
                StoreConstants.StoreRoot, sessionType, encryptionKey, false, Disconnected);

        /// <summary>
        /// Each location-level operation gets a new job id.
        /// </summary>
        private LocationOperationDescriptor LocationDescriptor(SessionType sessionType) =>
            new LocationOperationDescriptor(Guid.NewGuid(), null, DateTime.UtcNow, sessionType, GetBackupLocation(),
                StoreConstants.StoreRoot, encryptionKey, false, Disconnected);

        /// <summary>
        /// The returned handle ends the session, so every caller wraps it in a using.
        /// </summary>
        private IDisposable StartLocationSession() =>
            inception.StartBackupLocationManagementSession(LocationDescriptor(SessionType.BackupLocationManagement), CancellationToken.None);

        /// <summary>
        /// A query that carries its own realm session, so it also works inside a backup or restore.
        /// </summary>
        private IComponentWrapper<IStoreQueryOperation> CreateQuery(Guid realmId, CancellationToken cancellationToken) =>
            inception.CreateStoreQueryOperation(new RealmSessionOperationDescriptor(Guid.NewGuid(), null, DateTime.UtcNow,
                SessionType.RealmManagement, GetBackupLocation(), realmId, entity.EntityType, StoreConstants.StoreRoot,
                encryptionKey, false, Disconnected), cancellationToken);

        /// <summary>
        /// The entity's successful backups, as the agent's results file records them.
        /// </summary>
        private sealed class ResultsHistory : IBackupHistoryProvider
        {
            /// <summary>
            /// May be null, which yields no milestones.
            /// </summary>
            private readonly IBackupResultsOperations results;

            public ResultsHistory(IBackupResultsOperations results) => this.results = results;

            /// <summary>
            /// Keeps only successes, in UTC, in ascending order, then reverses for Descending. For
            /// example, a success at 1, a failure at 2 and a success at 3, taken Descending with
            /// limit 1, give 3. A negative limit returns all of them.
            /// </summary>
            public IEnumerable<DateTime> GetAllSuccessfulMilestones(EntityIdentifier entity, Order order, int limit = -1)
            {
                var milestones = (results?.GetAllBackupResults() ?? new List<BackupResultEntry>())
                    .Where(r => r.Result == ResultType.Success).Select(r => r.VersionTimestamp.ToUniversalTime()).OrderBy(v => v);
                var ordered = order == Order.Descending ? milestones.Reverse() : milestones;
                return limit >= 0 ? ordered.Take(limit) : ordered;
            }
        }

        /// <summary>
        /// Inner sessions are disposed before the entity session that holds them. The null fields
        /// make a repeated call a no-op.
        /// </summary>
        private void CloseSessions()
        {
            backupSession?.Dispose();
            restoreSession?.Dispose();
            entitySession?.Dispose();
            backupSession = null;
            restoreSession = null;
            entitySession = null;
        }

        #endregion
    }
}
