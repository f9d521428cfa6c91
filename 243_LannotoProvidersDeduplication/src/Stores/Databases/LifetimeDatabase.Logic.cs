/*
 * Stores one row per distinct block in the BlockLifetime table, keyed by the block's plaintext
 * checksum split into two 64-bit integers, with the raw data file id and offset that locate the
 * block's bytes and the FirstUsed/LastUsed span of backup versions, held as DateTime ticks, that
 * referenced it. LoadBlock looks a block up and stamps it as found or must-upload, and TrackBlock
 * later inserts or refreshes the row based on that stamp, so the two must run in that order for
 * each block. Interim and mapping data are folded in either by attaching the other SQLite file
 * under a schema alias and running set-based SQL, or by draining a queue of checksum batches.
 * Milestone helpers shift the LastUsed and FirstUsed boundaries, and DeleteBlockVersions removes
 * rows whose span has become empty. Schema creation and the upgrade path from versions 1 and 2 up
 * to 3 are supplied to the Database base class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.Stores.Databases
{
    /// <summary>
    /// Main lifetime database, keeps track of all block checksums, location
    /// and version.
    /// </summary>
    public class LifetimeDatabase : Database
    {
        /// <summary>
        /// Database version that we're currently using.
        /// </summary>
        private const int CurrentVersion = 3;

        /// <summary>
        /// Key in KeyValuePair table to store information about last
        /// backup version that inserted information into this database.
        /// </summary>
        public const string KeyLastBackupVersionUtc = "LastBackupVersionUTC";

        /// <summary>
        /// Initializes a new instance of the <see cref="LifetimeDatabase"/>
        /// class.
        /// </summary>
        /// <param name="path">Path to database file.</param>
        /// <param name="logger">Logger.</param>
        public LifetimeDatabase(string path, ILogProvider logger)
            : base(path, logger)
        {
        }

        /// <summary>
        /// Gets or sets last backup version in UTC.
        /// </summary>
        public DateTime? LastBackupVersionUtc
        {
            // Goes through the base class's key-value storage under KeyLastBackupVersionUtc;
            // MergeInterimDatabase writes it after merging each source file.
            get { return this.GetDateFormKvp(KeyLastBackupVersionUtc); }
            set { this.SetDateToKvp(KeyLastBackupVersionUtc, value); }
        }

        /// <summary>
        /// Query the lifetime database to see if the block is there.
        /// </summary>
        public void LoadBlock(BlockSource block)
        {
            // Every failure, including a lookup or overflow error, is rewrapped as a plain
            // Exception with code ALTERR_DEDUP_DB_026 and the cause as InnerException.
            try
            {
                // The checksum is stored as two 64-bit halves; every query here uses the same
                // split, and MergeChecksum rebuilds the byte form when rows are read back.
                var checksum = block.PlaintextChecksum.SplitChecksum();
                using (var reader = this.PrepareSql(
                    @"SELECT   RawDataFileId,
                               RawDataFileOffset,
                               LastUsed,
                               FirstUsed
                      FROM     BlockLifetime
                      WHERE    PlainChecksum1 = @P1
                      AND      PlainChecksum2 = @P2",
                    new SqlParameter("@P1", DbType.Int64, checksum.Item1),
                    new SqlParameter("@P2", DbType.Int64, checksum.Item2))
                    .ExecuteReader())
                {
                    // The checksum pair is the table's primary key, so at most one row can match
                    // and a single Read is enough.
                    if (reader.Read())
                    {
                        // The column is read as Int64 but the block field is an int; the checked
                        // cast throws OverflowException instead of wrapping if a stored id exceeds
                        // int range.
                        block.SharedBlock.RawDataFileId = checked((int)reader.GetInt64(0));
                        block.SharedBlock.RawDataFileOffset = reader.GetInt64(1);
                        block.SharedBlock.State = BlockDedup.Status.FoundInLifetimeDb;
                        // FoundInLifetimeDb receives the row's LastUsed ticks; TrackBlock compares
                        // the backup timestamp against this value to decide whether LastUsed needs
                        // raising.
                        block.FoundInLifetimeDb = reader.GetInt64(2);
                        block.FirstUsedLifetime = reader.GetInt64(3);
                    }
                    else
                    {
                        // No row means the block is unknown. long.MinValue + 1 is the marker
                        // TrackBlock tests for to choose an INSERT instead of an UPDATE, and it is
                        // below any real ticks value.
                        block.SharedBlock.State = BlockDedup.Status.MustUpload;
                        block.FoundInLifetimeDb = long.MinValue + 1;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DEDUP_DB_026", ex);
            }
        }

        /// <summary>
        /// Determines whether a black block exists.
        /// </summary>
        /// <param name="block">BlockBlack.</param>
        /// <param name="lastUsed">Out param returning the last use date.</param>
        /// <returns>True if block is found in black list, false otherwise.</returns>
        public bool BlackBlockExists(BlockBlack block, out DateTime lastUsed)
        {
            // Unlike LoadBlock, this also requires the stored location to match, so a checksum
            // stored at a different file id or offset reports false.
            try
            {
                var checksum = block.PlaintextChecksum.SplitChecksum();
                // MAX makes the query return one row in every case: with no matching row the
                // aggregate yields NULL instead of an empty result, which the check below turns
                // into false.
                var sql = @"SELECT MAX(LastUsed)
                      FROM     BlockLifetime
                      WHERE    PlainChecksum1 = @P1
                      AND      PlainChecksum2 = @P2 
                      AND      RawDataFileId = @P3 
                      AND      RawDataFileOffset = @P4 ";
                var lu = this.PrepareSql(
                    sql,
                    new SqlParameter("@P1", DbType.Int64, checksum.Item1),
                    new SqlParameter("@P2", DbType.Int64, checksum.Item2),
                    new SqlParameter("@P3", DbType.Int64, block.RawDataFileId),
                    new SqlParameter("@P4", DbType.Int64, block.RawDataFileOffset))
                    .ExecuteScalar();

                // Both null and DBNull mean no match. lastUsed is still assigned here because an
                // out parameter must be set on every path.
                if (lu == null || lu == DBNull.Value)
                {
                    lastUsed = Lannoto.Common.Core.Constants.MinValueUtc;
                    return false;
                }
                else
                {
                    // LastUsed holds raw ticks, so it is rebuilt as a UTC DateTime with the same
                    // tick count.
                    lastUsed = new DateTime(Convert.ToInt64(lu), DateTimeKind.Utc);
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DEDUP_DB_028", ex);
            }
        }

        /// <summary>
        /// Replace a blocck that is in black list with one that is not. 
        /// </summary>
        /// <param name="checksum">Block checksum.</param>
        /// <param name="newRdfId">New rdf id.</param>
        /// <param name="newRdfOffset">New rdf offset.</param>
        /// <returns>Number of affected rows.</returns>
        public int ReplaceBlackBlock(byte[] checksum, int newRdfId, long newRdfOffset)
        {
            try
            {
                // Only the checksum is matched, so the row is redirected to the new location
                // whatever file id and offset it held before.
                var cs = checksum.SplitChecksum();
                var rowsAffected = this.PrepareSql(
                    @"UPDATE BlockLifetime
                      SET RawDataFileId = @rawDataFileId, 
                          RawDataFileOffset = @rawDataFileOffset
                      WHERE PlainChecksum1 = @plainChecksum1 AND 
                          PlainChecksum2 = @plainChecksum2",
                    new SqlParameter("@plainChecksum1", DbType.Int64, cs.Item1),
                    new SqlParameter("@plainChecksum2", DbType.Int64, cs.Item2),
                    new SqlParameter("@rawDataFileId", DbType.Int32, newRdfId),
                    new SqlParameter("@rawDataFileOffset", DbType.Int64, newRdfOffset))
                    .ExecuteNonQuery();
                // Zero rows means the checksum was never tracked; the InvalidOperationException
                // raised here is caught below and rewrapped as ALTERR_DEDUP_DB_034 like any other
                // failure.
                if (rowsAffected < 1)
                {
                    throw new InvalidOperationException(
                        $"Expected to affect at least 1 row, got {rowsAffected}.");
                }

                return rowsAffected;
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DEDUP_DB_034", ex);
            }
        }

        /// <summary>
        /// Track a block that's newly arrived.
        /// </summary>
        /// <param name="block">Block that's newly arrived.</param>
        /// <param name="backupTimestamp">Backup timestamp.</param>
        /// <param name="insertOrIgnore">Keep adding even if existing.</param>
        public void TrackBlock(
            BlockSource block, DateTime backupTimestamp, bool insertOrIgnore = false)
        {
            try
            {
                var checksum = block.PlaintextChecksum.SplitChecksum();

                // This relies on LoadBlock having run for the same block: the marker it sets for a
                // missing row selects the insert branch, and any other value is treated as the
                // stored LastUsed ticks.
                if (block.FoundInLifetimeDb == long.MinValue + 1)
                {
                    // With plain INSERT a duplicate checksum pair violates the primary key and
                    // throws; INSERT OR IGNORE skips the row and reports 0 affected rows instead.
                    var cmd = insertOrIgnore ? "INSERT OR IGNORE" : "INSERT";
                    // A new row starts with FirstUsed and LastUsed both set to this backup, so its
                    // span covers exactly one version.
                    var rowsAffected = this.PrepareSql(
                        $@"{cmd} INTO BlockLifetime (
                               PlainChecksum1, PlainChecksum2, 
                               RawDataFileId, RawDataFileOffset, LastUsed, FirstUsed) 
                           VALUES (
                               @P1, @P2, @RI, @RO, @L,@F)",
                        new SqlParameter("@P1", DbType.Int64, checksum.Item1),
                        new SqlParameter("@P2", DbType.Int64, checksum.Item2),
                        new SqlParameter("@RI", DbType.Int64, block.SharedBlock.RawDataFileId),
                        new SqlParameter("@RO", DbType.Int64, block.SharedBlock.RawDataFileOffset),
                        new SqlParameter("@L", DbType.Int64, backupTimestamp.Ticks),
                        new SqlParameter("@F", DbType.Int64, backupTimestamp.Ticks))
                        .ExecuteNonQuery();
                    // Outside insert-or-ignore mode exactly one new row is required; in that mode
                    // both 0 (already present) and 1 are accepted.
                    if (rowsAffected != 1 && !insertOrIgnore)
                    {
                        throw new InvalidOperationException(
                            "Expected to affect 0 or 1 rows, got " + rowsAffected);
                    }
                }
                else if ((block.SameAsPreviousVersion) ||
                    (backupTimestamp.Ticks > block.FoundInLifetimeDb))
                {
                    // Runs when the block matched the previous version or this backup is newer
                    // than the stored LastUsed. Example: stored LastUsed 100 ticks and backup 150
                    // give max(100, 150) = 150; a backup at 80 skips the update unless
                    // SameAsPreviousVersion is set, and even then max keeps 100, so LastUsed never
                    // moves backwards.
                    var rowsAffected = this.PrepareSql(
                        "UPDATE BlockLifetime SET LastUsed = max(LastUsed, @L)  " +
                            "WHERE PlainChecksum1 = @P1 AND PlainChecksum2 = @P2",
                        new SqlParameter("@L", DbType.Int64, backupTimestamp.Ticks),
                        new SqlParameter("@P1", DbType.Int64, checksum.Item1),
                        new SqlParameter("@P2", DbType.Int64, checksum.Item2))
                        .ExecuteNonQuery();
                    // Zero rows is tolerated; more than one cannot occur under the checksum
                    // primary key and is reported as an error.
                    if (rowsAffected != 0 && rowsAffected != 1)
                    {
                        throw new InvalidOperationException(
                            "Expected to affect 0 or 1 rows, got " + rowsAffected);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DEDUP_DB_027", ex);
            }
        }

        /// <summary>
        /// Get blocks in latest backup version in the lifetime database.
        /// 
        /// We need to delete orphan blocks. Orphan blocks are those blocks
        /// in the lifetime database that are also not in the latest interim
        /// database. This means if we insert all checksums in lifetime into
        /// memory and eventually find extra checksums after we're done with
        /// latest interim database, we can delete those blocks.
        /// </summary>
        public IEnumerable<BlockDedup> GetLatestversionBlocks()
        {
            // We collect the latest (maximum) LastUsed from the lifetime DB.
            // We then find all blocks that have the last used equal to the
            // max value. This gives us all the blocks that are in the latest
            // version.
            // let's say max LastUsed = @t
            // select * from Lifetime where LastUsed = @t
            var maxLastUsedCmd = this.GetCachedCommand("findlatest");
            // This is an iterator, so none of this runs until the caller starts enumerating; both
            // statements are cached by name on the base class and reused on later calls.
            if (maxLastUsedCmd == null)
            {
                maxLastUsedCmd = new SQLiteCommand("select LastUsed from BlockLifetime order by LastUsed desc limit 1");
                this.CacheCommand("findlatest", maxLastUsedCmd);
            }

            // -1 stays only when the query returns no row, meaning the table is empty, and the
            // method then yields nothing.
            var maxLastUsed = -1L;
            using (var reader = maxLastUsedCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    maxLastUsed = reader.GetInt64(0);
                }
            }

            if (maxLastUsed == -1)
            {
                yield break;
            }

            var cmd = this.GetCachedCommand("readlatest");
            if (cmd == null)
            {
                cmd = new SQLiteCommand(@"select PlainChecksum1, PlainChecksum2, RawDataFileId, RawDataFileOffset from BlockLifetime where LastUsed = @A");
                cmd.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
                this.CacheCommand("readlatest", cmd);
            }

            // The cached command keeps its parameter object, so only its value is reset on each
            // call.
            cmd.Parameters["@A"].Value = maxLastUsed;

            using (var reader = cmd.ExecuteReader(CommandBehavior.SingleResult))
            {
                while (reader.Read())
                {
                    // Only rows whose LastUsed equals the maximum exactly are returned as the
                    // newest version. Each row yields a new BlockDedup, so callers may keep the
                    // objects.
                    var kb = new BlockDedup();
                    kb.PlaintextChecksum = reader.GetInt64(0).MergeChecksum(reader.GetInt64(1));
                    kb.RawDataFileId = (int)reader.GetInt64(2);
                    kb.RawDataFileOffset = reader.GetInt64(3);
                    yield return kb;
                }
            }
        }

        /// <summary>
        /// Gets the max last used data from BlockLifetime table.
        /// </summary>
        /// <returns>Returns max last used timestamp.</returns>
        public DateTime GetMaxLastUsed()
        {
            // Get max LastUsed from blockLifetime.
            var maxLastUsed = this.PrepareSql("SELECT MAX(LastUsed) from BlockLifetime").ExecuteScalar();
            // MAX over an empty table gives a single NULL, which maps to MinValueUtc; otherwise
            // the ticks are turned into a UTC DateTime.
            return DBNull.Value.Equals(maxLastUsed) ? Lannoto.Common.Core.Constants.MinValueUtc : new DateTime((long)maxLastUsed, DateTimeKind.Utc);
        }

        /// <summary>
        /// Get all blocks in the lifetime database.
        /// </summary>
        public IEnumerable<BlockDedup> GetAllBlocks(
            string orderByClause = null,
            IList<int> freeSpaceDbList = null)
        {
            var sql = "SELECT PlainChecksum1, PlainChecksum2, RawDataFileId, RawDataFileOffset FROM BlockLifetime";
            // When a list of file ids is passed, only blocks stored in those raw data files are
            // returned; for example [3, 7] produces WHERE RawDataFileId IN ( 3,7 ).
            if (freeSpaceDbList != null)
            {
                sql = sql + " WHERE RawDataFileId IN ( " + string.Join(",", freeSpaceDbList.Select(x => x.ToString()).ToArray()) + " )";
            }

            // The clause is appended as given with no separator, so it must begin with a space and
            // hold complete SQL such as " ORDER BY RawDataFileId".
            if (orderByClause != null)
            {
                sql += orderByClause;
            }

            var cmd = this.PrepareSql(sql);
            // Rows stream out while the reader stays open; the reader is disposed when enumeration
            // finishes or the caller disposes the enumerator.
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var kb = new BlockDedup();
                    kb.PlaintextChecksum = reader.GetInt64(0).MergeChecksum(reader.GetInt64(1));
                    kb.RawDataFileId = (int)reader.GetInt64(2);
                    kb.RawDataFileOffset = reader.GetInt64(3);
                    yield return kb;
                }
            }
        }

        /// <summary>
        /// Merge interim database into this database.
        /// </summary>
        public void MergeInterimDatabase(InterimDatabase interimDb)
        {
            // The interim file is attached under the alias Interim on this connection so its
            // per-file map tables can be joined against BlockLifetime in plain SQL.
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Attaching " + interimDb.Path);
            this.PrepareSql(
                "ATTACH DATABASE @D AS Interim",
                new SqlParameter("@D", DbType.String, interimDb.Path)).
                ExecuteNonQuery();

            // Records whether the body failed, so the cleanup below knows which exception should
            // reach the caller.
            var success = true;
            try
            {
                var backupVersionTimestamp = interimDb.GetBackupVersion();
                // Source files are materialized with ToArray before any transaction starts. Each
                // file is then merged in its own transaction, so files merged before a failing one
                // are already committed.
                foreach (var file in interimDb.GetSourceFiles().ToArray())
                {
                    using (var transaction = this.StartTransaction())
                    {
                        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Merging interim source file: {file}");
                        // Each source file has its own map table named after its id, for example
                        // id 12 gives interimmap12; InvariantCulture keeps the digits plain.
                        var mapTable = "interimmap" + file.Id.ToString(CultureInfo.InvariantCulture);
                        // First raises LastUsed on blocks already tracked that this file
                        // references, and max leaves a newer LastUsed untouched. Map rows with
                        // RawDataFileId 0 are excluded here and in the insert below.
                        var sql =
                            "UPDATE BlockLifetime SET LastUsed = max(LastUsed, @V) " +
                            "WHERE EXISTS (SELECT OffsetInSource FROM " + mapTable +
                            "   WHERE PlaintextChecksum1 = BlockLifetime.PlainChecksum1 " +
                            "   AND PlaintextChecksum2 = BlockLifetime.PlainChecksum2 " +
                            "   AND RawDataFileId != @B)";
                        var rowsAffected = this.PrepareSql(
                            sql,
                            new SqlParameter("@V", DbType.Int64, backupVersionTimestamp.Ticks),
                            new SqlParameter("@B", DbType.Int32, 0)).
                            ExecuteNonQuery();
                        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Updated {rowsAffected} rows");

                        // Then adds the file's blocks not yet tracked, with FirstUsed and LastUsed
                        // both set to the interim backup version; OR IGNORE skips checksum pairs
                        // already present, including rows the update just touched and duplicates
                        // within the map table.
                        sql =
                            "INSERT OR IGNORE INTO BlockLifetime (PlainChecksum1, PlainChecksum2, " +
                            "RawDataFileId, RawDataFileOffset, FirstUsed, LastUsed) " +
                            "SELECT PlaintextChecksum1, PlaintextChecksum2, RawDataFileId, RawDataFileOffset, @V, @V " +
                            "FROM " + mapTable + "    " +
                            "WHERE RawDataFileId != @B";
                        rowsAffected = this.PrepareSql(
                            sql,
                            new SqlParameter("@V", DbType.Int64, backupVersionTimestamp.Ticks),
                            new SqlParameter("@B", DbType.Int32, 0)).ExecuteNonQuery();
                        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Inserted {rowsAffected} rows");

                        // Written once per source file, always with the same value, before that
                        // file's transaction commits.
                        this.LastBackupVersionUtc = backupVersionTimestamp;

                        transaction.Commit();
                    }
                }
            }
            catch
            {
                success = false;
                throw;
            }
            finally
            {
                // Detaching always runs, so the alias is free for the next merge. A detach failure
                // is raised only when the merge itself succeeded; otherwise it is logged and the
                // original exception keeps propagating.
                try
                {
                    this.PrepareSql("DETACH DATABASE Interim").ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Exception here is only a problem if we didn't alreay have an exception
                    // otherwise we want that exception to surface
                    if (success)
                    {
                        throw;
                    }
                    else
                    {
                        this.Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to detach database", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Update LastUsed column in blocks that have previousMilestoneVersion
        /// value.
        /// </summary>
        /// <param name="previousMilestoneVersion">Previous milestone version.</param>
        /// <param name="currentMilestoneVersion">Current milestone version.</param>
        public void UpdateLastUsedBeforeMilestone(
            DateTime previousMilestoneVersion, DateTime currentMilestoneVersion)
        {
            // Mark covered rows with the current timestamp
            this.PrepareSql(
                "Update BlockLifetime Set    LastUsed = @C " +
                "WHERE  LastUsed >= @P AND    LastUsed < @C",
                new SqlParameter("@C", DbType.Int64, currentMilestoneVersion.Ticks - 1),
                new SqlParameter("@P", DbType.Int64, previousMilestoneVersion.Ticks)).
                ExecuteNonQuery();
        }

        /// <summary>
        /// Update LastUsed column with mapping database blocks.
        /// </summary>
        public void UpdateLastUsedAfterMilestone(DateTime lastUsed, QueueAllBlockChecksumsParameters param)
        {
            // Any failure, including the UTC check, is traced, handed to the queue's Close and
            // then rethrown unchanged.
            try
            {
                // Ticks denote different instants for local and UTC values, so only UTC is
                // accepted to keep stored LastUsed values comparable with each other.
                if (lastUsed.Kind != DateTimeKind.Utc)
                {
                    throw new ArgumentException("Expected UTC", nameof(lastUsed));
                }

                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Updating last used to {lastUsed.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")} - {lastUsed.Ticks}");

                // Progress is traced at most once per minute of wall-clock time, checked after
                // each row update.
                var traceInterval = TimeSpan.FromMinutes(1);
                var nextTraceTime = DateTime.UtcNow + traceInterval;
                var stopwatch = Stopwatch.StartNew();
                // The timestamp is inlined as an integer literal while the checksum halves vary
                // per row; LastUsed < ticks means rows are only raised to lastUsed, never lowered,
                // and rows already at or past it count as unaffected.
                var sql = $@"UPDATE BlockLifetime
                             SET LastUsed = {lastUsed.Ticks}
                             WHERE PlainChecksum1 = @C1 AND
                                   PlainChecksum2 = @C2 AND
                                   LastUsed < {lastUsed.Ticks}";

                IList<long[]> batch;
                // Batches are consumed until Dequeue returns false, waiting with no deadline; each
                // entry is an array holding the two checksum halves in order.
                while (param.ChecksumBatchQueue.Dequeue(out batch, Deadline.Infinite))
                {
                    foreach (var item in batch)
                    {
                        // TotalBlocksUpdated counts every checksum processed and
                        // AffectedBlocksUpdated only those whose row changed, so a checksum
                        // missing from the table or already newer adds 1 to the first and 0 to the
                        // second. Both live on the shared parameters object, so the caller can
                        // read them afterwards.
                        param.TotalBlocksUpdated++;
                        var cmd = this.PrepareSql(
                            sql,
                            new SqlParameter("@C1", DbType.Int64, item[0]),
                            new SqlParameter("@C2", DbType.Int64, item[1]));
                        param.AffectedBlocksUpdated += cmd.ExecuteNonQuery();

                        // Msgs to log tab should have the 1 min update
                        if (DateTime.UtcNow >= nextTraceTime)
                        {
                            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"In progress: Updated {param.AffectedBlocksUpdated} / {param.TotalBlocksUpdated} records in {stopwatch.Elapsed.FormatTimeSpanAsHumanReadable()}");
                            nextTraceTime = DateTime.UtcNow + traceInterval;
                        }
                    }
                }

                stopwatch.Stop();
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Updated {param.AffectedBlocksUpdated} / {param.TotalBlocksUpdated} records in {stopwatch.Elapsed.FormatTimeSpanAsHumanReadable()}");
            }
            catch (Exception ex)
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed updating", ex);
                // The exception is passed to the queue before rethrowing, so the queue is closed
                // with the cause of the failure.
                param.ChecksumBatchQueue.Close(ex);
                throw;
            }
        }

        /// <summary>
        /// Attach mapping database and read checksums from it to update
        /// last used timestamp in BlockInterim table.
        /// </summary>
        /// <param name="mappingPath">Path to the mapping database.</param>
        /// <param name="lastUsed">LastUsed timestamp for affected blocks.</param>
        private void __UpdateLastUsedAfterMilestone(string mappingPath, DateTime lastUsed)
        {
            // As in the public overload, only UTC timestamps are accepted.
            if (lastUsed.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Expected UTC", nameof(lastUsed));
            }

            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Attaching " + mappingPath);
            // The mapping file is attached under the alias Mapping for the duration of this method
            // and detached at its end.
            this.PrepareSql(
                "ATTACH DATABASE @D AS Mapping",
                new SqlParameter("@D", DbType.String, mappingPath)).
                ExecuteNonQuery();

            //// Add index to BlockMap table
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Creating index");
            // The index on the first checksum half serves the correlated EXISTS below, which
            // probes blockmap1 once per BlockLifetime row; it is dropped again after the update.
            var stopwatch = Stopwatch.StartNew();
            //// Milestone is more frequent than old RetentionCalculation, so we expect much smaller tables.
            //// as such an index on the originating table is expected to perform better than the temp table
            this.PrepareSql(
                "CREATE INDEX Mapping.blockmap1_PTChecksum1_IDX ON blockmap1 (PlaintextChecksum1)").
                ExecuteNonQuery();
            stopwatch.Stop();
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Index created in " + stopwatch.Elapsed.FormatTimeSpanAsHumanReadable());

            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Updating last used {lastUsed.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")} - {lastUsed.Ticks}");
            stopwatch.Restart();
            // Sets LastUsed to lastUsed for every lifetime block present in the mapping with a
            // nonzero raw data file id, skipping rows already at or past that timestamp.
            var sql =
                $@"UPDATE BlockLifetime
                 SET LastUsed = {lastUsed.Ticks}
                 WHERE EXISTS
                 (
                  SELECT OffsetInSource
                  FROM Mapping.blockmap1
                  WHERE Mapping.blockmap1.PlaintextChecksum1 = BlockLifetime.PlainChecksum1 
                  AND mapping.blockmap1.PlaintextChecksum2 = BlockLifetime.PlainChecksum2
                  AND mapping.blockmap1.RawDataFileId != 0
                 ) AND LastUsed < {lastUsed.Ticks}";
            var rowsUpdated = this.PrepareSql(sql).ExecuteNonQuery();
            stopwatch.Stop();
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Updated {rowsUpdated} records in {stopwatch.Elapsed.FormatTimeSpanAsHumanReadable()}");

            // Drop the index we added
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Dropping index");
            stopwatch.Restart();
            this.PrepareSql(
                @"DROP INDEX Mapping.blockmap1_PTChecksum1_IDX").
                ExecuteNonQuery();
            stopwatch.Stop();
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Dropped in " + stopwatch.Elapsed.FormatTimeSpanAsHumanReadable());

            this.PrepareSql("DETACH DATABASE Mapping").ExecuteNonQuery();
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Ready");
        }

        /// <summary>
        /// Update FirstUsed for the blocks.
        /// </summary>
        /// <param name="previousFirstUsedVersion">Previous version first used time.</param>
        /// <param name="newFirstUsedVersion">New first used version.</param>
        public void UpdateFirstUsedBlocks(
            DateTime previousFirstUsedVersion, DateTime newFirstUsedVersion)
        {
            // Only rows whose FirstUsed equals the previous version exactly are moved; for example
            // previous 300 and new 600 ticks change FirstUsed 300 to 600 and leave 299 or 301 as
            // they are.
            var rowsUpdated = this.PrepareSql(
                "Update BlockLifetime Set    FirstUsed = @N " +
                    "WHERE  FirstUsed = @P",
                new SqlParameter("@N", DbType.Int64, newFirstUsedVersion.Ticks),
                new SqlParameter("@P", DbType.Int64, previousFirstUsedVersion.Ticks)).
                ExecuteNonQuery();
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"FirstUsed updated for {rowsUpdated} records in database {this.Path}");

            if (rowsUpdated < 0)
            {
                throw new InvalidOperationException(string.Format("Expected to affect multiple rows, got {0}", rowsUpdated));
            }
        }

        /// <summary>
        /// Delete blocks that no longer belongs to latest admissible version.
        /// </summary>
        public void DeleteBlockVersions()
        {
            // A row whose FirstUsed is later than its LastUsed no longer spans any version. For
            // example, FirstUsed moved from 300 to 600 by UpdateFirstUsedBlocks with LastUsed 500
            // is deleted, while FirstUsed 600 with LastUsed 600 is kept.
            var rowsDeleted = this.PrepareSql(
                "DELETE FROM BlockLifetime WHERE FirstUsed > LastUsed").
                ExecuteNonQuery();
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Deleted {rowsDeleted} records from BlockLifetime in database {this.Path}");

            if (rowsDeleted < 0)
            {
                throw new InvalidOperationException(string.Format("Unexpected number of affected rows {0}", rowsDeleted));
            }
        }

        /// <summary>
        /// Returns the version of our schema.  Only versions as high as this
        /// value may be opened by the code.
        /// </summary>
        /// <returns>Unsigned integer schema version.</returns>
        protected override uint GetSchemaVersion()
        {
            // Passed to the base class as the target version; UpgradeSchema must bring any older
            // file up to this number.
            return CurrentVersion;
        }

        /// <summary>
        /// Upgrade schema to become up-to-date.  This would be called when
        /// the database is opened, if the existing schema version is lower.
        /// </summary>
        /// <param name="previousVersion">
        /// Schema version of the currently opened database file.
        /// </param>
        protected override void UpgradeSchema(uint previousVersion)
        {
            // Steps run in sequence, each advancing previousVersion, so a version 1 file passes
            // through both blocks: 1 becomes 2 here and 2 becomes 3 below.
            if (previousVersion == 1)
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Upgrading database from version 1 to 2.");

                // Existing rows receive FirstUsed 0 from the column default.
                var rowsAffected = this.PrepareSql(
                  @"ALTER TABLE BlockLifetime ADD COLUMN FirstUsed INTEGER NOT NULL DEFAULT 0").
                  ExecuteNonQuery();
                // ALTER TABLE changes no rows, so any other count is treated as an error.
                if (rowsAffected != 0)
                {
                    throw new InvalidOperationException(
                        "Expected to affect 0 rows, got " + rowsAffected);
                }

                // Upgrade to version 2 successful
                previousVersion++;
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Database version now is {previousVersion}.");
            }

            if (previousVersion == 2)
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Upgrading database from version 2 to 3.");

                // Adds the same two indexes, under the same names, that GetSchemaItems declares
                // for new files, so upgraded and newly created databases match.
                this.PrepareSql(
                @"CREATE INDEX IDX_FirstUsed ON BlockLifetime (FirstUsed)")
                .ExecuteNonQuery();
                this.PrepareSql(
                @"CREATE INDEX IDX_LastUsed ON BlockLifetime (LastUsed)")
                .ExecuteNonQuery();

                // Upgrade to version 3 successful
                previousVersion++;
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Database version now is {previousVersion}.");
            }

            // A start value other than 1, 2 or 3, such as 0, reaches here unchanged and raises
            // NotSupportedException.
            if (previousVersion != CurrentVersion)
            {
                throw new NotSupportedException(
                    $"Upgrade from version {previousVersion} is not supported yet.");
            }
        }

        /// <summary>
        /// Describes the table and its two indexes for the base class: the checksum halves form the
        /// primary key, and FirstUsed and LastUsed hold DateTime ticks, indexed for the range
        /// updates and deletes above.
        /// </summary>
        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            return new[]
            {
                new DatabaseSchemaItem("BlockLifetime", "BlockLifetime", DatabaseSchemaItemType.Table,
                        @"CREATE TABLE BlockLifetime
                          (
                              PlainChecksum1 INTEGER NOT NULL,
                              PlainChecksum2 INTEGER NOT NULL,
                              RawDataFileId INTEGER NOT NULL,
                              RawDataFileOffset INTEGER NOT NULL,
                              LastUsed INTEGER NOT NULL,
                              FirstUsed INTEGER NOT NULL DEFAULT 0,
                              PRIMARY KEY(PlainChecksum1, PlainChecksum2)
                          )"),
                 new DatabaseSchemaItem("IDX_FirstUsed", "BlockLifetime", DatabaseSchemaItemType.Index,
                        @"CREATE INDEX IDX_FirstUsed ON BlockLifetime (FirstUsed)"),
                 new DatabaseSchemaItem("IDX_LastUsed", "BlockLifetime", DatabaseSchemaItemType.Index,
                        @"CREATE INDEX IDX_LastUsed ON BlockLifetime (LastUsed)")
             };
        }
    }
}
