/*
 * Runs one retention pass over the selected dedup realm, freeing blocks that only backups older
 * than each entity's cutoff still use. The constructor starts the dedup service and exclusively
 * locks the repair lock file, the tracking file and every lifetime and free-space database the
 * tracking file lists. It then loads the blacklist of known bad blocks into memory.
 * PerformRetention runs its phases in a fixed order, each reading the tracking file again and
 * looking up the lock it needs in the shared locks list. The phases are: validate CDP cutoffs,
 * bring lifetimes up to date, collect and then filter candidate blocks into the base class's
 * retentionDb, trim histories, delete stale mapping and config files, update the blacklist, then
 * update the dedup service, lifetime and free-space databases. Afterwards it removes empty entity
 * folders and the realm itself. Any failure disposes the instance, so locks are released and the
 * object cannot be reused.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.Providers
{
    /// <summary>
    /// A constructed instance already holds every exclusive lock that retention needs. The ordinary
    /// locks are released by UnlockEverything and the repair lock only by Dispose, so a caller must
    /// dispose the instance even after PerformRetention succeeds.
    /// </summary>
    public class RetentionProviderV7 : BaseRetentionProvider
    {
        /// <summary>
        /// Timeout passed to LockExclusive for each lifetime and free-space database and for the
        /// temporary lockers on stale files; the repair lock uses the configured long timeout
        /// instead.
        /// </summary>
        private const int lockTimeout = 60000;

        /// <summary>
        /// Started lazily and at most once, by StartKillListService, only when a virtual machine
        /// folder is archived; after a successful Stop the reference is set to null.
        /// </summary>
        private IKillListService killListService;
        /// <summary>
        /// Tells StopKillListService whether Stop has to be called; it is set even when the service
        /// starts in a non-functional state, so that case is still stopped.
        /// </summary>
        private bool killListSericeStarted;

        private readonly RepositoryProvider repo;
        /// <summary>
        /// Keyed by RetentionHelper.GetRetentionKey of an entity; each inner map goes from a
        /// version timestamp to its CDP history type and is read only by the cutoff check.
        /// </summary>
        private readonly Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>> realmVmHistoryTypes;

        /// <summary>
        /// Held from construction until Dispose; unlike the other locks it is not released by
        /// UnlockEverything, so it stays held while ArchiveRealm deletes the realm.
        /// </summary>
        private FileLocker repairLock;

        /// <summary>
        /// Exclusive handle on the realm's tracking file; every phase calls UpdateAndReadAll on it,
        /// so each phase sees the records that earlier phases rewrote.
        /// </summary>
        private TrackingFile.Locker trackingFile;
        /// <summary>
        /// One locker per LifetimeDb and FreeSpaceDb record present at construction time; later
        /// phases find their locker by exact string equality on FilePath, so a path rebuilt through
        /// the realm path provider must match the record's path character for character.
        /// </summary>
        private List<FileLocker> locks;

        private readonly IBackupPathProviderV7 backupPathProvider;

        private readonly IDataVerificationProvider dataVerificationProvider;
        /// <summary>
        /// Used only for membership tests in UpdateFreespaceDBs, with each block as both key and
        /// value; lookups depend on BlockBlack's own ordering over the probe's file id, offset and
        /// checksum. It is never null after construction succeeds.
        /// </summary>
        private SortedDictionary<BlockBlack, BlockBlack> blacklist;

        /// <summary>
        /// Set by the handler that RegisterAbortEventHandler hands out. It is polled only between
        /// the early phases and once per lifetime in phase 1, so an abort waits for the running
        /// step and has no effect once FilterDedupedBlocks has started.
        /// </summary>
        private bool abortPending;

        /// <summary>
        /// Builds the provider and takes every lock up front. The null-conditional
        /// repo?.ConfigurationProvider lets a null repo reach the base constructor without a
        /// NullReferenceException while the argument list is being built.
        /// </summary>
        public RetentionProviderV7(
            Dictionary<string, DateTime> cutoff
          , IDedupService dedupService
          , IKillListService killListService
          , IBackupPathProviderV7 backupPathProvider
          , RepositoryProvider repo
          , Job job
          , IEntityHistoryManagerFactory entityHistoryManagerFactory
          , Dictionary<string, Dictionary<DateTime, CdpBackupHistoryType>> realmVmHistoryTypes
          , string tempFolder
          , ILogProvider logger
          , IDataVerificationProvider verProvider)
            : base(cutoff, dedupService, job, entityHistoryManagerFactory, tempFolder, repo?.ConfigurationProvider, logger)
        {
            // Only repo, the history map and the path provider are required here; a null
            // verProvider is allowed and makes the blacklist steps do nothing.
            if (repo == null)
            {
                throw new ArgumentNullException(nameof(repo));
            }

            if (realmVmHistoryTypes == null)
            {
                throw new ArgumentNullException(nameof(realmVmHistoryTypes));
            }

            if (backupPathProvider == null)
            {
                throw new ArgumentNullException(nameof(backupPathProvider));
            }

            this.killListService = killListService;
            this.repo = repo;
            this.realmVmHistoryTypes = realmVmHistoryTypes;
            this.backupPathProvider = backupPathProvider;

            // Created before the try block so that, if locking fails partway, Dispose can still
            // release the lockers that were already added.
            locks = new List<FileLocker>();
            try
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "locking all lifetime, freespace dbs and tracking file");
                // Locks must exist before anything reads the tracking file or realm databases; the
                // blacklist field is assigned next because PrepareBlackListInTempFolder reads it,
                // and with the order swapped the blacklist would always be skipped.
                LockEverything();
                dataVerificationProvider = verProvider;
                PrepareBlackListInTempFolder();
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "an error occurred while instantiating retention provider", ex);
                // The caller never receives a half-built instance it could dispose, so locks taken
                // so far are released here before rethrowing.
                Dispose();
                // Errors from LockEverything arrive already wrapped as ALTERR_RETENTIONV7_002 and
                // are wrapped again in this code, the same one PerformRetention uses.
                throw new Exception("ALTERR_RETENTIONV7_013", ex);
            }

            abortPending = false;
        }

        /// <summary>
        /// Acquires locks in this order: dedup service, repair lock, tracking file, then each
        /// lifetime and free-space database in tracking-file order; any failure becomes
        /// ALTERR_RETENTIONV7_002.
        /// </summary>
        private void LockEverything()
        {
            try
            {
                StartDedupService(repo.SelectedRealmId);
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Locking repair lock file");
                repairLock = new FileLocker(repo.RepoPathProvider.RepairLockFilePath, true, FileLockerPathProviderSimple.Instance, logger);
                // Exclusive read-write lock with the configured long timeout; while it is held, no
                // other holder of this lock can work on the realm.
                repairLock.LockExclusive(repo.ConfigurationProvider.DedupFileLockLongTimeout, FileAccess.ReadWrite);

                logger.Trace(this, MethodBase.GetCurrentMethod(), "Locking tracking file");
                trackingFile = repo.LockAndOpenTrackingFile(FileMode.Open, FileAccess.ReadWrite);
                // The records read here fix the contents of locks for the instance's lifetime;
                // databases recorded after this point have no locker, and later phases throw when
                // they meet them.
                var recordInfos = trackingFile.UpdateAndReadAll();
                foreach (var record in recordInfos)
                {
                    string filePath;
                    FileLocker fileLocker;
                    switch (record.Category)
                    {
                        // Lifetime and free-space databases are handled alike: the file path comes
                        // from the record and the locker uses the realm's FileLockerPathProvider.
                        case Categories.LifetimeDb:
                            filePath = record.GetFilePath(repo.SelectedRealmPathProvider);
                            logger.Trace(this, MethodBase.GetCurrentMethod(), "Locking: " + filePath);
                            fileLocker = repo.CreateFileLocker(filePath, repo.SelectedRealmPathProvider.FileLockerPathProvider);
                            break;
                        case Categories.FreeSpaceDb:
                            filePath = record.GetFilePath(repo.SelectedRealmPathProvider);
                            logger.Trace(this, MethodBase.GetCurrentMethod(), "Locking: " + filePath);
                            fileLocker = repo.CreateFileLocker(filePath, repo.SelectedRealmPathProvider.FileLockerPathProvider);
                            break;
                        default:
                            // Other categories are not locked here; stale mapping and config files
                            // are locked one at a time when DeleteStaleFiles removes them.
                            continue;
                    }
                    // The locker joins the list before LockExclusive runs, so one whose lock
                    // attempt times out is still disposed by UnlockEverything.
                    locks.Add(fileLocker);
                    fileLocker.LockExclusive(lockTimeout, FileAccess.ReadWrite);
                }
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while locking the realm", ex);
                throw new Exception("ALTERR_RETENTIONV7_002", ex);
            }
        }

        /// <summary>
        /// Always replaces blacklist with a new empty dictionary first, so UpdateFreespaceDBs can
        /// call ContainsKey when there is no provider, the database cannot be opened or the list is
        /// empty.
        /// </summary>
        private void PrepareBlackListInTempFolder()
        {
            blacklist = new SortedDictionary<BlockBlack, BlockBlack>();
            if (dataVerificationProvider == null)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "dataVerificationProvider is empty...skipping get blacklist database");
                return;
            }

            // The same name under repo.TempFolder is opened again by RemoveAffectedEntities, which
            // edits this local copy before uploading it.
            string blackListFileName = "BLDB.altdb";
            string blackListFilePath = Paths.Combine(repo.TempFolder, blackListFileName);

            if (FileOp.Exists(blackListFilePath))
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Removing: " + blackListFilePath);
                // Any copy left in the temp folder is removed before fetching, so stale contents
                // from an earlier run are not read.
                FileOp.SafeDelete(blackListFilePath);
            }

            IList<BlockBlack> blocks;
            try
            {
                // The checksum returned by the fetch is kept on the provider and later passed to
                // PutBlackListDatabase along with the edited copy.
                dataVerificationProvider.BlacklistChecksum = repo.FetchOrCreateBlackListDatabase(FileMode.Open, null);
                blocks = dataVerificationProvider.GetBlacklist(repo.SelectedRealmPathProvider.RealmBasePath);
            }
            catch (DedupException e) when(e.ErrorCode == DedupException.Codes.AltDbOpenFailed)
            {
                logger.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Failed to get blacklist ({e.ErrorCode})", e);
                blocks = new BlockBlack[0];
            }

            if (blocks.Count == 0)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "blacklist is empty");
                return;
            }

            // Builds one trace entry with one line per block; the indexer assignment lets
            // duplicate blocks overwrite each other instead of throwing as Add would.
            StringBuilder sb = new StringBuilder($"logging blacklist. Entries: {blocks.Count}");
            foreach (var block in blocks)
            {
                block.LogTo(sb.Append('\n'));
                blacklist[block] = block;
            }

            logger.Trace(this, MethodBase.GetCurrentMethod(), sb.ToString());
        }

        /// <summary>
        /// Hands out a delegate bound to Abort through the out parameter so the caller can attach
        /// it to its own cancel event.
        /// </summary>
        public void RegisterAbortEventHandler(out EventHandler eventHandler)
        {
            eventHandler = Abort;
        }

        private void Abort(object sender, EventArgs e)
        {
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Aborting retention");
            abortPending = true;
        }

        /// <summary>
        /// Throws OperationCanceledException, which PerformRetention catches apart from other
        /// errors and rethrows unwrapped after disposing.
        /// </summary>
        private void ThrowIfAbortPending()
        {
            if (abortPending)
            {
                throw new OperationCanceledException("ABORTED");
            }
        }

        /// <summary>
        /// Returns the bytes reclaimed in the raw data files, or 0 when no block is left to free.
        /// Histories are trimmed and stale files deleted even when no block qualifies, because
        /// those steps come before the hasBlocksForRetention branch.
        /// </summary>
        public override long PerformRetention(RetentionType retentionType, out List<ClusterVmIdentifier> archivedVmClusterIdentifiers, out bool corruptionWarning)
        {
            // Assigned before the disposed check, as the compiler requires for an out parameter on
            // every normal exit.
            archivedVmClusterIdentifiers = new List<ClusterVmIdentifier>();
            // After any failure the catch blocks below dispose the instance, so a second call
            // after a failure ends here.
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            try
            {
                // Paired with the call in finally, which logs the realm's file list again whether
                // retention succeeded, failed or was cancelled.
                LogFileList(true);

                ThrowIfAbortPending();

                logger.Trace(this, MethodBase.GetCurrentMethod(), "Checking that cutoff was calculated correctly for CDP");
                CheckCdpVersionsMayBeDeleted();
                
                ThrowIfAbortPending();

                logger.Trace(this, MethodBase.GetCurrentMethod(), "Making sure that lifetimes are merged and latest before proceeding");
                MakeSureLifetimesAreLatest();

                ThrowIfAbortPending();

                logger.Trace(this, MethodBase.GetCurrentMethod(), "Gathering list of unused blocks per lifetime db");
                GatherUnusedBlocks();
                
                ThrowIfAbortPending();

                logger.Trace(this, MethodBase.GetCurrentMethod(), "Eliminating unused blocks which are used in a different vm");
                long length = 0;
                // Phase 2 leaves in retentionDb only blocks that no lifetime still uses; its
                // result tells whether anything remains to free.
                var hasBlocksForRetention = FilterDedupedBlocks();

                logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating backup history DBs");
                UpdateBackupHistoryDBs(retentionType);

                logger.Trace(this, MethodBase.GetCurrentMethod(), "Deleting mapping DBs");
                // Returns, for each virtual machine, the newest timestamp among its deleted
                // mapping files; RemoveAffectedEntities passes those to the blacklist database.
                var latestDeletedMappingVersions = DeleteStaleFiles();

                RemoveAffectedEntities(latestDeletedMappingVersions);

                if (hasBlocksForRetention)
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating dedup service");
                    // Dedup service, lifetimes and free space are updated in this order and only
                    // when blocks remain; UpdateFreespaceDBs reads the same blocks table that the
                    // filter left behind.
                    UpdateDedupService();

                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating lifetime DBs");
                    UpdateLifetimeDBs();
                    
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating freespace DBs");
                    length = UpdateFreespaceDBs(out corruptionWarning);
                }
                else
                {
                    corruptionWarning = false;
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "No blocks found for removal");
                }
                
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Archiving empty entity folders");
                // Runs after DeleteStaleFiles, so entities whose mapping records were all dropped
                // are now found without any, and ArchiveRealm then sees how many lifetimes are
                // left.
                archivedVmClusterIdentifiers = ArchiveEntityFolders();
                
                ArchiveRealm();

                return length;
            }
            catch (OperationCanceledException)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Retention operation has been canceled");
                // Dispose runs before the finally block, so LogFileList may find the realm path
                // unavailable and only logs that fact.
                Dispose();
                throw;
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while performing retention", ex);
                Dispose();
                // Every other failure, including the ALTERR codes from the phases, is wrapped once
                // more in ALTERR_RETENTIONV7_013.
                throw new Exception("ALTERR_RETENTIONV7_013", ex);
            }
            finally
            {
                LogFileList(false);
            }
        }

        /// <summary>
        /// Every exception from reading RealmBasePath is swallowed, so logging from
        /// PerformRetention's finally block cannot replace the exception being thrown.
        /// </summary>
        private void LogFileList(bool before)
        {
            string realmBasePath = null;
            try
            {
                realmBasePath = repo.SelectedRealmPathProvider.RealmBasePath;
            }
            catch
            {
                // ignored
            }

            if (realmBasePath != null)
            {
                logger.DebugLogFileList(realmBasePath, $"file list in realm {(before ? "before" : "after")} retention");
            }
            else
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "could not get realm base path to log file list");
            }
        }

        /// <summary>
        /// Returns null when the entity's retention key is missing from the map;
        /// CheckCdpVersionsMayBeDeleted treats that as an error, not as a skip.
        /// </summary>
        private Dictionary<DateTime, CdpBackupHistoryType> FindEntityHistoryTypes(EntityIdentifier entity)
        {
            var retentionKey = RetentionHelper.GetRetentionKey(entity);
            if (realmVmHistoryTypes.TryGetValue(retentionKey, out var historyTypes))
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), $"Found {historyTypes.Count} history types for {retentionKey})");
                return historyTypes;
            }

            logger.Trace(this, MethodBase.GetCurrentMethod(), $"Did not find history types for {retentionKey}");
            return null;
        }

        /// <summary>
        /// For each lifetime entity that has a cutoff, requires its history types and checks the
        /// first version at or after the cutoff. Entities without a cutoff are skipped; entities
        /// with a cutoff but no history make the phase fail with ALTERR_RETENTIONV7_014.
        /// </summary>
        private void CheckCdpVersionsMayBeDeleted()
        {
            // Declared outside the try block so the catch can name the entity being checked when
            // the error happened.
            EntityIdentifier entity = null;
            try
            {
                // Every LifetimeDb record is assumed to carry a VmIdPayload; any other payload
                // causes an InvalidCastException, which is wrapped like any other error.
                foreach (var entityInDb in trackingFile.UpdateAndReadAll().Where(x => x.Category == Categories.LifetimeDb).Select(x => ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)x.Payload).Entity))
                {
                    entity = entityInDb;

                    logger.Trace(this, MethodBase.GetCurrentMethod(), $"Verifying cutoff value for: {entityInDb}");
                    var cutoff = FindCutoff(entityInDb);
                    if (!cutoff.HasValue)
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), $"Skipping {entityInDb} as no cutoff was found");
                        continue;
                    }

                    var historyTypes = FindEntityHistoryTypes(entityInDb);
                    if (historyTypes == null)
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), $"Skipping {entityInDb} as no history types were found");
                        throw new InvalidOperationException("No versions found to perform version delete check");
                    }

                    CheckEntityCdpVersionMayBeDeleted(historyTypes, cutoff.Value);
                }
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), $"An error occurred while checking cutoff vs CDP types for entity {entity}", ex);
                throw new Exception("ALTERR_RETENTIONV7_014", ex);
            }
        }

        /// <summary>
        /// Descending order followed by LastOrDefault with a filter yields the earliest key at or
        /// after the cutoff. For example, with versions at 10:00, 11:00 and 12:00 and a cutoff at
        /// 10:30, the matches in order are 12:00 and 11:00, so 11:00 is chosen.
        /// </summary>
        private void CheckEntityCdpVersionMayBeDeleted(Dictionary<DateTime, CdpBackupHistoryType> historyTypes, DateTime cutoff)
        {
            logger.Trace(this, MethodBase.GetCurrentMethod(), $"getting history entry >= {cutoff}");
            // SpecifyKind only relabels each key as UTC without converting it, so the stored
            // timestamps must already be UTC for the comparison with cutoff to hold.
            var nextVersionAfterCutoff = historyTypes
                .OrderByDescending(o => o.Key)
                .LastOrDefault(x => DateTime.SpecifyKind(x.Key, DateTimeKind.Utc) >= cutoff);

            logger.Trace(this, MethodBase.GetCurrentMethod(), $"Next version {nextVersionAfterCutoff.Key} after cutoff {cutoff} CdpBackupHistoryType is: {nextVersionAfterCutoff.Value}");

            var lastContinuousEntryTypes = new CdpBackupHistoryType?[]
            {
                CdpBackupHistoryType.Interims,
                CdpBackupHistoryType.ImageMilestone,
                CdpBackupHistoryType.Milestone,
                null
            };

            // When no version lies at or after the cutoff, LastOrDefault returns the default pair
            // and no check is made; otherwise the type must be Interims, ImageMilestone or
            // Milestone.
            if (!nextVersionAfterCutoff.Equals(default(KeyValuePair<DateTime, CdpBackupHistoryType>)) && !lastContinuousEntryTypes.Contains(nextVersionAfterCutoff.Value))
            {
                throw new ArgumentException($"Next version {nextVersionAfterCutoff.Key} after cutoff {cutoff} is not a milestone: {nextVersionAfterCutoff.Value}");
            }
        }

        /// <summary>
        /// Passes the lifetime lockers already held, so the helper works under this instance's
        /// locks; failures become ALTERR_RETENTIONV7_016.
        /// </summary>
        private void MakeSureLifetimesAreLatest()
        {
            try
            {
                RepositoryBackupContextHelper.MakeSureLifetimesAreLatestInRealm(trackingFile, repo.TempFolder, repo, telemetry: null, logger: logger, operationType: JobOperationType.Retention, lifetimeLockers: locks);
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while updating lifetimes from interims", ex);
                throw new Exception("ALTERR_RETENTIONV7_016", ex);
            }
        }
        
        /// <summary>
        /// Phase 1: for each lifetime with a cutoff, fetches the database under its held locker
        /// into one temp file, then lets the base-class overload collect blocks unused by the
        /// versions being kept.
        /// </summary>
        private void GatherUnusedBlocks()
        {
            try
            {
                // Every lifetime is fetched into this same path; File.Create truncates it each
                // time, and the using block closes it before the overload opens it.
                string fetchedDBPath = Path.Combine(tempFolder, "lifetimeDB");
                foreach (EntityIdentifier entityInDb in trackingFile.UpdateAndReadAll().Where(x => x.Category == Categories.LifetimeDb).Select(x => ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)x.Payload).Entity))
                {
                    var cutoff = FindCutoff(entityInDb);

                    if (!cutoff.HasValue)
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "cutoff not found, skipping file");
                        continue;
                    }

                    var fullPath = repo.SelectedRealmPathProvider.GetLifetimeDbPath(entityInDb);

                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Phase 1: File: " + fullPath);

                    // Exact string match against the paths recorded at construction; a lifetime
                    // with no locker stops the phase with ALTERR_RETENTIONV7_004.
                    var locker = locks.FirstOrDefault(x => string.Equals(fullPath, x.FilePath));
                    if (locker == null)
                    {
                        throw new InvalidOperationException("could not find associated lock for file: " + fullPath);
                    }

                    // copies data and metadata to temporary location
                    using (var stream = File.Create(fetchedDBPath))
                    {
                        repo.FetchTrackedLifetimeDatabase(entityInDb, stream, locker, new Telemetry());
                    }

                    ThrowIfAbortPending();

                    // remove blocks from list to delete that are common to earlier time periods (that's why we need to open all lifetime dbs in the same vm), or being used within this lifetime compared to the cutoff
                    GatherUnusedBlocks(fetchedDBPath, cutoff.Value);
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "lifetime processed");
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while compiling list of unused blocks", ex);
                throw new Exception("ALTERR_RETENTIONV7_004", ex);
            }
        }

        /// <summary>
        /// Phase 2 covers every lifetime, not only those with a cutoff, so blocks shared with
        /// another entity are removed from the candidate set. It returns whether the blocks table
        /// of retentionDb still has any rows.
        /// </summary>
        private bool FilterDedupedBlocks()
        {
            try
            {
                string fetchedDBPath = Path.Combine(tempFolder, "lifetimeDB");
                var entities = trackingFile.UpdateAndReadAll().Where(x => x.Category == Categories.LifetimeDb).Select(x => ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)x.Payload).Entity);
                foreach (EntityIdentifier entityInDb in entities)
                {
                    var cutoff = FindCutoff(entityInDb);
                    if (!cutoff.HasValue)
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "cutoff not found. Setting it to DateTime.MinValue so that all blocks are considered as in use by this lifetime");
                        // With DateTime.MinValue every version of this lifetime is on the kept
                        // side of the cutoff, so all of its blocks count as still used.
                        cutoff = DateTime.MinValue;
                    }

                    var fullPath = repo.SelectedRealmPathProvider.GetLifetimeDbPath(entityInDb);

                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Phase 2: File: " + fullPath);

                    var locker = locks.FirstOrDefault(x => string.Equals(fullPath, x.FilePath));
                    if (locker == null)
                    {
                        throw new InvalidOperationException("could not find associated lock for file: " + fullPath);
                    }

                    // copies data and metadata to temporary location
                    using (var stream = File.Create(fetchedDBPath))
                    {
                        repo.FetchTrackedLifetimeDatabase(entityInDb, stream, locker, new Telemetry());
                    }

                    // remove blocks from list to delete that are common to earlier time periods (that's why we need to open all lifetime dbs in the same vm), or being used within this lifetime compared to the cutoff
                    FilterDedupedBlocks(fetchedDBPath, cutoff.Value);
                }

                // count(*) in SQLite comes back as a 64-bit integer, which is why the scalar is
                // cast to long.
                using (var sqlCmd = new SQLiteCommand("select count(*) from `blocks`", retentionDb))
                {
                    var blocksCount = (long)sqlCmd.ExecuteScalar();
                    return blocksCount != 0;
                }
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while compiling list of unused blocks", ex);
                throw new Exception("ALTERR_RETENTIONV7_005", ex);
            }
        }

        /// <summary>
        /// Trims each entity's backup history up to its cutoff through an entity history manager
        /// built for that entity.
        /// </summary>
        private void UpdateBackupHistoryDBs(RetentionType retentionType)
        {
            try
            {
                var entities = trackingFile.UpdateAndReadAll().Where(x => x.Category == Categories.LifetimeDb).Select(x => ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)x.Payload).Entity);
                foreach (EntityIdentifier entityInDb in entities)
                {
                    var cutoff = FindCutoff(entityInDb);
                    if (!cutoff.HasValue)
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "");
                        continue;
                    }

                    var entityFolder = repo.SelectedRealmPathProvider.GetEntityFolder(entityInDb);

                    // The factory builds the manager from job, so job.Entity must point at the
                    // current entity first; the finally block resets it to null even when a step
                    // throws.
                    job.Entity = entityInDb;

                    logger.Trace(this, MethodBase.GetCurrentMethod(), "initializing entity history manager and downloading backup data");
                    entityHistoryManager = entityHistoryManagerFactory.GetEntityHistoryManager(job, null);
                    entityHistoryManager.PrepareBackupData(entityFolder, false, tempFolder);

                    StorageBillingVmDetails billingData = null;
                    // Billing details exist only for virtual machines; other entity types pass a
                    // null reference, which the overload may replace through ref.
                    if (entityInDb is VirtualMachineIdentifier vm)
                    {
                        billingData = new StorageBillingVmDetails
                        {
                            ClusterId = vm.ClusterId,
                            VirtualMachineId = vm.VmId,
                            BackupLocationId = repo.RepoPathProvider.Location.ID,
                            BackupLocationPoolId = repo.RepoPathProvider.Location.BackupLocationPoolId,
                            BackupLocationPath = repo.RepoPathProvider.Location.ToString(),
                            BackupLocationType = repo.RepoPathProvider.Location.LocationType
                        };
                    }
                    else
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), $"{typeof(StorageBillingVmDetails)} doesn't support entity types: {entityInDb.EntityType}");
                    }

                    logger.Trace(this, MethodBase.GetCurrentMethod(), $"Processing entity folder: {entityFolder}");
                    UpdateBackupHistoryDBs(entityHistoryManager, cutoff.Value, retentionType, ref billingData);
                }
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while updating backup history", ex);
                throw new Exception("ALTERR_RETENTIONV7_006", ex);
            }
            finally
            {
                job.Entity = null;
            }
        }

        /// <summary>
        /// Removes mapping, equivalency, disk mapping, RCT and config files older than each
        /// entity's cutoff. The tracking file is rewritten first and the files are deleted
        /// afterwards, using the record list read before the rewrite so that dropped records can
        /// still be located.
        /// </summary>
        private Dictionary<EntityIdentifier, DateTime> DeleteStaleFiles()
        {
            try
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating tracking file");
                // refresh since it might have been updated
                var records = trackingFile.UpdateAndReadAll();
                // A record is kept when its category is not timestamped, its entity has no cutoff,
                // or its timestamp is at or after the cutoff. For example, with a 12:00 cutoff, a
                // mapping at 11:00 is dropped and one at 12:00 is kept.
                trackingFile.RewriteTrackingFile(records.Where(x =>
                {
                    if (x.Category != Categories.VmConfig && x.Category != Categories.ConfigEquivalencyDB &&
                        x.Category != Categories.ActiveRCTDB && x.Category != Categories.MappingDb &&
                        x.Category != Categories.DiskMappingDB)
                    {
                        return true;
                    }

                    if (x.Category == Categories.VmConfig)
                    {
                        var configMapping = (CfgIdPayload)x.Payload;
                        var cutoffKeep = FindCutoff(configMapping.Entity);
                        if (!cutoffKeep.HasValue)
                        {
                            return true;
                        }

                        return configMapping.Timestamp >= cutoffKeep.Value;
                    }

                    // non-config timestamp based categories
                    var x2 = (Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdTimestampPayload)x.Payload;
                    var cutoff = FindCutoff(x2.Entity);
                    if (!cutoff.HasValue)
                    {
                        return true;
                    }

                    return x2.Timestamp >= cutoff.Value;
                }).ToList());

                // delete mapping db entries
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Processing mapping DBs");
                var latestDeletedMappingVersions = new Dictionary<EntityIdentifier, DateTime>();
                foreach (var x in records.Where(x => x.Category == Categories.MappingDb || x.Category == Categories.ConfigEquivalencyDB || x.Category == Categories.DiskMappingDB || x.Category == Categories.ActiveRCTDB))
                {
                    var x2 = (Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdTimestampPayload)x.Payload;
                    var cutoff = FindCutoff(x2.Entity);

                    // Same keep rule as the rewrite filter, so exactly the records that were
                    // dropped have their files deleted.
                    if (cutoff == null || x2.Timestamp >= cutoff)
                    {
                        continue;
                    }

                    // stale file, multiple steps required because the file is locked
                    var path = x.GetFilePath(repo.SelectedRealmPathProvider);
                    // The file is removed while a temporary exclusive locker on it is held; the
                    // locker is disposed at the end of the using block.
                    using (var lk = repo.CreateFileLocker(path, true))
                    {
                        lk.LockExclusive(lockTimeout, FileAccess.ReadWrite);
                        lk.AutoDelete = true;
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "Processing: " + path);
                        if (FileOp.Exists(path))
                        {
                            FileOp.SafeDelete(path);
                        }

                        // Only virtual machines are recorded, and only the newest deleted
                        // timestamp is kept. For example, stale mappings at 09:00 and 11:00 leave
                        // 11:00, in whatever order they are visited.
                        if (x2.Entity.EntityType == EntityIdentifier.EntityTypes.VirtualMachine && (!latestDeletedMappingVersions.ContainsKey(x2.Entity) || latestDeletedMappingVersions[x2.Entity] < x2.Timestamp))
                        {
                            latestDeletedMappingVersions[x2.Entity] = x2.Timestamp;
                        }
                    }
                }

                // delete config files
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Processing config files");
                var configMappings = records.Where(x => x.Category == Categories.VmConfig).Select(x => (CfgIdPayload)x.Payload);
                foreach (var cfg in configMappings)
                {
                    var cutoff = FindCutoff(cfg.Entity);
                    if (cutoff == null || cfg.Timestamp >= cutoff.Value)
                    {
                        continue;
                    }

                    // stale file, multiple steps reqd because the file is locked
                    var path = cfg.GetFilePath(repo.SelectedRealmPathProvider, Categories.VmConfig);
                    using (var lk = repo.CreateFileLocker(path, true))
                    {
                        lk.LockExclusive(lockTimeout, FileAccess.ReadWrite);
                        lk.AutoDelete = true;
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "Processing: " + path);
                        if (FileOp.Exists(path))
                        {
                            FileOp.SafeDelete(path);
                        }
                    }
                }

                return latestDeletedMappingVersions;
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while removing stale files from the backup location", ex);
                throw new Exception("ALTERR_RETENTIONV7_007", ex);
            }
        }

        /// <summary>
        /// Updates the blacklist database only when a virtual machine lost mapping files and a
        /// verification provider exists; it has no catch of its own, so failures reach
        /// PerformRetention's general handler.
        /// </summary>
        private void RemoveAffectedEntities(Dictionary<EntityIdentifier, DateTime> latestDeletedMappingVersions)
        {
            if (latestDeletedMappingVersions.Count > 0 && dataVerificationProvider != null)
            {
                // PutBlackListDatabase receives a callback that edits the local temp copy, the
                // checksum from the earlier fetch and a one-minute TimeSpan; the checksum it
                // returns replaces the stored one.
                dataVerificationProvider.BlacklistChecksum = repo.PutBlackListDatabase(
                    () =>
                    {
                        string blackListFileName = "BLDB.altdb";
                        using (var blacklisthDb = new BlacklistDatabase(Paths.Combine(repo.TempFolder, blackListFileName), logger))
                        {
                            blacklisthDb.Open(FileMode.Open);
                            foreach (var entry in latestDeletedMappingVersions)
                            {
                                blacklisthDb.RemoveAffectedEntity(entry.Key, entry.Value);
                            }
                        }
                    },
                    dataVerificationProvider.BlacklistChecksum,
                    TimeSpan.FromMinutes(1)
                );
            }
        }

        /// <summary>
        /// Removes references to freed blocks from each lifetime that has a cutoff. Each lifetime
        /// is fetched, upgraded, edited and uploaded again with the header bytes returned by the
        /// fetch.
        /// </summary>
        private void UpdateLifetimeDBs()
        {
            try
            {
                string fetchedDBPath = Path.Combine(tempFolder, "lifetimeDB");

                foreach (EntityIdentifier entityInDb in trackingFile.UpdateAndReadAll().Where(x => x.Category == Categories.LifetimeDb).Select(x => ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)x.Payload).Entity))
                {
                    var cutoff = FindCutoff(entityInDb);
                    if (!cutoff.HasValue)
                    {
                        continue;
                    }

                    var fullPath = repo.SelectedRealmPathProvider.GetLifetimeDbPath(entityInDb);

                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Processing: " + fullPath);

                    var locker = locks.FirstOrDefault(x => string.Equals(fullPath, x.FilePath));
                    if (locker == null)
                    {
                        throw new Exception("could not find associated lock for file: " + fullPath);
                    }

                    byte[] header;
                    // copies data and metadata to temporary location
                    using (var fetchedDB = File.Create(fetchedDBPath))
                    {
                        header = repo.FetchTrackedLifetimeDatabase(entityInDb, fetchedDB, locker, new Telemetry());
                    }

                    // Opens the fetched copy so its schema is upgraded before the base-class
                    // overload changes it.
                    OpenLifetimeToUpgradeSchema(fetchedDBPath);

                    long deletedLength = UpdateLifetimeDBs(fetchedDBPath, cutoff.Value);

                    // A deleted length of zero means the copy was not changed, so the upload is
                    // skipped and the stored lifetime stays as it was.
                    if (deletedLength == 0)
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "no blocks deleted. Skipping lifetime DB upload");
                        continue;
                    }

                    // Reopened with ReadWrite sharing to stream the edited copy back under the
                    // same locker, together with the header captured at fetch time.
                    using (var fetchedDB = new CompatibleFileStream(fetchedDBPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, logger: logger))
                    {
                        repo.PutLifetimeDatabase(entityInDb, fetchedDB, false, locker, header, new Telemetry());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while removing references to unused blocks from all backup folders", ex);
                throw new Exception("ALTERR_RETENTIONV7_009", ex);
            }
        }

        /// <summary>
        /// Marks every block left in retentionDb as free space, one raw data file at a time. It
        /// returns the total bytes reclaimed; blocks that are blacklisted or cannot be measured are
        /// counted instead and reported through corruptionWarning.
        /// </summary>
        private long UpdateFreespaceDBs(out bool corruptionWarning)
        {
            long totalCorruptedLength = 0;
            long totalLength = 0;
            try
            {
                // All free-space databases share this temp path, which File.Create truncates for
                // each raw data file.
                string fetchedDBPath = Path.Combine(tempFolder, "freespaceDB");

                using (var sqlCmd = new SQLiteCommand("select distinct rawID from blocks", retentionDb))
                using (var reader = sqlCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // rawID identifies both the raw data file and its free-space database;
                        // only files that still have a block to free are visited.
                        var fileID = reader.GetInt32(0);

                        var fullPath = repo.SelectedRealmPathProvider.GetFreeSpaceDbPath(fileID);

                        logger.Trace(this, MethodBase.GetCurrentMethod(), "Processing: " + fullPath);

                        long deletedLength, deletedCount;
                        // Free-space lockers were taken at construction, so a raw data file whose
                        // database is not in the tracking file makes the phase fail with
                        // ALTERR_RETENTIONV7_010.
                        var locker = locks.FirstOrDefault(x => string.Equals(fullPath, x.FilePath));
                        if (locker == null)
                        {
                            throw new InvalidOperationException("could not find associated lock for file: " + fullPath);
                        }

                        // copies data and metadata to temporary location
                        byte[] fspHeader;
                        using (var fetchedDB = File.Create(fetchedDBPath))
                        {
                            fspHeader = repo.FetchFreeSpaceDatabaseForRetention(fullPath, fetchedDB, locker, new Telemetry());
                        }

                        using (var freespace = new FreeSpaceDatabase(fetchedDBPath, logger))
                        using (var data = new RawDataFile(repo.SelectedRealmPathProvider, fileID, logger))
                        {
                            freespace.Open(FileMode.Open);
                            data.OpenForRestore();

                            // All reclaims for this file go into one transaction, committed only
                            // after every block has been visited.
                            freespace.BeginTransaction();
                            long reclaimed = 0;

                            // The inner reader runs on retentionDb while the outer reader is still
                            // open, going through blocks by ascending offset within the current
                            // raw data file.
                            using (var sqlCmd2 = new SQLiteCommand("select `checksumA`, `checksumB`, `rawOffset` from blocks where rawID=? order by rawOffset", retentionDb))
                            {
                                sqlCmd2.Parameters.Add(new SQLiteParameter(DbType.Int32) { Value = fileID });
                                using (var reader2 = sqlCmd2.ExecuteReader())
                                {
                                    while (reader2.Read())
                                    {
                                        long offset = reader2.GetInt64(2);
                                        // The probe combines the file id, the offset and the two
                                        // checksum halves merged into one value; a blacklisted
                                        // block is not freed and adds one to the corrupted count.
                                        if (blacklist.ContainsKey(
                                            new BlockBlack
                                            {
                                                RawDataFileId = fileID,
                                                RawDataFileOffset = offset,
                                                PlaintextChecksum = LannotoConverter.MergeChecksum(reader2.GetInt64(0), reader2.GetInt64(1))
                                            }))
                                        {
                                            logger.Trace(this, MethodBase.GetCurrentMethod(), $"block was found in black block list. RDF id: {fileID} - RDF offset: {offset}");
                                            // The counter counts blocks, not bytes, as the final
                                            // trace message in the finally block shows.
                                            ++totalCorruptedLength;
                                        }
                                        else
                                        {
                                            var length = -1L;
                                            try
                                            {
                                                // We're adding the 64 bytes of the DOH here to be able to mark it free as well
                                                length = data.GetBlockTreatedLength(offset) + 64;
                                            }
                                            catch
                                            {
                                                ++totalCorruptedLength;
                                            }

                                            if (length != -1)
                                            {
                                                // For example, a block whose treated length is 4032
                                                // frees 4096 bytes starting at its offset.
                                                reclaimed += length;

                                                freespace.Reclaim(offset, length);
                                            }
                                        }
                                    }
                                }
                            }

                            freespace.CommitTransaction(true);
                            // Deleted length and count are read back from the free-space metadata
                            // after commit and sent with the upload.
                            freespace.GetMetadata(out deletedLength, out deletedCount);

                            logger.Trace(this, MethodBase.GetCurrentMethod(), "reclaimed space in this raw data file: " + reclaimed);
                            totalLength += reclaimed;
                        }

                        using (var fetchedDB = new CompatibleFileStream(fetchedDBPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, logger: logger))
                        {
                            repo.PutFreeSpaceDatabaseForRetention(fullPath, fetchedDB, deletedLength, deletedCount, locker, fspHeader, new Telemetry());
                        }
                    }
                }

                logger.Trace(this, MethodBase.GetCurrentMethod(), "total reclaimed space in this realm: " + totalLength);
                return totalLength;
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while marking unused blocks in backup folder as free space", ex);
                throw new Exception("ALTERR_RETENTIONV7_010", ex);
            }
            finally
            {
                // Assigned in finally so that corruptionWarning gets a value on every exit,
                // whether the phase returns or throws.
                if (corruptionWarning = totalCorruptedLength != 0)
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), $"{totalCorruptedLength} blocks could not be freed as they were corrupted in the raw data file");
                }
            }
        }

        /// <summary>
        /// Starts the service at most once per run. The flag is set before the state check, so a
        /// service that started but is not functional is still stopped later; that state throws
        /// ALTERR_RETENTIONV7_015.
        /// </summary>
        private void StartKillListService(Guid realmId)
        {
            if (!killListSericeStarted)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting kill list service");
                killListService.Start(realmId);
                killListSericeStarted = true;
                if (killListService.ServiceState != DedupServiceState.StartedAndFunctional)
                {
                    throw new Exception("ALTERR_RETENTIONV7_015");
                }

                logger.Trace(this, MethodBase.GetCurrentMethod(), "Kill list service started.");
            }
        }

        /// <summary>
        /// Calls Stop only when the service was started. With disposing set to true an error is
        /// logged and swallowed; otherwise it is rethrown.
        /// </summary>
        private void StopKillListService(bool disposing)
        {
            if (killListService != null && killListSericeStarted)
            {
                try
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Stopping kill list service");
                    killListService.Stop();
                    killListService = null;
                    killListSericeStarted = false;
                }
                catch (Exception e)
                {
                    if (disposing)
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "Swallowing error while stopping kill list service", e);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes entity folders which have not got any backups anymore
        /// and returns vmIdentifiers of VirtualMachines for which folders
        /// were removed.
        /// </summary>
        /// <returns>vmIdentifiers of Virtual machines for which folders were removed.</returns>
        private List<ClusterVmIdentifier> ArchiveEntityFolders()
        {
            var archivedVms = new List<ClusterVmIdentifier>();
            try
            {
                // The records are materialised once here and read again after each rewrite, so
                // each following entity is tested against the current tracking file.
                var recordInfos = trackingFile.UpdateAndReadAll().ToArray();

                var entitiesInDb = recordInfos.Where(x => x.Category == Categories.LifetimeDb)
                    .Select(x => ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)x.Payload).Entity)
                    .ToArray();

                for (int i = 0; i < entitiesInDb.Length; i++)
                {
                    var entityInDb = entitiesInDb[i];
                    var entitiesInMappingDB = recordInfos.Where(x => x.Category == Categories.MappingDb || x.Category == Categories.ConfigEquivalencyDB || x.Category == Categories.DiskMappingDB  || x.Category == Categories.ActiveRCTDB)
                        .Select(x => ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)x.Payload).Entity);

                    //Check if there is a mapping entry int the tracking file for this lifetime
                    if (entitiesInMappingDB.Count(x => x.Equals(entityInDb)) != 0)
                    {
                        continue;
                    }

                    logger.Trace(this, MethodBase.GetCurrentMethod(),
                        $"Entity folder has no backups: Entity: {entityInDb}");
                    // The new record list keeps the realm-wide databases and drops every
                    // per-entity record of this entity; a KillListDB record or an unknown category
                    // throws and fails the phase with ALTERR_RETENTIONV7_011.
                    var newRecords = new List<Record>();
                    foreach (var record in recordInfos)
                    {
                        switch (record.Category)
                        {
                            case Categories.FreeSpaceDb:
                            case Categories.ActiveReplicaDB:
                            case Categories.DedupDB:
                            case Categories.CheckpointDB:
                            case Categories.VolumeSnapshotRelationDB:
                                newRecords.Add(record);
                                break;
                            case Categories.LifetimeDb:
                            case Categories.MappingDb:
                            case Categories.VmConfig:
                            case Categories.BitlevelTablesDB:
                            case Categories.ActiveRCTDB:
                            case Categories.DiskMappingDB:
                            case Categories.OldLayoutMarkerDB:
                            case Categories.ConfigEquivalencyDB:
                                if (!((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)record.Payload).Entity.Equals(entityInDb))
                                {
                                    newRecords.Add(record);
                                }
                                else
                                {
                                    logger.Trace(this, MethodBase.GetCurrentMethod(),
                                        $"{record.Summary} will be removed from tracking file");
                                }
                                break;
                            case Categories.KillListDB:
                            default:
                                throw new ArgumentOutOfRangeException(record.Category.ToString());
                        }
                    }

                    var fullPath = repo.SelectedRealmPathProvider.GetLifetimeDbPath(entityInDb);
                    var locker = locks.FirstOrDefault(x => string.Equals(fullPath, x.FilePath));
                    if (locker == null)
                    {
                        throw new InvalidOperationException("could not find associated lock for file: " + fullPath);
                    }
                    
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "rewriting tracking file");
                    // The entity's records leave the tracking file before its folder is deleted,
                    // so a later folder failure still leaves the entity out of the tracking file.
                    trackingFile.RewriteTrackingFile(newRecords.ToArray());

                    recordInfos = trackingFile.UpdateAndReadAll().ToArray();
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "tracking file rewritten");

                    // Marks the lifetime locker held since construction for AutoDelete, since the
                    // lifetime file is leaving the tracking file.
                    locker.AutoDelete = true;

                    if (entityInDb is VirtualMachineIdentifier vm)
                    {
                        // The virtual machine is reported as archived even if deleting its folder
                        // or its kill-list entry fails below, because those errors are only
                        // logged.
                        archivedVms.Add(new ClusterVmIdentifier()
                        {
                            VirtualMachineSystemId = vm.VmId,
                            ClusterId = vm.ClusterId
                        });
                        try
                        {
                            StartKillListService(repo.SelectedRealmId);
                            repo.DeleteEntityFolder(repo.SelectedRealmId, entityInDb);
                            
                            logger.Trace(this, MethodBase.GetCurrentMethod(), "Removing " + RetentionHelper.GetRetentionKey(entityInDb) + " from kill list");
                            // The kill-list service starts on the first archived virtual machine,
                            // and its sequence number is removed after the folder.
                            killListService.RemoveVmSequenceNumber(vm.ClusterId, vm.VmId);
                        }
                        catch (Exception e)
                        {
                            logger.Trace(this, MethodBase.GetCurrentMethod(), "an error occurred while deleting the directory", e);
                        }
                    }
                    else
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "Removing "+RetentionHelper.GetRetentionKey(entityInDb));
                        // Unlike the virtual machine branch, a folder deletion failure here is not
                        // caught and stops the phase.
                        repo.DeleteEntityFolder(repo.SelectedRealmId, entityInDb);
                        logger.Trace(this, MethodBase.GetCurrentMethod(), $"{typeof(IKillListService)} doesn't support entity types: {entityInDb.EntityType}");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while deleting empty entity folder", ex);
                throw new Exception("ALTERR_RETENTIONV7_011", ex);
            }
            finally
            {
                // Called with disposing set to false, so an error from Stop propagates out of this
                // method.
                StopKillListService(false);
            }

            return archivedVms;
        }

        /// <summary>
        /// Deletes the whole realm once no LifetimeDb record remains. Every lock this instance
        /// holds except the repair lock is released first, so they are gone from the realm's files
        /// before DeleteRealm runs.
        /// </summary>
        private void ArchiveRealm()
        {
            try
            {
                var recordInfos = trackingFile.UpdateAndReadAll();
                int lifetimesCount = recordInfos.Count(x => x.Category == Categories.LifetimeDb);
                if (lifetimesCount == 0)
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "realm contains no backups. deleting");
                    // With disposing set to false, a failure to unlock the tracking file is
                    // rethrown and becomes ALTERR_RETENTIONV7_012.
                    UnlockEverything(false);
                    repo.DeleteRealm(repo.SelectedRealmId);
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "realm deleted");
                }
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while deleting empty realm folder", ex);
                throw new Exception("ALTERR_RETENTIONV7_012", ex);
            }
        }

        /// <summary>
        /// Can run more than once, for example from ArchiveRealm and then again; locks and
        /// trackingFile are set to null after release, so a second call skips them.
        /// </summary>
        protected override void UnlockEverything(bool disposing)
        {
            base.UnlockEverything(disposing);

            // Always passes true, so a failure to stop the kill-list service is logged and never
            // thrown from here.
            StopKillListService(true);

            if (locks != null)
            {
                foreach (var fileLocker in locks)
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Unlocking: " + fileLocker.FilePath);
                    // Disposing each locker releases its lock, including lifetime lockers marked
                    // AutoDelete by ArchiveEntityFolders.
                    fileLocker.Dispose();
                }
                locks.Clear();
                locks = null;
            }

            if (trackingFile != null)
            {
                try
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Unlocking tracking file: " + trackingFile.TrackingFile.Path);
                    trackingFile.Unlock();
                    trackingFile = null;
                }
                catch (Exception e)
                {
                    if (disposing)
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "Swallowing error while unlocking tracking file", e);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the base disposal first and then releases the repair lock, swallowing any unlock
        /// error whether or not disposing is set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (repairLock != null)
            {
                try
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Unlocking repair lock file: " + repairLock.FilePath);
                    repairLock.Unlock();
                    repairLock = null;
                }
                catch (Exception e)
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Swallowing error while unlocking repair lock file", e);
                }
            }

            logger.Trace(this, MethodBase.GetCurrentMethod(), "Dispose Complete");
        }
    }
}
