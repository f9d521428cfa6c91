/*
 * Keeps a SQLite table named Lifespan that records, for each stored block, the first and last
 * backup version that used it, as DateTime tick counts. Each row is keyed by the block's plaintext
 * checksum split into two integers, its PPF id and its serialized block address. Rows are added
 * one at a time or by merging an attached interim database, and are read back as BlockInfo objects
 * built by ConstructBlock. Rows are removed by key, by a join against an attached mapping
 * database, by a version rule, or by recreating the table. Every insert and upsert relies on the
 * four-column primary key declared in GetSchemaItems.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Databases.Blocks;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Databases
{
    /// <summary>
    /// Each row's identity is the tuple (PlaintextChecksum1, PlaintextChecksum2, PPFId,
    /// BlockAddress), so one checksum may appear several times when it is stored at different PPF
    /// locations.
    /// </summary>
    public class LifespanDatabase : Database
    {
        /// <summary>
        /// Key/value entry names used by the two backup version properties below.
        /// </summary>
        public const string KeyLastBackupVersionUtc =
            "LastBackupVersionUTC";
        public const string KeyLastFailedBackupVersionUtc =
            "LastFailedBackupVersionUTC";

        /// <summary>
        /// Read and written through the base class's key/value helpers rather than the Lifespan
        /// table, so changing it does not touch block rows; null means no entry.
        /// </summary>
        public DateTime? LastBackupVersionUtc
        {
            get { return this.GetDateFormKvp(LifespanDatabase.KeyLastBackupVersionUtc); }
            set { this.SetDateToKvp(KeyLastBackupVersionUtc, value); }
        }

        /// <summary>
        /// Same storage scheme as LastBackupVersionUtc, under its own key.
        /// </summary>
        public DateTime? LastFailedBackupVersionUtc
        {
            get { return this.GetDateFormKvp(LifespanDatabase.KeyLastFailedBackupVersionUtc); }
            set { this.SetDateToKvp(KeyLastFailedBackupVersionUtc, value); }
        }

        public LifespanDatabase(string path) : base(path)
        {
        }

        /// <summary>
        /// Attempts to insert a new block.
        /// </summary>
        /// <param name="block"></param>
        public void InsertBlock(BlockInfo block)
        {
            // The checksum bytes are split into two integers so they fit the two INTEGER key
            // columns; MergeChecksum reverses this when reading.
            var splitChecksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);

            // The cast means only blocks whose location is a PPFBlockLocation can be stored; any
            // other location type throws InvalidCastException here.
            var ppfId = ((PPFBlockLocation)block.SharedBlock.Location).PPFId;
            var blockAddress = ((PPFBlockLocation)block.SharedBlock.Location).Address;

            // OR IGNORE makes a duplicate key a no-op, so an existing row keeps its FirstUsed and
            // LastUsed unchanged.
            var result = this.PrepareSql(
                    "INSERT OR IGNORE INTO Lifespan (PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed, LastUsed) VALUES (@P, @Q, @PI, @BA, @FU, @LU)",
                    new SqlParameter("@P", DbType.Int64, splitChecksum.Item1),
                    new SqlParameter("@Q", DbType.Int64, splitChecksum.Item2),
                    new SqlParameter("@PI", DbType.Int32, ppfId),
                    new SqlParameter("@BA", DbType.Binary, BlockAddressSerializer.Serialize(blockAddress)),
                    new SqlParameter("@FU", DbType.Int64, block.SharedBlock.FirstUsed),
                    new SqlParameter("@LU", DbType.Int64, block.LastUsed))
                .ExecuteNonQuery();
            // With a single-row VALUES insert, 1 means a new row and 0 means the key already
            // existed; any other count is reported as an error.
            if (!(result == 0 || result == 1))
            {
                throw new InvalidOperationException(string.Format(
                    "INSERT affected {0} rows instead of 0 (when block already exists) or 1", result));
            }
        }

        /// <summary>
        /// Upsert used by InsertBlocksOrUpdateLastUsed: a new key inserts the full row, while an
        /// existing key keeps its FirstUsed and only moves LastUsed forward.
        /// </summary>
        private void InsertBlockOrUpdateLastUsed(BlockInfo block)
        {
            var splitChecksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);
            var ppfId = ((PPFBlockLocation)block.SharedBlock.Location).PPFId;
            var blockAddress = ((PPFBlockLocation)block.SharedBlock.Location).Address;

            // MAX keeps the later of the stored and incoming values, for example stored 500 with
            // incoming 300 stays 500, while incoming 700 becomes 700.
            var result = this.PrepareSql(
                    "INSERT INTO Lifespan (PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed, LastUsed) VALUES (@P, @Q, @PI, @BA, @FU, @LU) "
                    + "ON CONFLICT (PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress) DO UPDATE SET LastUsed = MAX(@LU, LastUsed)",
                    new SqlParameter("@P", DbType.Int64, splitChecksum.Item1),
                    new SqlParameter("@Q", DbType.Int64, splitChecksum.Item2),
                    new SqlParameter("@PI", DbType.Int32, ppfId),
                    new SqlParameter("@BA", DbType.Binary, BlockAddressSerializer.Serialize(blockAddress)),
                    new SqlParameter("@FU", DbType.Int64, block.SharedBlock.FirstUsed),
                    new SqlParameter("@LU", DbType.Int64, block.LastUsed))
                .ExecuteNonQuery();
            // SQLite counts a row changed by DO UPDATE as 1 as well, so both the insert and the
            // update paths pass this check.
            if (!(result == 0 || result == 1))
            {
                throw new InvalidOperationException(string.Format(
                    "INSERT affected {0} rows instead of 0 (when block already exists) or 1", result));
            }
        }

        /// <summary>
        /// Issues one statement per block with no transaction of its own; callers that want the
        /// batch to be atomic or faster need to wrap it in one.
        /// </summary>
        public void InsertBlocksOrUpdateLastUsed(IEnumerable<BlockInfo> blocks)
        {
            foreach (var block in blocks)
            {
                this.InsertBlockOrUpdateLastUsed(block);
            }
        }

        /// <summary>
        /// Attempts to speed up the deletion of block with the cost of building two temporary indexes in the 
        /// Mapping database in order to deal with a possibly large number of INSERTs and SELECTs at a time.
        /// </summary>
        /// <param name="mappingDb">An opened mapping database to delete version sources from.</param>
        /// <param name="removeTempIndexesAfterwards">Temporary indexes not usable by the system
        /// and as such should be transparent to the database.</param>
        /// <returns></returns>
        public int FastDeleteBlocks(MappingDatabase mappingDb, bool removeTempIndexesAfterwards)
        {
            // Indexes on the mapping database's checksum columns are built first so that the many
            // joins in DeleteBlocks can use them.
            mappingDb.CreatePlaintextChecksumIndexes();
            // Runs while the indexes exist; they are dropped afterwards only when the caller asks,
            // so repeated calls can reuse them.
            int removed = this.DeleteBlocks(mappingDb);
            if (removeTempIndexesAfterwards)
            {
                mappingDb.RemovePlaintextChecksumIndexes();
            }

            return removed;
        }

        /// <summary>
        /// Builds a single DELETE whose CTE LEFT JOINs Lifespan to every blockmap table of the
        /// attached mapping database and keeps the rows matched by at least one of them; those rows
        /// are then deleted, and the affected count is returned.
        /// </summary>
        private int DeleteBlocks(MappingDatabase mappingDb)
        {
            // The list is materialized because it is walked twice and its last element is
            // consulted while building the WHERE clause.
            var sources = mappingDb.GetSourceFiles().ToList();

            // Schema alias under which the mapping database file is attached, and prefix for every
            // blockmap table name below.
            string sourcesSchema = "MAPPING";

            int removed;

            // The mapping database must be attached to this connection so the statement can
            // reference its tables by the schema alias.
            using (var releaseAction = this.AttachDatabase(mappingDb.Path, sourcesSchema))
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("WITH blockmapBlocks (PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress) AS (")
                    .Append("SELECT l.PlaintextChecksum1, l.PlaintextChecksum2, l.PPFId, l.BlockAddress ")
                    .Append(
                        "FROM Lifespan l ");

                foreach (var source in sources)
                {
                    // One join per source, each aliased bm plus the source id, for example bm7 for
                    // source 7, matching on all four key columns.
                    sb.Append($"LEFT OUTER JOIN {sourcesSchema}.blockmap{source.Id} bm{source.Id} ")
                        .Append($"ON (l.PlaintextChecksum1 = bm{source.Id}.PlaintextChecksum1 ")
                        .Append($"AND l.PlaintextChecksum2 = bm{source.Id}.PlaintextChecksum2 ")
                        .Append($"AND l.PPFId = bm{source.Id}.PPFId ")
                        .Append($"AND l.BlockAddress = bm{source.Id}.BlockAddress) ");
                }

                // The conditions are ORed, so a Lifespan row qualifies when any one source's join
                // found a partner row.
                sb.Append("WHERE ");
                foreach (var source in sources)
                {
                    sb.Append($"bm{source.Id}.PlaintextChecksum1 IS NOT NULL ");
                    // Compares ids with the final element so that OR is placed only between
                    // conditions, for example sources 1,2,3 give "bm1... OR bm2... OR bm3...".
                    if (source.Id != sources.Last().Id)
                    {
                        sb.Append("OR ");
                    }
                }

                // The row-value IN compares the whole four-column key against the CTE's rows.
                sb
                    .Append(") ")
                    .Append("DELETE FROM Lifespan ")
                    .Append(
                        "WHERE (PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress) in (SELECT PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress FROM blockmapBlocks) ");

                using (var cmd = this.CreateCommand(sb.ToString()))
                {
                    removed = cmd.ExecuteNonQuery();
                }

                // Detaches explicitly once the statement has run, before the using block disposes
                // the handle.
                releaseAction.Release();
            }

            return removed;
        }

        public void DeleteAllBlocks()
        {
            // Dropping and recreating the table clears every row at once instead of deleting them
            // one by one.
            this.PrepareSql("DROP TABLE Lifespan").ExecuteNonQuery();
            // GetSchemaItems returns only the Lifespan table definition, so its first item
            // recreates the empty table.
            var schemaItem = this.GetSchemaItems().First();
            base.CreateSchemaItem(schemaItem);
        }

        protected void DeleteBlock(BlockInfo block)
        {
            // Removes one row by its full four-column key; deleting a key that does not exist
            // affects no rows and is not reported.
            var splitChecksum = Lannoto.Store.Utils.Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);
            var location = (PPFBlockLocation)block.SharedBlock.Location;
            var address = BlockAddressSerializer.Serialize(location.Address);

            this.PrepareSql(
                    "DELETE FROM Lifespan WHERE PlaintextChecksum1 = @C1 AND PlaintextChecksum2 = @C2 AND PPFId = @P AND BlockAddress = @A",
                    new SqlParameter("@C1", DbType.Int64, splitChecksum.Item1),
                    new SqlParameter("@C2", DbType.Int64, splitChecksum.Item2),
                    new SqlParameter("@P", DbType.Int32, location.PPFId),
                    new SqlParameter("@A", DbType.Binary, address))
                .ExecuteNonQuery();
        }

        /// <summary>
        /// Gets the last used version of a block bitblack in a PPF.
        /// </summary>
        /// <param name="blackBlock">Black block.</param>
        /// <returns></returns>
        public long GetBlockLastUsed(BlockBlack blackBlock)
        {
            // Any failure while building parameters or querying is wrapped in
            // StoreDatabaseException with the same message key used by GetBlockExact.
            try
            {
                // Takes its key parts straight from the black block rather than from a
                // PPFBlockLocation.
                var splitChecksum = Lannoto.Store.Utils.Converter.SplitChecksum(blackBlock.PlaintextChecksum);
                var address = BlockAddressSerializer.Serialize(blackBlock.BlockAddress);

                var result = this.PrepareSql(
                        "SELECT LastUsed FROM Lifespan WHERE PlaintextChecksum1 = @C1 AND PlaintextChecksum2 = @C2 AND PPFId = @P AND BlockAddress = @A",
                        new SqlParameter("@C1", DbType.Int64, splitChecksum.Item1),
                        new SqlParameter("@C2", DbType.Int64, splitChecksum.Item2),
                        new SqlParameter("@P", DbType.Int32, blackBlock.PPFId),
                        new SqlParameter("@A", DbType.Binary, address))
                    .ExecuteScalar();

                // ExecuteScalar gives null when no row matches, so a missing block reads as
                // LastUsed 0.
                return (result == null ? 0 : (long)result);
            }
            catch (Exception ex)
            {
                throw new StoreDatabaseException("ErrorReadingLifespanBlock", ex);
            }
        }

        /// <summary>
        /// Looks up a row by the block's full key and returns a freshly built BlockInfo carrying
        /// the stored FirstUsed and LastUsed, or null when the row is absent.
        /// </summary>
        public BlockInfo GetBlockExact(BlockInfo block)
        {
            try
            {
                var location = (PPFBlockLocation)block.SharedBlock.Location;
                var splitChecksum = Lannoto.Store.Utils.Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);

                var address = BlockAddressSerializer.Serialize(location.Address);

                using (var reader = this.PrepareSql(
                        "SELECT FirstUsed, LastUsed FROM Lifespan WHERE PlaintextChecksum1 = @P1 AND PlaintextChecksum2 = @P2 AND PPFId = @ID AND BlockAddress = @BA",
                        new SqlParameter("@P1", DbType.Int64, splitChecksum.Item1),
                        new SqlParameter("@P2", DbType.Int64, splitChecksum.Item2),
                        new SqlParameter("@ID", DbType.Int64, location.PPFId),
                        new SqlParameter("@BA", DbType.Binary, address))
                    .ExecuteReader())
                {
                    // The key is the primary key, so at most one row can match and only the first
                    // is read.
                    if (reader.Read())
                    {
                        return this.ConstructBlock(
                            block.SharedBlock.PlaintextChecksum,
                            location.PPFId,
                            address,
                            reader.GetInt64(0),
                            reader.GetInt64(1));
                    }

                    return null;
                }
            }
            catch (Exception ex)
            {
                throw new StoreDatabaseException("ErrorReadingLifespanBlock", ex);
            }
        }

        /// <summary>
        /// Lazy iterator: the query runs on the first MoveNext, and the reader stays open until
        /// enumeration ends or the enumerator is disposed.
        /// </summary>
        public IEnumerable<BlockInfo> FindBlocksByPPFId(int ppfId)
        {
            var sqLiteCommand = this.PrepareSql(
                "SELECT PlaintextChecksum1, PlaintextChecksum2, BlockAddress, FirstUsed, LastUsed FROM Lifespan WHERE PPFId = @P",
                new SqlParameter("@P", DbType.Int32, ppfId));

            using (var reader = sqLiteCommand.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The PPF id is taken from the argument, since every returned row matched it.
                    var blockInfo = this.ConstructBlock(
                        Converter.MergeChecksum(reader.GetInt64(0), reader.GetInt64(1)),
                        ppfId,
                        reader.GetFieldValue<byte[]>(2),
                        reader.GetInt64(3),
                        reader.GetInt64(4));
                    yield return blockInfo;
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any row references the PPF id; LIMIT 1 stops the scan at the
        /// first match.
        /// </summary>
        public bool CheckPPFUsage(int ppfId)
        {
            using (var reader = this.PrepareSql(
                    "SELECT 1 FROM Lifespan WHERE PPFId = @P LIMIT 1",
                    new SqlParameter("@P", DbType.Int32, ppfId))
                .ExecuteReader())
            {
                return reader.Read();
            }
        }

        /// <summary>
        /// Enumerates blocks in the database.
        /// </summary>
        /// <param name="orderByClause">The optional ORDER BY clause of the SELECT statement. Should start with "ORDER BY", e.g. "ORDER BY PlainTextChecksum1".</param>
        /// <returns>Enumerates blocks.</returns>
        public IEnumerable<BlockInfo> GetAllBlocks(string orderByClause = null)
        {
            // Lazy like FindBlocksByPPFId. The ordering clause is appended verbatim, so it must be
            // complete SQL text.
            var sql = "SELECT PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed, LastUsed FROM Lifespan";
            if (orderByClause != null)
            {
                sql += " " + orderByClause;
            }

            var sqLiteCommand = this.PrepareSql(sql);

            using (var reader = sqLiteCommand.ExecuteReader())
            {
                while (reader.Read())
                {
                    yield return this.ConstructBlock(
                        Converter.MergeChecksum(
                            reader.GetInt64(0),
                            reader.GetInt64(1)),
                        reader.GetInt32(2),
                        reader.GetFieldValue<byte[]>(3),
                        reader.GetInt64(4),
                        reader.GetInt64(5));
                }
            }
        }

        /// <summary>
        /// Gets the first used timestamp of a PPF block.
        /// </summary>
        /// <param name="block">The block to lookup</param>
        /// <returns>Timestamp when the block was first used. Will be 0 if the block doesn't exist in the database, but this is considered as an illegal state.</returns>
        public long GetFirstUsedIfExists(BlockInfo block)
        {
            // Same full-key lookup as GetBlockExact, but it reads only FirstUsed.
            var checksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);
            var location = (PPFBlockLocation)block.SharedBlock.Location;
            var blockAddress = BlockAddressSerializer.Serialize(location.Address);

            using (var reader = this.PrepareSql(
                         "SELECT FirstUsed FROM Lifespan WHERE PlaintextChecksum1 = @C1  AND PlaintextChecksum2 = @C2  AND PPFId = @P  AND BlockAddress = @A",
                         new SqlParameter("@C1", DbType.Int64, checksum.Item1),
                         new SqlParameter("@C2", DbType.Int64, checksum.Item2),
                         new SqlParameter("@P", DbType.Int32, location.PPFId),
                         new SqlParameter("@A", DbType.Binary, blockAddress))
                     .ExecuteReader())
            {
                if (reader.Read())
                {
                    return reader.GetInt64(0);
                }

                // 0 stands for "not found"; the summary treats that case as an illegal state.
                return 0;
            }
        }

        /// <summary>
        /// Removes every row whose FirstUsed lies after its LastUsed, meaning its first use is
        /// later than its last.
        /// </summary>
        public void DeleteBlockVersions()
        {
            var deleted = this.PrepareSql(
                    "DELETE FROM Lifespan WHERE FirstUsed > LastUsed")
                .ExecuteNonQuery();

            Tracer.Info($"Deleted {deleted} records from Lifespan in database {this.Path}", this,
                nameof(this.DeleteBlockVersions));

            // ExecuteNonQuery reports a negative count when no rows were affected by a DML
            // statement, which this check turns into an error.
            if (deleted < 0)
            {
                throw new InvalidOperationException($"Unexpected number of affected rows {deleted}");
            }
        }

        public int UpdateFirstUsedBlocks(DateTime previousFirstUsedVersion, DateTime newFirstUsedVersion)
        {
            string whereClause = string.Empty;
            // Equal versions update every row with FirstUsed earlier than the new version;
            // otherwise only rows strictly between the two change, for example previous 100 and
            // new 500 update 300 but leave 100 and 500.
            if (previousFirstUsedVersion == newFirstUsedVersion)
            {
                whereClause = "WHERE FirstUsed < @N";
            }
            else
            {
                whereClause = "WHERE @P < FirstUsed AND FirstUsed < @N";
            }

            // @P is always bound even when the chosen clause does not use it.
            var updated = this.PrepareSql(
                    "UPDATE Lifespan Set FirstUsed = @N " + whereClause,
                    new SqlParameter("@N", DbType.Int64, newFirstUsedVersion.Ticks),
                    new SqlParameter("@P", DbType.Int64, previousFirstUsedVersion.Ticks))
                .ExecuteNonQuery();
            Tracer.Info(
                $"FirstUsed: {previousFirstUsedVersion} updated to: {newFirstUsedVersion},  {updated} records in database {this.Path}",
                this, nameof(this.UpdateFirstUsedBlocks));
            return updated;
        }

        /// <summary>
        /// Merge an interim/temporary database into this lifespan database.
        /// </summary>
        /// <param name="interimDb">The database to be merged in.</param>
        public void MergeInterimDatabase(InterimDatabase interimDb)
        {
            Tracer.Info($"Attaching {interimDb.Path}", this, nameof(this.MergeInterimDatabase));
            using (var releaseAction = this.AttachDatabase(interimDb.Path, "Interim"))
            {
                // This is the backup version we set the LastUsed column to for existing blocks and to merge new blocks in.
                // We use the version from the InterimDatabase because ticks may be lost in conversion
                // when saved in SQLite's DATETIME column.
                var backupVersion = interimDb.GetBackupVersion();

                // Merge all interim sources.
                foreach (var source in interimDb.GetSourceFiles().ToList())
                {
                    using (var transaction = this.StartTransaction())
                    {
                        Tracer.Info("Merging interim source file", source, this, nameof(this.MergeInterimDatabase));
                        // Per-source table inside the attached Interim schema, named interimmap
                        // plus the source id in invariant digits, for example interimmap12.
                        string tableName = "interimmap" + source.Id.ToString(CultureInfo.InvariantCulture);

                        // Existing rows are matched on checksum only, not on PPF id or address,
                        // and PPFId in the subquery resolves to the interim table's column, so
                        // interim rows with PPFId 0 never refresh anything.
                        string sqlUpdate =
                            "UPDATE Lifespan SET LastUsed = max(LastUsed, @V) WHERE EXISTS (SELECT OffsetInSource FROM " +
                            tableName +
                            " WHERE PlaintextChecksum1 = Lifespan.PlaintextChecksum1 AND PlaintextChecksum2 = Lifespan.PlaintextChecksum2 AND PPFId != @B)";
                        var updated = this.PrepareSql(
                                sqlUpdate,
                                new SqlParameter("@V", DbType.Int64, backupVersion.Ticks),
                                new SqlParameter("@B", DbType.Int32, 0)) // None 0 is the implied top-level interim schema ID.
                            .ExecuteNonQuery();
                        Tracer.Info($"Updated {updated} rows", this, nameof(this.MergeInterimDatabase));

                        // New keys get the interim FirstUsed and the backup version as LastUsed;
                        // keys already present are skipped by OR IGNORE because the UPDATE above
                        // has handled them.
                        string sqlInsert =
                            "INSERT OR IGNORE INTO Lifespan (PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed, LastUsed) SELECT PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed, @V FROM " +
                            tableName + " WHERE PPFId != @B";
                        updated = this.PrepareSql(
                                sqlInsert,
                                new SqlParameter("@V", DbType.Int64, backupVersion.Ticks),
                                new SqlParameter("@B", DbType.Int32, 0)) // None 0 is the implied top-level interim schema ID.
                            .ExecuteNonQuery();
                        Tracer.Info($"Inserted {updated} rows", this, nameof(this.MergeInterimDatabase));

                        // On successful import update the backup version
                        this.LastBackupVersionUtc = backupVersion;
                        // The LastBackupVersionUtc write happens inside this transaction, so it
                        // commits together with the source's rows.
                        transaction.Commit();
                    }
                }

                // Detaches only after every source has been merged.
                releaseAction.Release();
            }
        }

        /// <summary>
        /// Returns a handle whose release drops the PPFId index, so callers can build it for a
        /// batch of PPFId lookups and remove it afterwards.
        /// </summary>
        public IReleasable CreatePPFIdIndex()
        {
            Stopwatch timer = Stopwatch.StartNew();

            string indexName = "IDX_Lifespan_PPFId";
            DatabaseSchemaItem index = new DatabaseSchemaItem(indexName,
                "Lifespan",
                DatabaseSchemaItemType.Index,
                "CREATE INDEX {indexName}  ON Lifespan (PPFId)");

            bool existed;
            // The silent trace source suppresses VerifySchemaItem's tracing for the duration of
            // this check.
            using (new ScopedTraceSource(DefaultSources.Silent))
            {
                existed = base.VerifySchemaItem(index);
            }

            IReleasable releaseAction;
            // When verification reports the index, the handle drops it by name on release;
            // otherwise the base class creates a temporary index and supplies its own release
            // handle.
            if (existed)
            {
                releaseAction = new ReleasableAction(
                    () =>
                    {
                        Tracer.Info("Dropping temporary index: Lifespan." + indexName, this,
                            nameof(this.CreatePPFIdIndex));
                        this.PrepareSql($"DROP INDEX " + indexName).ExecuteNonQuery();
                        Tracer.Info("Dropped", this, nameof(this.CreatePPFIdIndex));
                    },
                    true);
            }
            else
            {
                releaseAction = base.CreateTemporaryIndex(indexName, "Lifespan", new[] { "PPFId" });
            }

            timer.Stop();
            // The elapsed time is traced in both branches, including when the index already
            // existed.
            Tracer.Info($"Created " + indexName + " index in " + StringUtilities.FormatTimeSpanAsHumanReadable(timer.Elapsed), this,
                nameof(this.CreatePPFIdIndex));
            return releaseAction;
        }

        /// <summary>
        /// Rebuilds a BlockInfo from stored column values, placing the merged checksum on both the
        /// shared block and its PPF location and deserializing the address bytes.
        /// </summary>
        private BlockInfo ConstructBlock(
            byte[] plaintextChecksum,
            int ppfId,
            byte[] blockAddress,
            long firstUsed,
            long lastUsed)
        {
            return new BlockInfo
            {
                SharedBlock = new BlockShared
                {
                    PlaintextChecksum = plaintextChecksum,
                    Location = new PPFBlockLocation
                    {
                        PPFId = ppfId,
                        PlaintextChecksum = plaintextChecksum,
                        Address = BlockAddressSerializer.Deserialize(blockAddress)
                    },
                    FirstUsed = firstUsed
                },
                LastUsed = lastUsed
            };
        }

        /// <summary>
        /// Version number of the schema returned by GetSchemaItems.
        /// </summary>
        protected override uint GetSchemaVersion()
        {
            return 2;
        }

        /// <summary>
        /// Holds only the Lifespan table. Its composite primary key is what makes INSERT OR IGNORE,
        /// ON CONFLICT and the single-row lookups work.
        /// </summary>
        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            string tableName = "Lifespan";
            return new[]
            {
                new DatabaseSchemaItem(
                    tableName,
                    tableName,
                    DatabaseSchemaItemType.Table,
                    "CREATE TABLE " + tableName +
                    " (PlaintextChecksum1 INTEGER NOT NULL, PlaintextChecksum2 INTEGER NOT NULL, PPFId INTEGER NOT NULL, BlockAddress VARBINARY NOT NULL, FirstUsed INTEGER NOT NULL DEFAULT 0, LastUsed INTEGER NOT NULL, PRIMARY KEY (PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress))")
            };
        }
    }
}
