/*
 * Tracks when stored blocks are first and last used, in a SQLite Lifespan table keyed by a split
 * plaintext checksum, PPF id and serialized block address. Blocks are added by plain inserts, by
 * upserts that only move LastUsed forward, or by merging an attached interim database one source
 * file per transaction. Rows are removed by matching them against an attached mapping database, by
 * dropping and rebuilding the table from the subclass schema, or by dropping rows whose FirstUsed
 * is later than LastUsed. Backup version timestamps are kept through the inherited GetDateFormKvp
 * and SetDateToKvp helpers.
 */
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Databases.Blocks;
using Lannoto.Store.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lannoto.Store.Databases
{
    public abstract class BaseLifespanDatabase : Database
    {
        public const string LifespanTable = "Lifespan";
        public const string KeyLastBackupVersionUtc = "LastBackupVersionUTC";
        public const string KeyLastFailedBackupVersionUtc = "LastFailedBackupVersionUTC";

        /// <summary>
        /// Written once per merged source file inside MergeInterimDatabase, before that file's
        /// transaction commits.
        /// </summary>
        public DateTime? LastBackupVersionUtc
        {
            get
            {
                return GetDateFormKvp(KeyLastBackupVersionUtc);
            }
            set
            {
                SetDateToKvp(KeyLastBackupVersionUtc, value);
            }
        }

        public DateTime? LastFailedBackupVersionUtc
        {
            set
            {
                SetDateToKvp(KeyLastFailedBackupVersionUtc, value);
            }
            get
            {
                return GetDateFormKvp(KeyLastFailedBackupVersionUtc);
            }
        }

        public BaseLifespanDatabase(string path) : base(path)
        {
        }

        /// <summary>
        /// INSERT OR IGNORE leaves any existing row with the same key untouched, so its FirstUsed
        /// and LastUsed keep their stored values and the call reports 0 rows. FirstUsed comes from
        /// the shared block and LastUsed from the block itself. A location that is not a
        /// PPFBlockLocation makes the cast throw.
        /// </summary>
        public void InsertBlock(BlockInfo block)
        {
            var checksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);
            var fileLocation = (PPFBlockLocation)block.SharedBlock.Location;
            var ppfId = fileLocation.PPFId;
            var blockAddress = fileLocation.Address;
            var insertCount = PrepareSql("INSERT OR IGNORE INTO Lifespan (PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed, LastUsed) VALUES (@P, @Q, @PI, @BA, @FU, @LU)",
                new SqlParameter("@P", DbType.Int64, checksum.Item1),
                new SqlParameter("@Q", DbType.Int64, checksum.Item2),
                new SqlParameter("@PI", DbType.Int32, ppfId),
                new SqlParameter("@BA", DbType.Binary, BlockAddressSerializer.Serialize(blockAddress)),
                new SqlParameter("@FU", DbType.Int64, block.SharedBlock.FirstUsed),
                new SqlParameter("@LU", DbType.Int64, block.LastUsed)
                ).ExecuteNonQuery();
            // Only 0 (already present) or 1 (inserted) is accepted; any other count throws.
            if (insertCount != 0 && insertCount != 1)
            {
                throw new InvalidOperationException($"INSERT affected {insertCount} rows instead of 0 (when block already exists) or 1");
            }
        }

        private void InsertBlockOrUpdateLastUsed(BlockInfo block)
        {
            var checksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);
            var fileLocation = (PPFBlockLocation)block.SharedBlock.Location;
            var ppfId = fileLocation.PPFId;
            var blockAddress = fileLocation.Address;
            // ON CONFLICT works only in SQLite 3.24.0 (2018-06-04)
            var insertCount = PrepareSql(
                "INSERT INTO Lifespan (PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed, LastUsed) VALUES (@P, @Q, @PI, @BA, @FU, @LU) ON CONFLICT (PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress) DO UPDATE SET LastUsed = MAX(@LU, LastUsed)",
                    new SqlParameter("@P", DbType.Int64, checksum.Item1),
                    new SqlParameter("@Q", DbType.Int64, checksum.Item2),
                    new SqlParameter("@PI", DbType.Int32, ppfId),
                    new SqlParameter("@BA", DbType.Binary, BlockAddressSerializer.Serialize(blockAddress)),
                    new SqlParameter("@FU", DbType.Int64, block.SharedBlock.FirstUsed),
                    new SqlParameter("@LU", DbType.Int64, block.LastUsed)
                ).ExecuteNonQuery();
            if (insertCount != 0 && insertCount != 1)
            {
                throw new InvalidOperationException($"INSERT affected {insertCount} rows instead of 0 (when block already exists) or 1");
            }
        }

        /// <summary>
        /// Each block runs as its own statement, and no transaction is opened here.
        /// </summary>
        public void InsertBlocksOrUpdateLastUsed(IEnumerable<BlockInfo> blocks)
        {
            foreach (var block in blocks)
            {
                InsertBlockOrUpdateLastUsed(block);
            }
        }

        /// <summary>
        /// The checksum indexes are created first so the EXISTS subqueries in DeleteBlocks can use
        /// them. Dropping them afterwards is optional, so a caller running several deletions can
        /// keep them. Returns the number of Lifespan rows deleted.
        /// </summary>
        public int FastDeleteBlocks(MappingDatabase mappingDb, bool removeTempIndexesAfterwards)
        {
            mappingDb.CreatePlaintextChecksumIndexes();
            var result = DeleteBlocks(mappingDb);
            if (removeTempIndexesAfterwards)
            {
                mappingDb.RemovePlaintextChecksumIndexes();
            }
            return result;
        }

        private int DeleteBlocks(MappingDatabase mappingDb)
        {
            // Materialized so the empty check and the loop see the same list of files.
            var mappedFiles = mappingDb.GetSourceFiles().ToList();
            if (mappedFiles.Count == 0)
            {
                return 0;
            }
            string mappingDbAlias = "MAPPING";
            int deletedRows;
            // Attached under the alias MAPPING, so each mapping table is referenced as
            // MAPPING.blockmapN.
            using (IReleasable attachedMapping = AttachDatabase(mappingDb.Path, mappingDbAlias))
            {
                var select = new StringBuilder();
                select.Append("DELETE FROM Lifespan WHERE EXISTS ");

                bool isFirst = true;
                // Builds one EXISTS clause per source file, joined by OR, so a row goes if any
                // file maps it. With no source files nothing is deleted and no statement is run.
                foreach (var file in mappedFiles)
                {
                    if (!isFirst)
                    {
                        select.Append(" OR EXISTS ");
                    }
                    // A row matches only if all four key columns are equal. For example, file ids
                    // 3 and 7 give "... EXISTS (SELECT 1 FROM MAPPING.blockmap3 b WHERE ...) OR
                    // EXISTS (SELECT 1 FROM MAPPING.blockmap7 b WHERE ...)".
                    select.Append($"(SELECT 1 FROM {mappingDbAlias}.blockmap{file.Id} b")
                    .Append(" WHERE Lifespan.PlaintextChecksum1 = b.PlaintextChecksum1")
                    .Append(" AND Lifespan.PlaintextChecksum2 = b.PlaintextChecksum2")
                    .Append(" AND Lifespan.PPFId = b.PPFId")
                    .Append(" AND Lifespan.BlockAddress = b.BlockAddress)");
                    isFirst = false;
                }
                using (var command = CreateCommand(select.ToString()))
                {
                    deletedRows = command.ExecuteNonQuery();
                }
                attachedMapping.Release();
            }
            return deletedRows;
        }

        public void DeleteAllBlocks()
        {
            // The table is emptied by dropping it and recreating it from its schema item. Single
            // requires the subclass schema to list exactly one item for the Lifespan table.
            PrepareSql("DROP TABLE Lifespan").ExecuteNonQuery();
            var lifespanSchemaItem = GetSchemaItems().Where(rec => rec.TableName == LifespanTable).Single();
            CreateSchemaItem(lifespanSchemaItem);
        }

        public void DeleteBlockVersions()
        {
            // Removes rows whose FirstUsed is later than LastUsed. For example, FirstUsed 900 with
            // LastUsed 800 is deleted, and 800 with 800 is kept. The count is logged before it is
            // checked.
            int deletedRows = PrepareSql("DELETE FROM Lifespan WHERE FirstUsed > LastUsed").ExecuteNonQuery();
            Tracer.Info($"Deleted {deletedRows} records from {LifespanTable} in database {this.Path}");
            if (deletedRows < 0)
            {
                throw new InvalidOperationException($"Unexpected number of affected rows {deletedRows}");
            }
        }

        /// <summary>
        /// Compares Ticks values. When both versions are equal, every row with FirstUsed earlier
        /// than the new version is raised to it. Otherwise only rows strictly between the two are
        /// raised. For example, with previous 100 and new 200, FirstUsed 150 becomes 200, while 100
        /// and 250 are left alone. With 200 and 200, both 100 and 150 become 200.
        /// </summary>
        public int UpdateFirstUsedBlocks(DateTime previousFirstUsedVersion, DateTime newFirstUsedVersion)
        {
            string where = String.Empty;
            if (previousFirstUsedVersion == newFirstUsedVersion)
            {
                where = "WHERE FirstUsed < @N";
            }
            else
            {
                where = "WHERE  @P < FirstUsed AND FirstUsed < @N";
            }
            // Both parameters are always bound, even when the WHERE clause uses only @N.
            int updatedRows = PrepareSql("UPDATE Lifespan Set    FirstUsed = @N " + where,
                    new SqlParameter("@N", DbType.Int64, newFirstUsedVersion.Ticks),
                    new SqlParameter("@P", DbType.Int64, previousFirstUsedVersion.Ticks)
                    ).ExecuteNonQuery();
            Tracer.Info($"FirstUsed: {previousFirstUsedVersion} updated to: {newFirstUsedVersion},  {updatedRows} records in database {this.Path}");
            return updatedRows;
        }

        /// <summary>
        /// Each source file of the interim database is merged in its own transaction, so an earlier
        /// file's changes stay committed if a later file fails.
        /// </summary>
        public void MergeInterimDatabase(InterimDatabase interimDb)
        {

            Tracer.Info("Attaching " + interimDb.Path);
            using (var RAII = AttachDatabase(interimDb.Path, "Interim"))
            {
                var backupVersion = interimDb.GetBackupVersion();
                foreach (var interimFile in interimDb.GetSourceFiles().ToList())
                {
                    using (var tx = StartTransaction())
                    {
                        Tracer.Info("Merging interim source file", interimFile);
                        // Uses the invariant culture so the id always forms the same table name,
                        // such as interimmap12.
                        var interimMapName = "interimmap" + interimFile.Id.ToString(CultureInfo.InvariantCulture);
                        // update existing
                        var query =
                            "UPDATE Lifespan SET LastUsed = max(LastUsed, @V) " +
                            "WHERE EXISTS (SELECT OffsetInSource FROM " + interimMapName + "   WHERE PlaintextChecksum1 = Lifespan.PlaintextChecksum1 AND PlaintextChecksum2 = Lifespan.PlaintextChecksum2   AND PPFId != @B)";
                        // The update runs before the insert, so only rows that already existed are
                        // touched. It matches on the checksum pair alone, raising LastUsed for
                        // every PPF id and address holding that content. Interim rows with PPFId 0
                        // are ignored.
                        int updateCount = PrepareSql(query, new SqlParameter("@V", DbType.Int64, backupVersion.Ticks), new SqlParameter("@B", DbType.Int32, 0))
                            .ExecuteNonQuery();
                        Tracer.Info($"Updated {updateCount} rows");
                        // insert new (ON CONFLICT works only in SQLite 3.24.0 (2018-06-04))
                        query =
                            "INSERT OR IGNORE INTO Lifespan (PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed, LastUsed) " +
                            "SELECT PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed, @V FROM " + interimMapName + "    WHERE PPFId != @B";
                        // New keys get FirstUsed from the interim map and LastUsed set to the
                        // backup version. Keys already present are skipped, since the update above
                        // has already handled them.
                        updateCount = PrepareSql(query, new SqlParameter("@V", DbType.Int64, backupVersion.Ticks), new SqlParameter("@B", DbType.Int32, 0)).ExecuteNonQuery();
                        Tracer.Info($"Inserted {updateCount} rows");
                        // The same backup version is written after each file, so it also records
                        // progress when a later file fails.
                        LastBackupVersionUtc = backupVersion;
                        tx.Commit();
                    }
                }
                RAII.Release();
            }
        }

        /// <summary>
        /// Derived classes provide per-block lookup and removal against their own schema.
        /// </summary>
        protected abstract void DeleteBlock(BlockInfo block);
        public abstract BlockInfo GetBlock(byte[] plaintextChecksum);
        public abstract IEnumerable<BlockInfo> GetAllBlocks(string orderByClause = null);
        /// <summary>
        /// Returns -1 if block does not exist.
        /// </summary>
        public abstract long GetFirstUsedIfExists(BlockInfo block);

        protected abstract override uint GetSchemaVersion();
        /// <summary>
        /// Must include exactly one item for the Lifespan table, or DeleteAllBlocks throws.
        /// </summary>
        protected abstract override DatabaseSchemaItem[] GetSchemaItems();
    }
}
