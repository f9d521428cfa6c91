/*
 * Runs retention over deduplicated backup storage by staging candidate unused blocks in a
 * temporary SQLite database, then trimming the dedup service, lifetime databases and backup
 * history against per-entity UTC cutoff dates. The constructor opens the staging connection and
 * creates an empty `blocks` table. GatherUnusedBlocks adds blocks a lifetime last used before its
 * cutoff, FilterDedupedBlocks removes any block a lifetime still uses, and UpdateDedupService
 * untracks whatever remains, so they must run in that order on the same connection.
 * UpdateLifetimeDBs and UpdateBackupHistoryDBs then prune records older than the cutoff, and
 * Dispose unloads the hash DB, stops the dedup service and closes the staging database.
 */
using Lannoto.Common.Backup;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Deduplication.Utils;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Resources.Strings;

using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;

using Lannoto.Base.IO;

namespace Lannoto.Providers.Deduplication.Providers
{
    /// <summary>
    /// Subclasses drive the retention flow in PerformRetention using the protected helpers below;
    /// this base owns the staging connection and the dedup service shutdown.
    /// </summary>
    public abstract class BaseRetentionProvider : IDisposable
    {
        protected readonly ILogProvider logger;
        protected SQLiteConnection retentionDb;
        protected readonly string tempFolder;
        /// <summary>
        /// Keyed by RetentionHelper.GetRetentionKey; the constructor requires every value to be
        /// UTC, because its Ticks are compared directly with tick values stored in lifetime and
        /// history records.
        /// </summary>
        protected readonly Dictionary<string, DateTime> cutoffDates;
        protected IDedupService dedupService;
        protected readonly IConfigurationProvider cfg;
        protected readonly IEntityHistoryManagerFactory entityHistoryManagerFactory;
        protected Job job;
        protected IEntityHistoryManager entityHistoryManager;
        /// <summary>
        /// Grows only in UpdateBackupHistoryDBs, for archive retention that deleted history
        /// entries; GetTotalProtectedVmDataSizeList hands out this same list instance.
        /// </summary>
        private List<StorageBillingVmDetails> storageBillingVmDetailsList;
        /// <summary>
        /// Set right after Start returns, before the state check, so it is already true when
        /// StartDedupService throws because the service is not functional.
        /// </summary>
        protected bool DedupServiceStarted = false;

        /// <summary>
        /// Guards UnloadHashDb so the unload is requested at most once; it is set only after the
        /// unload returns, so a failed unload can be tried again.
        /// </summary>
        private bool dbUnloaded = false;

        public abstract long PerformRetention(RetentionType retentionType, out List<ClusterVmIdentifier> archivedVmClusterIdentifiers, out bool corruptionWarning);

        protected bool disposed
        {
            get; private set;
        }

        /// <summary>
        /// Null checks cover cfg, cutoff, dedupService and entityHistoryManagerFactory; job and
        /// tempFolder are stored unchecked, and a null logger is replaced by BlankLogProvider.
        /// </summary>
        protected BaseRetentionProvider(Dictionary<string, DateTime> cutoff, IDedupService dedupService, Job job,
            IEntityHistoryManagerFactory entityHistoryManagerFactory, string tempFolder, IConfigurationProvider cfg, ILogProvider logger)
        {

            if (cfg == null)
            {
                throw new Exception("cfg");
            }
            this.cfg = cfg;
            if (cutoff == null)
                throw new ArgumentException("cutoff");

            // An empty dictionary passes; one Local or Unspecified value rejects the whole set.
            if (cutoff.Any(x => x.Value.Kind != DateTimeKind.Utc))
                throw new Exception("some/all cutoff dates are not UTC");

            if (dedupService == null)
                throw new ArgumentNullException("dedupService");

            if (entityHistoryManagerFactory == null)
                throw new ArgumentNullException(nameof(entityHistoryManagerFactory));

            this.entityHistoryManagerFactory = entityHistoryManagerFactory;
            this.job = job;
            this.dedupService = dedupService;
            this.logger = logger ?? new BlankLogProvider();
            this.cutoffDates = cutoff;
            this.tempFolder = tempFolder;

            try
            {
                storageBillingVmDetailsList = new List<StorageBillingVmDetails>();

                this.logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "creating retention db");
                CreateRetentionDb();
            }
            catch (Exception ex)
            {
                this.logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(),
                    "an error occurred while instantiating retention provider", ex);
                // Disposing here closes the connection if it was opened and calls Stop on the
                // supplied dedup service, with any stop error swallowed; the creation error is
                // kept as the inner exception.
                this.Dispose();
                throw new Exception("ALTERR_RETENTIONV7_013", ex);
            }
        }

        /// <summary>
        /// Start is called first and the state read afterwards, so a service that starts but is not
        /// StartedAndFunctional makes this method throw.
        /// </summary>
        protected void StartDedupService(Guid realmId)
        {
            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Starting dedup service");

            dedupService.Start(realmId);
            DedupServiceStarted = true;

            if (dedupService.ServiceState != DedupServiceState.StartedAndFunctional)
                throw new Exception("ALTERR_RETENTIONV7_001");

            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Dedup service started.");
        }

        /// <summary>
        /// Create temp database for retention
        /// </summary>
        private void CreateRetentionDb()
        {
            try
            {
                // The folder is created if needed because SQLite creates the database file but not
                // its parent directory.
                if (!FolderOp.Exists(this.tempFolder))
                {
                    FolderOp.Create(this.tempFolder);
                }

                // The file name inside tempFolder is fixed, so each construction reuses the same
                // file in that folder.
                retentionDb = new SQLiteConnection(new SQLiteConnectionStringBuilder()
                {
                    DataSource = Path.Combine(this.tempFolder, "retentionDB")
                }.ConnectionString)
                {
                    ParseViaFramework = true
                };

                retentionDb.Open();

                // Dropping any existing table means each provider starts with an empty candidate
                // list, whatever an earlier run left in the file.
                using (SQLiteCommand dropTable = new SQLiteCommand("drop table if exists `blocks`", retentionDb))
                {
                    dropTable.ExecuteNonQuery();
                }

                // The key spans all four columns, so one block at one raw file offset is stored
                // once; this is what lets "insert or ignore" merge the same block reported by
                // several lifetimes.
                using (SQLiteCommand create = new SQLiteCommand(
                    "create table `blocks` (" +
                    "`checksumA` integer not null, " +
                    "`checksumB` integer not null, " +
                    "`rawID` integer not null, " +
                    "`rawOffset` integer not null, " +
                    "primary key(`checksumA`, `checksumB`, `rawID`, `rawOffset`)" +
                    ") without rowid",
                    retentionDb))
                {
                    create.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "An error occurred while creating temp database for retention", ex);
                throw new Exception("ALTERR_RETENTIONV7_003", ex);
            }
        }

        /// <summary>
        /// Find out list of blocks that were not used after the cutoff date
        /// </summary>
        protected void GatherUnusedBlocks(string lifetimePath, DateTime cutoff)
        {
            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "attaching lifetime");
            // The alias LIFETIME is fixed, so only one lifetime can be attached at a time; the
            // method detaches it before returning so the next call can attach again.
            using (SQLiteCommand attachDb = new SQLiteCommand("ATTACH ? as LIFETIME", retentionDb))
            {
                attachDb.Parameters.Add(new SQLiteParameter(System.Data.DbType.String) { Value = lifetimePath });
                attachDb.ExecuteNonQuery();
            }

            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "querying lifetime");

            // The cutoff is inlined as invariant digits, e.g. a cutoff of 638000000000000000 ticks
            // yields "where LastUsed<638000000000000000"; a record whose LastUsed equals the
            // cutoff is not a candidate.
            using (SQLiteCommand update = new SQLiteCommand(
                "insert or ignore into main.blocks (checksumA, checksumB, rawID, rawOffset) select " +
                "PlainChecksum1, PlainChecksum2, RawDataFileId, RawDataFileOffset from LIFETIME.BlockLifetime " +
                "where LastUsed<" + cutoff.Ticks.ToString(CultureInfo.InvariantCulture), retentionDb))
            {
                // Rows skipped by "insert or ignore" are not counted, so the logged number is only
                // the blocks newly added by this lifetime.
                int rowsAffected = update.ExecuteNonQuery();
                logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Found " + rowsAffected.ToString(CultureInfo.InvariantCulture) + " unused blocks");
            }

            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "detaching lifetime");
            using (SQLiteCommand attachDb = new SQLiteCommand("DETACH LIFETIME", retentionDb))
            {
                attachDb.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Anything found as used in lifetime records should be removed from the list of blocks that were not used
        /// </summary>
        protected void FilterDedupedBlocks(string lifetimePath, DateTime cutoff)
        {
            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "attaching lifetime");
            using (SQLiteCommand attachDb = new SQLiteCommand("ATTACH ? as LIFETIME", retentionDb))
            {
                attachDb.Parameters.Add(new SQLiteParameter(System.Data.DbType.String) { Value = lifetimePath });
                attachDb.ExecuteNonQuery();
            }

            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "querying lifetime");

            // The >= test is the exact complement of the < used when gathering. Because
            // main.blocks is shared across calls, a candidate gathered from one lifetime is
            // dropped if any filtered lifetime used it at or after that lifetime's cutoff.
            using (SQLiteCommand delete = new SQLiteCommand(
                "delete from main.blocks where exists (select * from LIFETIME.BlockLifetime where checksumA=PlainChecksum1 and checksumB=PlainChecksum2 and rawID=RawDataFileId and rawOffset=RawDataFileOffset and LastUsed>=" + cutoff.Ticks.ToString(CultureInfo.InvariantCulture) + ")",
                retentionDb))
            {
                int rowsAffected = delete.ExecuteNonQuery();
                logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Found " + rowsAffected.ToString(CultureInfo.InvariantCulture) + " used blocks");
            }

            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "detaching lifetime");
            using (SQLiteCommand attachDb = new SQLiteCommand("DETACH LIFETIME", retentionDb))
            {
                attachDb.ExecuteNonQuery();
            }
        }

        protected DateTime? FindCutoff(string clusterid, string vmid)
        {
            // A virtual machine is looked up with a null first identifier component, so its key
            // comes from the cluster and VM ids.
            return this.FindCutoff(new VirtualMachineIdentifier(null, clusterid, vmid));
        }

        /// <summary>
        /// Returns null when the entity's retention key has no entry; callers decide whether that
        /// means skip.
        /// </summary>
        protected DateTime? FindCutoff(EntityIdentifier entity)
        {
            string retentionKey = RetentionHelper.GetRetentionKey(entity);

            DateTime cutoff;
            if (cutoffDates.TryGetValue(retentionKey, out cutoff))
            {
                logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Found cutoff date for " + retentionKey + " as " + cutoff +
                    " (" + cutoff.Ticks.ToString(CultureInfo.InvariantCulture) + ")");
                return cutoff;
            }

            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Did not find cutoff date for " + retentionKey);
            return null;
        }

        /// <summary>
        /// Deletes history entries older than the cutoff, records billing size for archive
        /// retention, and uploads the result; on failure it unlocks the history instead.
        /// </summary>
        protected void UpdateBackupHistoryDBs(IEntityHistoryManager history, DateTime cutoff, RetentionType retentionType, ref StorageBillingVmDetails storageBillingVmDetails)
        {
            bool entriesDeleted = false;
            // Stays true until SetBackupData returns, so any exception before that runs Unlock in
            // the finally block; on success this method does not unlock.
            bool lockEverything = true;

            try
            {
                logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Getting history entries to be deleted");
                // Int32.MaxValue asks for all entries. SpecifyKind only relabels each timestamp as
                // UTC without shifting it, and an entry stamped exactly at the cutoff is kept.
                List<ICustomFileEntry> entriesToDelete =
                    history.GetLatestNonMaintainedHistoryEntries(Int32.MaxValue, true).
                        Where(x => DateTime.SpecifyKind(x.VersionTimestamp, DateTimeKind.Utc) < cutoff).ToList();

                if (entriesToDelete.Any())
                {
                    logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Found History entries to be deleted ");
                    history.DeleteHistoryEntries(entriesToDelete);
                    entriesDeleted = true;
                }

                // The size is read after deletion, so it reflects the history that remains.
                if (entriesDeleted && retentionType == RetentionType.Archive && history.BackupHistoryManager != null)
                {
                    storageBillingVmDetails.ProtectedVmDataSize = GetTotalProtectedVmDataSizeFromHistory(history.BackupHistoryManager);
                    storageBillingVmDetailsList.Add(storageBillingVmDetails);
                }

                logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Uploading backup data");
                history.SetBackupData();
                lockEverything = false;
            }
            finally
            {
                if (lockEverything)
                {
                    logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Unlocking backup data");
                    history.Unlock();
                }
            }
        }

        /// <summary>
        /// Remove unused blocks from deduplication service
        /// </summary>
        protected void UpdateDedupService()
        {
            try
            {
                // Three parallel lists share one index per block and are flushed together in
                // batches of 100.
                List<byte[]> checksums = new List<byte[]>();
                List<ushort> rawIDs = new List<ushort>();
                List<long> offsets = new List<long>();

                // One command returns two result sets: the count for logging, then the rows
                // reached through NextResult.
                using (SQLiteCommand multistatement = new SQLiteCommand(
                    "select count(*) from blocks;" +
                    "select checksumA, checksumB, rawID, rawOffset from blocks", retentionDb))
                using (SQLiteDataReader rd = multistatement.ExecuteReader())
                {
                    rd.Read();
                    long items = rd.GetInt64(0);

                    logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Untracking " + items.ToString(CultureInfo.InvariantCulture) + " blocks from dedup service");

                    rd.NextResult();
                    while (rd.Read())
                    {
                        // The two stored 64-bit checksum halves are merged back into the byte form
                        // the dedup service takes; the raw file id is narrowed to ushort to match
                        // the rawIDs list.
                        byte[] checksum = LannotoConverter.MergeChecksum(rd.GetInt64(0), rd.GetInt64(1));
                        int rawid = rd.GetInt32(2);
                        long offset = rd.GetInt64(3);

                        checksums.Add(checksum);
                        rawIDs.Add((ushort)rawid);
                        offsets.Add(offset);

                        // For example 250 rows give two calls of 100 inside the loop and a final
                        // call of 50 after it.
                        if (checksums.Count == 100)
                        {
                            dedupService.UntrackBlocksExact(checksums, rawIDs, offsets);

                            checksums.Clear();
                            rawIDs.Clear();
                            offsets.Clear();
                        }
                    }

                    if (checksums.Count > 0)
                    {
                        dedupService.UntrackBlocksExact(checksums, rawIDs, offsets);
                    }
                }

                // Passing false lets an unload failure propagate and be wrapped with the error
                // below; a successful unload sets dbUnloaded, so Dispose does not unload again.
                UnloadHashDb(false);
            }
            catch (Exception ex)
            {
                logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "An error occurred while removing unused blocks from deduplication service", ex);
                throw new Exception("ALTERR_RETENTIONV7_008", ex);
            }
        }

        protected void OpenLifetimeToUpgradeSchema(string tempLifetimePath)
        {
            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Opening lifetime to perform any necessary upgrades: " + tempLifetimePath);
            using (LifetimeDatabase lifetime = new LifetimeDatabase(tempLifetimePath, logger))
            {
                // FileMode.Open requires the file to exist; the database is closed again as soon
                // as Open returns.
                lifetime.Open(FileMode.Open);
            }
            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Lifetime closed");
        }

        /// <summary>
        /// Removes lifetime records last used before the cutoff date and moves older first used values up to the cutoff
        /// </summary>
        protected int UpdateLifetimeDBs(string lifetimePath, DateTime cutoff)
        {
            int rowsAffected;
            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "attaching db");

            using (SQLiteCommand attachDb = new SQLiteCommand("ATTACH ? as LIFETIME", retentionDb))
            {
                attachDb.Parameters.Add(new SQLiteParameter(System.Data.DbType.String) { Value = lifetimePath });

                attachDb.ExecuteNonQuery();
            }

            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "querying db");

            using (SQLiteCommand delete = new SQLiteCommand("delete from LIFETIME.BlockLifetime where LastUsed<" + cutoff.Ticks.ToString(CultureInfo.InvariantCulture),
                retentionDb))
            {
                rowsAffected = delete.ExecuteNonQuery();
                logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "deleted " + rowsAffected.ToString(CultureInfo.InvariantCulture) + " records");
            }

            // Runs while LIFETIME is attached; the main database has only `blocks`, so the
            // unqualified BlockLifetime in UpdateFirstUsed resolves to the attached lifetime.
            UpdateFirstUsed(retentionDb, cutoff);

            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "detaching db");
            using (SQLiteCommand attachDb = new SQLiteCommand("DETACH LIFETIME", retentionDb))
            {
                attachDb.ExecuteNonQuery();
            }

            return rowsAffected;
        }

        protected long GetTotalProtectedVmDataSizeFromHistory(IBackupHistoryManager historyManager)
        {
            // The result starts as Success before the helper fills in TotalProtectedVmDataSize,
            // which is then read back.
            BaseOperationResult result = new BaseOperationResult()
            {
                JobResult = Lannoto.Contracts.Data.Controllers.BaseResult.Success
            };

            OperationHelpers.PopulateTotalProtectedVmDataSizeInResult(result, historyManager, logger);

            return result.TotalProtectedVmDataSize;
        }

        public List<StorageBillingVmDetails> GetTotalProtectedVmDataSizeList()
        {
            return storageBillingVmDetailsList;
        }

        /// <summary>
        /// Raises every FirstUsed below the cutoff to the earliest FirstUsed at or after it. For
        /// example, with a cutoff of 1000 ticks and rows at 400, 900, 1200 and 1500, the rows at
        /// 400 and 900 become 1200; with no row at 1000 or later they become 1000.
        /// </summary>
        private void UpdateFirstUsed(SQLiteConnection conn, DateTime cutoff)
        {
            long updatedFirstUsedValue = GetFirstUsedToUpdate(retentionDb, cutoff);
            DateTime firstUsedDate = new DateTime(updatedFirstUsedValue, DateTimeKind.Utc);

            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Updating first used to: {0} - {1}", updatedFirstUsedValue,
                firstUsedDate.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")));

            using (SQLiteCommand update = new SQLiteCommand(
                $"Update BlockLifetime set FirstUsed = {updatedFirstUsedValue} where FirstUsed < " + cutoff.Ticks.ToString(CultureInfo.InvariantCulture), conn))
            {
                int rowsAffected = update.ExecuteNonQuery();

                logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "updated first used " + rowsAffected.ToString(CultureInfo.InvariantCulture) + " records");
            }
        }

        private long GetFirstUsedToUpdate(SQLiteConnection conn, DateTime cutoff)
        {
            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "getting first used to set");

            using (SQLiteCommand getFirstUsed = new SQLiteCommand(
                "Select FirstUsed from BlockLifetime where FirstUsed >= " + cutoff.Ticks.ToString(CultureInfo.InvariantCulture) + " order by FirstUsed asc LIMIT 1", conn))
            {
                // ExecuteScalar gives DBNull when the first row holds a NULL, and that case also
                // falls back to the cutoff ticks.
                object firstUsedToUpdate = getFirstUsed.ExecuteScalar();
                // With no FirstUsed at or after the cutoff, the query yields no row, so the
                // cutoff itself is returned.
                return firstUsedToUpdate == DBNull.Value ? cutoff.Ticks : firstUsedToUpdate == null ? cutoff.Ticks : (long)firstUsedToUpdate;
            }
        }

        /// <summary>
        /// The default swallows unload errors for the dispose path; UpdateDedupService passes false
        /// to surface them.
        /// </summary>
        private void UnloadHashDb(bool swallowExceptions = true)
        {
            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(),
                $"Unload Hash DB start: {dedupService?.RealmID}");
            try
            {
                // To avoid double unload, check the flag
                if (!dbUnloaded)
                {
                    dedupService?.UnloadHashDb();
                    dbUnloaded = true;
                }
            }
            catch (Exception ex)
            {
                logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(),
                    $"Failed to unload Hash DB: {dedupService?.RealmID}", ex);
                if (!swallowExceptions)
                {
                    throw;
                }
            }

            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(),
                $"Unload Hash DB finished: {dedupService?.RealmID}");
        }

        /// <summary>
        /// Order is unload hash DB, stop the service, then close the staging connection.
        /// dedupService is cleared only after a successful Stop; with disposing false a stop error
        /// is rethrown before the connection is closed.
        /// </summary>
        protected virtual void UnlockEverything(bool disposing)
        {
            UnloadHashDb();

            if (dedupService != null)
            {
                try
                {
                    logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Stopping dedup service");
                    dedupService.Stop();
                    dedupService = null;
                }
                catch (Exception ex)
                {
                    if (disposing)
                    {
                        logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Swallowing error while stopping dedup service", ex);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            if (retentionDb != null)
            {
                logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Closing retention DB");
                retentionDb.Dispose();
                retentionDb = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // UnlockEverything always gets true here, so stop errors are logged and swallowed
            // whatever disposing is.
            UnlockEverything(true);

            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "base retention provider dispose Complete");
        }

        public void Dispose()
        {
            if (this.disposed) return;

            // The flag is set before the work, so a second Dispose call, including one made while
            // disposing, returns at once.
            this.disposed = true;

            this.Dispose(true);
        }
    }
}
