/*
 * Keeps a SQLite table per source file, named blockmap followed by the file id, with one row per
 * block keyed by the block's starting offset in that file. Each row holds the block's plaintext
 * checksum split into two integer columns, the PPF id and serialized address where the block's
 * data lives, and a FirstUsed tick value. A PPFId of 0 marks a blank block, either zero or
 * inactive, whose address records only its length; non-blank lengths are not stored and are
 * derived from the next row's offset or from the file size. Rows enter through InsertFile,
 * InsertBlock and InsertBlocks, and through MergeInterimDatabase, which replaces ranges of rows
 * with contiguous groups from an interim database inside one transaction per file. Every read
 * rebuilds BlockInfo objects through ConstructBlockSource. Temporary indexes on the checksum or
 * PPFId columns can be built before bulk lookups and have to be released afterwards.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Common.Utils;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Store.Databases.Blocks;
using Lannoto.Store.Utils;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Store.Databases
{
    /// <summary>
    /// Backup-specific database class, constructed of many dynamically created tables (for each related source file) to keep track of the processed blocks and their locations in the PPFs.
    /// </summary>
    public class MappingDatabase : BaseMappingDatabase, IMappingDatabaseConnection, IMappingDatabase
    {
        /// <summary>
        /// Group size handed to the interim database's ReadAllInContiguousGroups during a merge.
        /// Each group becomes one range delete plus one multi-row insert, so this caps that insert
        /// at 150 tuples, which is 900 parameters.
        /// </summary>
        private const int MergeInterimsMaxGroupSize = 150;

        /// <summary>
        /// Reported through GetSchemaVersion to the base class.
        /// </summary>
        private const int CurrentSchemaVersion = 3;

        /// <summary>
        /// Release handles collected by CreatePlaintextChecksumIndexes. They stay on the instance
        /// so that RemovePlaintextChecksumIndexes can drop the indexes later, and that method
        /// empties the list.
        /// </summary>
        private readonly IList<IReleasable> TemporaryIndexes;

        public MappingDatabase(string path)
            : base(path)
        {
            this.TemporaryIndexes = new List<IReleasable>();
        }

        public override long InsertFile(string originalFilename, long sourceSize, long? sourceFileId = null)
        {
            // The base class registers the file and supplies the id. The id is then used to name
            // the file's own table, so id 7 gets table blockmap7.
            long id = base.InsertFile(originalFilename, sourceSize, sourceFileId);

            try
            {
                // OffsetInSource is the primary key, so a file can have at most one row per
                // starting offset. The offset lookups, range deletes and ordered reads below all
                // rely on it.
                int rowsAffected = this.PrepareSql(
                    $"CREATE TABLE blockmap{id} (" +
                    "OffsetInSource INTEGER NOT NULL, PlaintextChecksum1 INTEGER NOT NULL, PlaintextChecksum2 INTEGER NOT NULL, PPFId INTEGER NOT NULL, BlockAddress VARBINARY NOT NULL, " +
                    "FirstUsed INTEGER NOT NULL DEFAULT 0, " +
                    "PRIMARY KEY (OffsetInSource))").ExecuteNonQuery();
                // Clears the command cache after the schema change, so later PrepareSql calls do
                // not reuse commands prepared before this table existed.
                this.ResetCommandCache();

                // Any count other than 1 is treated as a failure, and like every other exception
                // in this block it surfaces as AddingFileToTheBackupFailed.
                if (rowsAffected != 1)
                {
                    throw new InvalidOperationException($"CREATE TABLE returned {rowsAffected} instead of 1");
                }

                return id;
            }
            catch (Exception ex)
            {
                throw new StoreDatabaseException($"{nameof(StoreDatabaseException.AddingFileToTheBackupFailed)}", ex);
            }
        }

        /// <summary>
        /// Drops the file's blockmap table first, then lets the base class remove the file record.
        /// If the drop throws, the base call is never reached.
        /// </summary>
        public override void DeleteFile(long sourceFileId)
        {
            // Remove the source file's blocks table
            try
            {
                Tracer.Info($"Deleting blockmap {sourceFileId}", this, nameof(DeleteFile));
                this.PrepareSql($"DROP TABLE blockmap{sourceFileId}").ExecuteNonQuery();
                this.ResetCommandCache();
            }
            catch (Exception ex)
            {
                throw new StoreDatabaseException($"{nameof(StoreDatabaseException.MapDbDeleteFileFailed)}", ex);
            }

            base.DeleteFile(sourceFileId);
        }

        /// <summary>
        /// Creates an index on the plaintext checksum of each source file as a performance boost.
        /// </summary>
        public void CreatePlaintextChecksumIndexes()
        {
            Stopwatch sw = Stopwatch.StartNew();

            // Sort source files from left to right in descending order by size, to optimise joins in ReadBlockByChecksum
            IOrderedEnumerable<SourceFile> sourceFiles = this.GetSourceFiles().ToArray()
                .OrderByDescending(source => source.Size);

            int indexesCreated = 0;

            foreach (SourceFile sourceFile in sourceFiles)
            {
                // The id is formatted with the invariant culture, so table and index names never
                // pick up locale-specific digits.
                string indexFileId = sourceFile.Id.ToString(CultureInfo.InvariantCulture);

                string tableName = $"blockmap{indexFileId}";
                // For file 7 this gives index IDX_blockmap7_PC1 on table blockmap7, covering only
                // the first checksum half.
                string indexName = $"IDX_{tableName}_PC1";

                var itemToTest = new DatabaseSchemaItem(indexName, tableName, DatabaseSchemaItemType.Index,
                    $"CREATE INDEX {indexName} ON {tableName} (PlaintextChecksum1)");
                IReleasable index = null;

                bool alreadyExists;

                // Suppresses tracing from the existence probe while it runs, so a missing index is
                // not traced as a schema problem.
                using (new ScopedTraceSource(DefaultSources.Silent))
                {
                    alreadyExists = this.VerifySchemaItem(itemToTest);
                }

                // An index that is already present is not created again. Its release action still
                // drops it, so after RemovePlaintextChecksumIndexes no checksum index remains,
                // whether or not this call created it.
                if (alreadyExists)
                {
                    index = new ReleasableAction(() =>
                        {
                            Tracer.Info($"Dropping temporary index: {tableName}.{indexName}", this,
                                nameof(CreatePlaintextChecksumIndexes));

                            PrepareSql($"DROP INDEX {indexName}").ExecuteNonQuery();

                            Tracer.Info($"Dropped",
                                this,
                                nameof(CreatePlaintextChecksumIndexes));
                        });
                }
                else
                {
                    // indexesCreated counts only indexes built here. With 5 source files, 2 of
                    // which already have the index, the trace reports 3 indexes on 5 files.
                    index = this.CreateTemporaryIndex(indexName, tableName, "PlaintextChecksum1");
                    indexesCreated++;
                }

                // Each source file adds one handle to the shared list, whichever branch ran.
                TemporaryIndexes.Add(index);
            }

            sw.Stop();

            Tracer.Info(
                $"Created {indexesCreated} indexes on {sourceFiles.Count()} source files in {sw.Elapsed.FormatTimeSpanAsHumanReadable()}",
                this,
                nameof(CreatePlaintextChecksumIndexes));
        }

        /// <summary>
        /// Removes any indexes that were created on the plaintext checksum of each source file as a performance boost.
        /// </summary>
        public void RemovePlaintextChecksumIndexes()
        {
            int totalRemoved = 0;
            Stopwatch sw = Stopwatch.StartNew();

            // Releases the handles in creation order. totalRemoved counts handles, so it includes
            // indexes that existed before CreatePlaintextChecksumIndexes ran.
            foreach (IReleasable index in this.TemporaryIndexes)
            {
                index.Release();
                totalRemoved++;
            }

            // With the list cleared, a second call releases nothing and logs 0.
            this.TemporaryIndexes.Clear();

            sw.Stop();

            Tracer.Info($"Removed {totalRemoved} indexes in {sw.Elapsed.FormatTimeSpanAsHumanReadable()}", this,
                nameof(RemovePlaintextChecksumIndexes));
        }

        /// <summary>
        /// Writes a single row for a block. A blank block is stored with PPFId 0, the zero or
        /// inactive sentinel checksum, and a BlankBlockAddress that carries just its length.
        /// ConstructBlockSource relies on this layout to recognise and rebuild blank blocks.
        /// </summary>
        public override void InsertBlock(long fileId, BlockInfo block)
        {
            try
            {
                Tuple<long, long> checksum;
                int ppfId;
                BlockAddress blockAddress;

                if (block.IsBlank)
                {
                    checksum = block.IsZero ? ZeroBlockChecksum : InactiveBlockChecksum;
                    ppfId = 0;
                    blockAddress = new BlankBlockAddress(block.PlaintextLength);
                }
                else
                {
                    // The checksum is split into two long values so it fits two INTEGER columns.
                    // Converter.MergeChecksum reverses this when rows are read back.
                    checksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);
                    // The cast expects the shared block's location to be a PPFBlockLocation. Any
                    // other type throws InvalidCastException, which the catch below wraps.
                    PPFBlockLocation location = (PPFBlockLocation) block.SharedBlock.Location;
                    ppfId = location.PPFId;
                    blockAddress = location.Address;
                }

                // Insert into the table for this source file
                int rowsAffected = PrepareSql(
                    $"INSERT INTO blockmap{fileId} (" +
                    "OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed) " +
                    "VALUES (@O, @P, @Q, @PI, @BA, @F)",
                        new SQLiteParameter("@O", DbType.Int64) { Value = block.OffsetInSource },
                        new SQLiteParameter("@P", DbType.Int64) { Value = checksum.Item1 },
                        new SQLiteParameter("@Q", DbType.Int64) { Value = checksum.Item2 },
                        new SQLiteParameter("@PI", DbType.Int32) { Value = ppfId },
                        new SQLiteParameter("@BA", DbType.Binary) { Value = BlockAddressSerializer.Serialize(blockAddress) },
                        new SQLiteParameter("@F", DbType.Int64) { Value = block.SharedBlock.FirstUsed }).ExecuteNonQuery();
                // A duplicate offset breaks the primary key and makes SQLite throw, so it also
                // ends in TrackingBlockInBackupDatabaseFailed.
                if (rowsAffected != 1)
                {
                    throw new InvalidOperationException($"INSERT affected {rowsAffected} rows instead of 1");
                }
            }
            catch (Exception ex)
            {
                throw new StoreDatabaseException($"{nameof(StoreDatabaseException.TrackingBlockInBackupDatabaseFailed)}",
                    ex);
            }
        }

        public void InsertBlocks(long fileId, IEnumerable<BlockInfo> blocks)
        {
            try
            {
                StringBuilder insertData = new StringBuilder();
                List<SQLiteParameter> parameters = new List<SQLiteParameter>();

                int count = 0;
                // Blank and non-blank blocks are mapped exactly as in InsertBlock, so rows from
                // both paths read back the same way.
                foreach (BlockInfo block in blocks)
                {
                    Tuple<long, long> checksum;
                    int ppfId;
                    BlockAddress blockAddress;

                    if (block.IsBlank)
                    {
                        checksum = block.IsZero ? ZeroBlockChecksum : InactiveBlockChecksum;
                        ppfId = 0;
                        blockAddress = new BlankBlockAddress(block.PlaintextLength);
                    }
                    else
                    {
                        checksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);
                        PPFBlockLocation location = (PPFBlockLocation)block.SharedBlock.Location;
                        ppfId = location.PPFId;
                        blockAddress = location.Address;
                    }

                    SQLiteParameter pOffsetInSource = new SQLiteParameter($"@O{count}", DbType.Int64) { Value = block.OffsetInSource };
                    SQLiteParameter pPlaintextChecksum1 = new SQLiteParameter($"@P{count}", DbType.Int64) { Value = checksum.Item1 };
                    SQLiteParameter pPlaintextChecksum2 = new SQLiteParameter($"@Q{count}", DbType.Int64) { Value = checksum.Item2 };
                    SQLiteParameter pPPFId = new SQLiteParameter($"@PI{count}", DbType.Int32) { Value = ppfId };
                    SQLiteParameter pBlockAddress = new SQLiteParameter($"@BA{count}", DbType.Binary) { Value = BlockAddressSerializer.Serialize(blockAddress) };
                    SQLiteParameter pFirstUsed = new SQLiteParameter($"@F{count}", DbType.Int64) { Value = block.SharedBlock.FirstUsed };

                    // A separator goes before every tuple except the first. parameters is empty
                    // only before the first block has been added.
                    if (parameters.Count > 0)
                    {
                        insertData.Append(",\r\n");
                    }

                    insertData.Append($"({pOffsetInSource.ParameterName}, {pPlaintextChecksum1.ParameterName}, {pPlaintextChecksum2.ParameterName}, {pPPFId.ParameterName}, {pBlockAddress.ParameterName}, {pFirstUsed.ParameterName})");

                    parameters.Add(pOffsetInSource);
                    parameters.Add(pPlaintextChecksum1);
                    parameters.Add(pPlaintextChecksum2);
                    parameters.Add(pPPFId);
                    parameters.Add(pBlockAddress);
                    parameters.Add(pFirstUsed);

                    count++;
                }

                // The blocks go in as one statement, so a primary-key clash on any tuple aborts
                // the whole insert and no row from this call is kept.
                if (count > 0)
                {
                    // Insert into the table for this source file
                    int rowsAffected = PrepareSql(
                        $"INSERT INTO blockmap{fileId} (" +
                        "OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed) " +
                        "VALUES " +
                        insertData,
                        parameters).ExecuteNonQuery();
                    // The affected-row count must equal the number of tuples built; anything else
                    // is rethrown as MapDbInsertBlocksFailed.
                    if (rowsAffected != count)
                    {
                        throw new InvalidOperationException($"INSERT affected {rowsAffected} rows instead of {count}");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new StoreDatabaseException($"{nameof(StoreDatabaseException.MapDbInsertBlocksFailed)}",
                    ex);
            }
        }

        /// <summary>
        /// Yields every row in ascending offset order, which ReadAllWithLength needs to derive
        /// lengths. As an iterator, it runs the query on first MoveNext and keeps the reader open
        /// until enumeration finishes or is disposed. SourceFileId stays at its default, and
        /// non-blank lengths are not filled in.
        /// </summary>
        public IEnumerable<BlockInfo> ReadAll(long fileId)
        {
            SQLiteCommand command = PrepareSql("SELECT OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed FROM blockmap" + fileId.ToString(CultureInfo.InvariantCulture) + " ORDER BY OffsetInSource");
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    BlockInfo block = ConstructBlockSource(reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(0),
                        reader.GetInt32(3), reader.GetFieldValue<byte[]>(4), reader.GetInt64(5));
                    yield return block;
                }
            }
        }

        /// <summary>
        /// PPFId 0 marks blank rows, so they are left out. With no ORDER BY, rows come in whatever
        /// order SQLite returns them.
        /// </summary>
        public IEnumerable<BlockInfo> ReadAllNonBlank(long fileId)
        {
            SQLiteCommand command = PrepareSql("SELECT OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed FROM blockmap" + fileId.ToString(CultureInfo.InvariantCulture) + " " +
                "WHERE PPFId != 0");
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    BlockInfo block = ConstructBlockSource(reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(0),
                        reader.GetInt32(3), reader.GetFieldValue<byte[]>(4), reader.GetInt64(5));
                    yield return block;
                }
            }
        }

        public IEnumerable<BlockInfo> ReadAllFirstUsed(long fileId, DateTime firstUsed)
        {
            // The FirstUsed ticks are written into the SQL text as an invariant-culture integer
            // rather than bound as a parameter. Blank rows are excluded.
            SQLiteCommand command = PrepareSql("SELECT OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed " +
                                               $"FROM blockmap{fileId} " +
                                               "WHERE FirstUsed = " + firstUsed.Ticks.ToString(CultureInfo.InvariantCulture) + " " +
                                               "AND PPFId != 0");
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    BlockInfo block = ConstructBlockSource(reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(0),
                        reader.GetInt32(3), reader.GetFieldValue<byte[]>(4), reader.GetInt64(5));
                    yield return block;
                }
            }
        }

        /// <summary>
        /// Returns non-blank rows whose FirstUsed differs from the given version. Each one is
        /// stamped with lastUsed's ticks before it is yielded.
        /// </summary>
        public IEnumerable<BlockInfo> ReadAllFirstUsedNotEqualToVersion(long fileId, DateTime firstUsed, DateTime lastUsed)
        {
            SQLiteCommand command = PrepareSql("SELECT OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed " +
                                               $"FROM blockmap{fileId}" +
                                               " WHERE FirstUsed != " + firstUsed.Ticks.ToString(CultureInfo.InvariantCulture) +
                                               " AND PPFId != 0");
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var block = ConstructBlockSource(reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(0),
                        reader.GetInt32(3), reader.GetFieldValue<byte[]>(4), reader.GetInt64(5));
                    block.LastUsed = lastUsed.Ticks;
                    yield return block;
                }
            }
        }

        public BlockInfo ReadBlock(long fileId, long offsetInSource, bool throwIfNotFound = true)
        {
            try
            {
                // The match is on the primary key, so the query returns zero or one row.
                SQLiteCommand command = PrepareSql("SELECT OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed " +
                                                   $"FROM blockmap{fileId} " +
                                                   "WHERE OffsetInSource = @O",
                        new SqlParameter("@O", DbType.Int64, offsetInSource));
                BlockInfo foundBlock = null;
                using (SQLiteDataReader readerBlockMap = command.ExecuteReader())
                {
                    // foundBlock ends up holding the last row read, and there is at most one; with
                    // no row it stays null.
                    if (readerBlockMap.HasRows)
                    {
                        while (readerBlockMap.Read())
                        {
                            foundBlock = ConstructBlockSource(readerBlockMap.GetInt64(1), readerBlockMap.GetInt64(2),
                                readerBlockMap.GetInt64(0), readerBlockMap.GetInt32(3),
                                readerBlockMap.GetFieldValue<byte[]>(4), readerBlockMap.GetInt64(5));
                        }
                    }
                }

                // A missing row with throwIfNotFound set throws InvalidOperationException, which
                // the catch below turns into ReadingBlockMetadataFailed. MergeInterimDatabase uses
                // this throwing form as a boundary probe; with the flag cleared, the method
                // returns null instead.
                if (throwIfNotFound && foundBlock == null)
                {
                    string error = $"Unable to find block for file ID {fileId} and offset {offsetInSource}";
                    Tracer.Info(error, this);
                    throw new InvalidOperationException(error);
                }

                return foundBlock;
            }
            catch (Exception ex)
            {
                throw new StoreDatabaseException($"{nameof(StoreDatabaseException.ReadingBlockMetadataFailed)}", ex);
            }
        }

        /// <summary>
        /// A block's end is the start of the next row, or the file size for the last block. With
        /// rows 0, 4096 and 8192 in a 10000-byte file, offset 4096 gives 8192 and offset 8192 gives
        /// 10000. Ids of 0 or below are rejected.
        /// </summary>
        private long GetNextOffset(int sourceFileId, long offsetInSource)
        {
            if (sourceFileId <= 0)
            {
                throw new ArgumentException("Invalid source file ID", nameof(sourceFileId));
            }

            // This command comes from CreateCommand and is disposed here, unlike the PrepareSql
            // commands elsewhere.
            using (var cmd = CreateCommand(
                "SELECT OffsetInSource FROM blockmap" + sourceFileId.ToString(CultureInfo.InvariantCulture) +
                " WHERE OffsetInSource > @O ORDER BY OffsetInSource LIMIT 1",
                new SqlParameter("@O", DbType.Int64, offsetInSource)))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.GetInt64(0);
                    }
                }
            }

            // The selected offset is the last in the block map, so return the source file's size
            return GetSourceFiles().First(sf => sf.Id == sourceFileId).Size;
        }

        /// <summary>
        /// The length is the next offset minus this offset. A difference above int.MaxValue makes
        /// the checked cast throw OverflowException. The block must carry a positive SourceFileId,
        /// which FindBlockCoveringOffset and ReadAllByChecksum set and ReadAll does not.
        /// </summary>
        public void PopulateBlockLength(BlockInfo block)
        {
            long nextOffsetInSource = GetNextOffset(block.SourceFileId, block.OffsetInSource);

            block.PlaintextLength = checked((int)(nextOffsetInSource - block.OffsetInSource));
        }

        /// <summary>
        /// Searches every source file's table for rows with this checksum and tags each result with
        /// the file it came from. Without the checksum index, each query scans its whole table.
        /// </summary>
        public IEnumerable<BlockInfo> ReadAllByChecksum(byte[] plainChecksum)
        {
            var checksum = Converter.SplitChecksum(plainChecksum);
            foreach (SourceFile file in GetSourceFiles())
            {
                SQLiteCommand command = PrepareSql(
                    "SELECT OffsetInSource, PPFId, BlockAddress, FirstUsed " +
                    $"FROM blockmap{file.Id.ToString(CultureInfo.InvariantCulture)} " +
                    "WHERE PlaintextChecksum1 = @P1 AND PlaintextChecksum2 = @P2",
                    new SQLiteParameter("@P1", DbType.Int64) { Value = checksum.Item1 },
                    new SQLiteParameter("@P2", DbType.Int64) { Value = checksum.Item2 });
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        BlockInfo block = ConstructBlockSource(
                            checksum.Item1,
                            checksum.Item2,
                            reader.GetInt64(0),
                            reader.GetInt32(1),
                            reader.GetFieldValue<byte[]>(2),
                            reader.GetInt64(3),
                            (int) file.Id);
                        yield return block;
                    }
                }
            }
        }

        /// <summary>
        /// Checks the files in the caller's order and stops at the first match, so that order
        /// decides which file supplies the location. On a hit it overwrites the block's FirstUsed
        /// and Location in place and returns true. With no hit the block is left unchanged and
        /// false is returned.
        /// </summary>
        public bool ReadBlockByChecksum(BlockInfo block, IList<SourceFile> sortedSourceFiles)
        {
            var checksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);
            foreach (var file in sortedSourceFiles)
            {
                using (var freader = PrepareSql(
                    "SELECT PPFId, BlockAddress, FirstUsed " +
                    $"FROM blockmap{file.Id.ToString(CultureInfo.InvariantCulture)} " +
                    "WHERE PlaintextChecksum1 = @P1 AND PlaintextChecksum2 = @P2 LIMIT 1",
                    new SQLiteParameter("@P1", DbType.Int64) { Value = checksum.Item1 },
                    new SQLiteParameter("@P2", DbType.Int64) { Value = checksum.Item2 }).ExecuteReader())
                {

                    if (freader.Read())
                    {
                        block.SharedBlock.FirstUsed = freader.GetInt64(2);
                        block.SharedBlock.Location = ConstructBlockLocation(block.SharedBlock.PlaintextChecksum,
                            freader.GetInt32(0), freader.GetFieldValue<byte[]>(1));
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Works like CreatePlaintextChecksumIndexes, but the handles are kept locally and returned
        /// as one releasable. The caller must release it to drop the indexes, including ones that
        /// existed before this call.
        /// </summary>
        public IReleasable CreatePPFIdIndexes()
        {
            Stopwatch sw = Stopwatch.StartNew();

            SourceFile[] sourceFiles = this.GetSourceFiles().ToArray();

            // Counts only indexes built by this call, for the trace line below.
            int indexesCreated = 0;

            List<IReleasable> indexes = new List<IReleasable>();

            foreach (SourceFile sourceFile in this.GetSourceFiles())
            {
                string indexFileId = sourceFile.Id.ToString(CultureInfo.InvariantCulture);

                string tableName = $"blockmap{indexFileId}";
                string indexName = $"IDX_{tableName}_PPFId";

                var itemToTest = new DatabaseSchemaItem(indexName, tableName, DatabaseSchemaItemType.Index, $"CREATE INDEX {indexName} ON {tableName} (PPFId)");
                bool alreadyExists;

                using (new ScopedTraceSource(DefaultSources.Silent))
                {
                    alreadyExists = this.VerifySchemaItem(itemToTest);
                }

                IReleasable index;
                if (alreadyExists)
                {
                    index = new ReleasableAction(() =>
                    {
                        Tracer.Info($"Dropping temporary index: {tableName}.{indexName}", this,
                            nameof(CreatePPFIdIndexes));

                        PrepareSql($"DROP INDEX {indexName}").ExecuteNonQuery();

                        Tracer.Info("Dropped",
                            this,
                            nameof(CreatePPFIdIndexes));
                    });
                }
                else
                {
                    index = this.CreateTemporaryIndex(indexName, tableName, "PPFId");
                    indexesCreated++;
                }

                indexes.Add(index);
            }

            sw.Stop();

            Tracer.Info(
                $"Created {indexesCreated} indexes on {sourceFiles.Count()} source files in {sw.Elapsed.FormatTimeSpanAsHumanReadable()}",
                this,
                nameof(CreatePPFIdIndexes));

            // Releasing the returned action drops every PPFId index recorded in the loop, in
            // creation order.
            return new ReleasableAction(
                () =>
                {
                    Tracer.Info("Dropping PPFId indexes", this, nameof(CreatePPFIdIndexes));
                    foreach (IReleasable index in indexes)
                    {
                        index.Release();
                    }
                });
        }

        /// <summary>
        /// Yields every row, across all source files, that points at the same stored block as
        /// blockInfo: the same checksum, PPF id and serialized address.
        /// </summary>
        public IEnumerable<BlockInfo> ReadAllBlocksByCoreInfo(BlockInfo blockInfo)
        {
            foreach (var file in GetSourceFiles())
            {
                foreach (var block in ReadAllBlocksByChecksum(blockInfo, file.Id))
                    yield return block;
            }
        }

        IEnumerable<BlockInfo> ReadAllBlocksByChecksum(BlockInfo block, long fileId)
        {
            // The location must be a PPFBlockLocation, so a blank block here ends in
            // InvalidCastException.
            PPFBlockLocation blockLocation = (PPFBlockLocation)block.SharedBlock.Location;
            Tuple<long, long> checksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);
            // The address is compared as serialized bytes, so a match needs byte-identical
            // serialization. The same bytes are reused to build each result.
            byte[] blockAddressSerialized = BlockAddressSerializer.Serialize(blockLocation.Address);
            SQLiteCommand command = PrepareSql(
                "SELECT OffsetInSource, FirstUsed " +
                $"FROM blockmap{fileId} " +
                "WHERE PlaintextChecksum1 = @P1 AND PlaintextChecksum2 = @P2 AND PPFId = @ID AND BlockAddress = @BA",
                new SQLiteParameter("@P1", DbType.Int64) { Value = checksum.Item1 },
                new SQLiteParameter("@P2", DbType.Int64) { Value = checksum.Item2 },
                new SQLiteParameter("@ID", DbType.Int64) { Value = blockLocation.PPFId },
                new SQLiteParameter("@BA", DbType.Binary) { Value = blockAddressSerialized });
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Results are tagged with the queried block's PPF id and address because the
                    // query matched on them. SourceFileId is left at its default.
                    yield return ConstructBlockSource(
                        checksum.Item1,
                        checksum.Item2,
                        reader.GetInt64(0),
                        blockLocation.PPFId,
                        blockAddressSerialized,
                        reader.GetInt64(1));
                }
            }
        }

        /// <summary>
        /// Yields every row in one file that references the PPF, including several rows that share
        /// one stored block. A ppfId of 0 would select blank rows.
        /// </summary>
        public IEnumerable<BlockInfo> FindBlocksByPPFId(long fileId, int ppfId)
        {
            SQLiteCommand command = PrepareSql(
                "SELECT OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, BlockAddress, FirstUsed " +
                $"FROM blockmap{fileId} " +
                "WHERE PPFId = @P",
                new SQLiteParameter("@P", DbType.Int32) { Value = ppfId });

            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    BlockInfo block = ConstructBlockSource(reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(0),
                        ppfId, reader.GetFieldValue<byte[]>(3), reader.GetInt64(4));

                    yield return block;
                }
            }
        }

        public IEnumerable<BlockShared> FindDistinctSharedBlocksByPPFId(long fileId, int ppfId)
        {
            // DISTINCT collapses rows with the same checksum and address, so a stored block
            // referenced at many offsets comes back once per file.
            SQLiteCommand command = PrepareSql(
                "SELECT DISTINCT PlaintextChecksum1, PlaintextChecksum2, BlockAddress " +
                $"FROM blockmap{fileId} " +
                "WHERE PPFId = @P",
                new SQLiteParameter("@P", DbType.Int32) { Value = ppfId });

            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var plainChecksum = Converter.MergeChecksum(reader.GetInt64(0), reader.GetInt64(1));
                    yield return new BlockShared()
                        {
                            PlaintextChecksum = plainChecksum,
                            Location = new PPFBlockLocation()
                                {
                                    Address = BlockAddressSerializer.Deserialize(reader.GetFieldValue<byte[]>(2)),
                                    PPFId = ppfId,
                                    PlaintextChecksum = plainChecksum
                                }
                        };
                }
            }
        }

        /// <summary>
        /// LIMIT 1 lets SQLite stop at the first match. The result is true when the file references
        /// the PPF at least once.
        /// </summary>
        public bool CheckPPFUsage(long fileId, int ppfId)
        {
            using (SQLiteDataReader reader = PrepareSql(
                "SELECT 1 " +
                $"FROM blockmap{fileId} " +
                "WHERE PPFId = @P LIMIT 1",
                new SQLiteParameter("@P", DbType.Int32) { Value = ppfId }).ExecuteReader())
            {
                return reader.Read();
            }
        }

        /// <summary>
        /// Traces the detail as an error when one is given, then throws FormatException. Inside
        /// ConstructBlockSource, that exception is caught and rethrown as FileIsCorrupted.
        /// </summary>
        void ThrowFormatException(string message, object detail, [CallerMemberName] string memberName = null)
        {
            if (detail != null)
            {
                Tracer.Error(message, detail, this, memberName);
            }

            throw new System.FormatException(message);
        }

        /// <summary>
        /// Rebuilds a BlockInfo from stored columns. With ppfId 0 the row is blank: the zero
        /// sentinel gets ZeroBlockPayload, the inactive sentinel gets no payload, and any other
        /// checksum is rejected. The length then comes from the BlankBlockAddress and must be
        /// positive. Otherwise the checksum halves are merged and a PPF location is built, with the
        /// length left unset. Every failure is traced with the inputs and surfaces as
        /// FileIsCorrupted with this database's path.
        /// </summary>
        BlockInfo ConstructBlockSource(long checksumPart1, long checksumPart2, long offsetInSourceFile, int ppfId, byte[] blockAddress, long firstUsed, int sourceFileId = 0)
        {
            BlockInfo block = null;
            try
            {
                block = new BlockInfo()
                {
                    OffsetInSource = offsetInSourceFile,
                    SharedBlock = { FirstUsed = firstUsed },
                    SourceFileId = sourceFileId
                };
                if (ppfId == 0)
                {
                    // Blank blocks
                    if (checksumPart1 == ZeroBlockChecksum.Item1 && checksumPart2 == ZeroBlockChecksum.Item2)
                    {
                        block.Payload = BlockInfo.ZeroBlockPayload;
                    }
                    else if (checksumPart1 != InactiveBlockChecksum.Item1 || checksumPart2 != InactiveBlockChecksum.Item2)
                    {
                        ThrowFormatException("Invalid checksum for blank block", block);
                    }

                    // If the stored address does not deserialize to a BlankBlockAddress, the cast
                    // throws and the row is reported as corrupted.
                    BlankBlockAddress blankBlockAddress = (BlankBlockAddress) BlockAddressSerializer.Deserialize(blockAddress);
                    block.PlaintextLength = blankBlockAddress.BlockLength;
                    if (block.PlaintextLength <= 0)
                    {
                        ThrowFormatException("Invalid block length", block);
                    }
                }
                else
                {
                    // Non-blank blocks
                    block.SharedBlock.PlaintextChecksum = Converter.MergeChecksum(checksumPart1, checksumPart2);
                    block.SharedBlock.Location = ConstructBlockLocation(block.SharedBlock.PlaintextChecksum, ppfId,
                        blockAddress);
                }
            }
            catch (Exception ex)
            {
                Tracer.Fatal("Failed to construct block",
                    new Dictionary<string, object>
                    {
                        {
                            "Parameters", new Dictionary<string, object>
                            {
                                { "Checksum1", checksumPart1 },
                                { "Checksum2", checksumPart2 },
                                { "OffsetInSourceFile", offsetInSourceFile },
                                { "PPFID", ppfId },
                                { "BlockAddress", blockAddress },
                                { "FirstUsed", firstUsed }
                            }
                        },
                        { "Block", block }
                    }, ex, this);
                throw new StoreDatabaseException($"{nameof(StoreDatabaseException.FileIsCorrupted)}", ex, Path);
            }

            return block;
        }

        /// <summary>
        /// Looks one row ahead. Each block's length is the next row's offset minus its own, and the
        /// last block's is fileSize minus its offset. Blank blocks already carry a length from
        /// their address, so that length is checked against the gap instead of being assigned.
        /// Example with a 8192-byte file: rows at 0 (non-blank) and 4096 (blank, length 4096) give
        /// 4096 to the first row, and the second passes because 8192 − 4096 = 4096.
        /// </summary>
        public IEnumerable<BlockInfo> ReadAllWithLength(long fileId, long fileSize)
        {
            BlockInfo currentBlock = null;
            foreach (BlockInfo blockSource in ReadAll(fileId))
            {
                if (currentBlock != null)
                {
                    if (currentBlock.IsBlank)
                    {
                        if (currentBlock.PlaintextLength != checked((int)(blockSource.OffsetInSource - currentBlock.OffsetInSource)))
                        {
                            // This should never happen
                            ThrowFormatException($"Blank block expected length is {checked((int)(blockSource.OffsetInSource - currentBlock.OffsetInSource))}", currentBlock);
                        }
                    }
                    else
                    {
                        currentBlock.PlaintextLength =
                            checked((int)(blockSource.OffsetInSource - currentBlock.OffsetInSource));
                    }

                    // A length of zero or less means two rows share an offset gap of nothing or
                    // the order is broken, so enumeration stops with FormatException.
                    if (currentBlock.PlaintextLength <= 0)
                    {
                        ThrowFormatException("Invalid block length", currentBlock);
                    }

                    yield return currentBlock;
                }

                currentBlock = blockSource;
            }

            // After the loop, currentBlock holds the final row; for an empty table it is null and
            // nothing more is yielded.
            if (currentBlock != null)
            {
                if (currentBlock.IsBlank)
                {
                    if (currentBlock.PlaintextLength != checked((int)(fileSize - currentBlock.OffsetInSource)))
                    {
                        // This should never happen
                        ThrowFormatException($"Blank block expected length is {checked((int)(fileSize - currentBlock.OffsetInSource))}", currentBlock);
                    }
                }
                else
                {
                    // The last block runs to fileSize, so a fileSize smaller than its offset gives
                    // a non-positive length and the check below throws.
                    currentBlock.PlaintextLength = checked((int) (fileSize - currentBlock.OffsetInSource));
                }

                if (currentBlock.PlaintextLength <= 0)
                {
                    ThrowFormatException("Invalid block length", currentBlock);
                }

                yield return currentBlock;
            }
        }

        /// <summary>
        /// Deletes the rows in the half-open range [start, end) and returns how many went. With
        /// start 4096 and end 8192, a row at 4096 is deleted and a row at 8192 is kept.
        /// </summary>
        int DeleteBlocksInInterval(long fileId, long startOffsetInSource, long endOffsetInSource)
        {
            try
            {
                return this.PrepareSql($"DELETE FROM blockmap{fileId} " +
                                       $"WHERE @S <= OffsetInSource AND OffsetInSource < @E",
                    new SqlParameter("@S", DbType.Int64, startOffsetInSource),
                    new SqlParameter("@E", DbType.Int64, endOffsetInSource)).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Tracer.Fatal(
                    $"Failed deleting blocks: source file={fileId}, start offset={startOffsetInSource}, end offset={endOffsetInSource}",
                    ex, this);
                throw new StoreDatabaseException($"{nameof(StoreDatabaseException.MapDbDeleteIntervalFailed)}", ex);
            }
        }

        internal IEnumerable<BlockInfo> ReadBlocksFromOffset(long fileId, long offsetInSource, int limit = 0)
        {
            var sqlBuilder = "SELECT OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed " +
                             $"FROM blockmap{fileId} " +
                             "WHERE OffsetInSource >= @O ORDER BY OffsetInSource";
            // A limit of 0 or less means no LIMIT clause. A positive limit is appended as integer
            // text.
            if (limit > 0)
            {
                sqlBuilder += " LIMIT " + limit;
            }
            SQLiteCommand command = this.PrepareSql(sqlBuilder, new SqlParameter("@O", DbType.Int64, offsetInSource));
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    BlockInfo block = ConstructBlockSource(reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(0),
                        reader.GetInt32(3), reader.GetFieldValue<byte[]>(4), reader.GetInt64(5));

                    yield return block;
                }
            }
        }

        public BlockInfo ReadBlockFromOffset(long fileId, long offsetInSource)
        {
            // Returns the first row starting at or after the offset, or null when there is none.
            return ReadBlocksFromOffset(fileId, offsetInSource, 1).FirstOrDefault();
        }

        /// <summary>
        /// Takes the last row starting at or before the offset, which is the block containing it.
        /// With rows 0, 4096 and 8192, offset 5000 gives the row at 4096. An offset before the
        /// first row returns null, and one past the file's end still returns the last row, so the
        /// overload below checks the size.
        /// </summary>
        public BlockInfo FindBlockCoveringOffset(long fileId, long offsetInSource)
        {
            SQLiteCommand command = this.PrepareSql("SELECT OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed " +
                                                   $"FROM blockmap{fileId} " +
                                                   "WHERE OffsetInSource <= @O ORDER BY OffsetInSource DESC LIMIT 1",
                new SqlParameter("@O", DbType.Int64, offsetInSource));
            BlockInfo block = null;
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    block = ConstructBlockSource(reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(0),
                        reader.GetInt32(3), reader.GetFieldValue<byte[]>(4), reader.GetInt64(5), (int)fileId);
                }
            }

            return block;
        }

        public BlockInfo FindBlockCoveringOffset(long fileId, long offsetInSource, long fileSize)
        {
            // Offsets at or beyond the end of the file have no covering block.
            if (offsetInSource >= fileSize)
            {
                return null;
            }
            else
            {
                return this.FindBlockCoveringOffset(fileId, offsetInSource);
            }
        }

        /// <summary>
        /// Yields the block covering the offset, then every later block in order. Out-of-range
        /// offsets, or no covering row, yield nothing.
        /// </summary>
        public IEnumerable<BlockInfo> GetBlocksStartingFromCoveredOffsetWithLength(long fileId, long fileSize, long offsetInSource)
        {
            if (offsetInSource >= 0 && offsetInSource < fileSize)
            {
                var firstBlock = this.FindBlockCoveringOffset(fileId, offsetInSource);
                if (firstBlock != null)
                {
                    yield return firstBlock;
                    // Starting the scan one past the covering block's offset skips that block,
                    // since offsets are integers. The yielded blocks have no derived lengths.
                    foreach (var block in this.ReadBlocksFromOffset(fileId, firstBlock.OffsetInSource + 1))
                    {
                        yield return block;
                    }
                }
            }
        }

        /// <summary>
        /// Producer for a checksum queue. It lists the non-blank checksum pairs of each source file
        /// whose name is in the parameter list, compared ignoring case, and enqueues them in
        /// batches of BatchSize. With BatchSize 1000 and 2500 rows, that gives batches of 1000,
        /// 1000 and 500. The queue is closed once all files are done, or closed with the exception
        /// and rethrown on failure, so the consumer sees an end either way.
        /// </summary>
        public void QueueAllBlockChecksums(QueueAllBlockChecksumsParameters param)
        {
            // Open and close in one command to queue items faster and to avoid deadlocks
            try
            {
                foreach (var sourceFile in this.GetSourceFiles())
                {
                    if (param.SourceFileNames.Contains(sourceFile.Filename, StringComparer.OrdinalIgnoreCase))
                    {
                        Tracer.Info($"Listing blocks of {sourceFile.Id}: {sourceFile.Filename}", this,
                            nameof(QueueAllBlockChecksums));
                        SQLiteCommand cmd = this.PrepareSql(
                            $"SELECT PlaintextChecksum1, PlaintextChecksum2 FROM blockmap{sourceFile.Id} WHERE PPFId != 0");
                        // TotalBlocksRead accumulates across files, so the before-value gives the
                        // per-file count in the trace below.
                        int totalCountBefore = param.TotalBlocksRead;

                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            IList<long[]> batch = param.CreateBatch();

                            while (reader.Read())
                            {
                                param.TotalBlocksRead++;
                                batch.Add(new[] { reader.GetInt64(0), reader.GetInt64(1) });

                                if (batch.Count >= param.BatchSize)
                                {
                                    // With an infinite deadline, Enqueue waits as long as needed
                                    // for room, so a slow consumer holds this loop and its open
                                    // reader.
                                    param.ChecksumBatchQueue.Enqueue(batch, Deadline.Infinite);
                                    // A fresh batch is started so the enqueued list is not
                                    // modified after handing it over.
                                    batch = param.CreateBatch();
                                }
                            }

                            // The trailing partial batch is sent only if non-empty, so a file with
                            // no rows enqueues nothing.
                            if (batch.Any())
                            {
                                param.ChecksumBatchQueue.Enqueue(batch, Deadline.Infinite);
                            }
                        }

                        Tracer.Info(
                            $"Added {param.TotalBlocksRead - totalCountBefore} blocks (total {param.TotalBlocksRead})",
                            this, nameof(QueueAllBlockChecksums));
                    }
                    else
                    {
                        Tracer.Info($"Skipping {sourceFile.Id}: {sourceFile.Filename}", this,
                            nameof(QueueAllBlockChecksums));
                    }
                }

                // Signal that there are no more checksums
                param.ChecksumBatchQueue.Close(null);
                Tracer.Info("Done listing blocks", this, nameof(QueueAllBlockChecksums));
            }
            catch (Exception ex)
            {
                Tracer.Fatal("Failed enqueuing", ex, this, nameof(QueueAllBlockChecksums));
                param.ChecksumBatchQueue.Close(ex);
                throw;
            }
        }
        /// <summary>
        /// Attaches the next mapping database and yields this database's non-blank rows whose
        /// checksum, PPF id and address appear in none of its tables. Each result is stamped with
        /// this backup's version as LastUsed. The work is lazy: the attachment stays open while the
        /// caller enumerates, and disposing the enumerator early leaves the using block.
        /// Cancellation is checked once per source file.
        /// </summary>
        public IEnumerable<BlockInfo> GetBlocksNoLongerInUse(MappingDatabase NextMapping, CancellationToken cancellationToken)
        {
            var backupVersion = GetBackupVersion().Ticks;

            // Own tables are qualified with the connection's database name so they cannot be
            // confused with the attached tables under NEXTMAPPING.
            var DatabaseName = DbConnection.Database;
            var attachName = "NEXTMAPPING";

            var traceInterval = TimeSpan.FromSeconds(10);

            Tracer.Info($"Finding blocks which are in {Path} but not in {NextMapping.Path}", this, nameof(GetBlocksNoLongerInUse));

            using (IReleasable attach = this.AttachDatabase(NextMapping.Path, attachName))
            {
                // Progress is traced at most every 10 seconds while rows stream out, and once
                // after each file.
                Deadline traceDeadline = new Deadline(traceInterval);
                long total = 0;

                Tracer.Info("Attached mapping database", this, nameof(GetBlocksNoLongerInUse));

                SourceFile[] sourceFiles = GetSourceFiles().ToArray();
                SourceFile[] sourceFilesNext = NextMapping.GetSourceFiles().ToArray();

                Tracer.Info($"Number of source files {sourceFiles.Count()};" +
                    $" Number of source files in the next mapping {sourceFilesNext.Count()}", this, nameof(GetBlocksNoLongerInUse));

                foreach (var sourceFile in sourceFiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    string fileId = sourceFile.Id.ToString(CultureInfo.InvariantCulture);
                    Tracer.Info("Processing source file with id : " + fileId, this, nameof(GetBlocksNoLongerInUse));

                    string tableName = $"{DatabaseName}.blockmap{fileId}";

                    StringBuilder queryBuilder = new StringBuilder($"SELECT {tableName}.PPFId, {tableName}.BlockAddress, {tableName}.PlaintextChecksum1, {tableName}.PlaintextChecksum2, {tableName}.FirstUsed " +
                        $"FROM {tableName} " +
                        $"WHERE {tableName}.PPFId != 0");

                    // Adds one NOT EXISTS clause per table in the next mapping. If that mapping
                    // has no source files, no clause is added and every non-blank row here is
                    // returned.
                    foreach (var sourceFileNext in sourceFilesNext)
                    {
                        string nextFileId = attachName + ".blockmap" + sourceFileNext.Id.ToString(CultureInfo.InvariantCulture);
                        queryBuilder.Append(
                            $" AND NOT EXISTS ( SELECT 1 FROM {nextFileId}" +
                               $" WHERE {tableName}.PlaintextChecksum1 = {nextFileId}.PlaintextChecksum1" +
                               $" AND {tableName}.PlaintextChecksum2 = {nextFileId}.PlaintextChecksum2" +
                               $" AND {tableName}.PPFId = {nextFileId}.PPFId" +
                               $" AND {tableName}.BlockAddress = {nextFileId}.BlockAddress)");
                    }

                    SQLiteCommand command = PrepareSql(queryBuilder.ToString());

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // OffsetInSource is not selected, so 0 is passed. The results identify
                            // stored blocks, not positions in a file.
                            var block = ConstructBlockSource(reader.GetInt64(2), reader.GetInt64(3), 0, reader.GetInt32(0),
                                                             reader.GetFieldValue<byte[]>(1), reader.GetInt64(4));
                            block.LastUsed = backupVersion;
                            yield return block;

                            total++;

                            if (traceDeadline.Expired)
                            {
                                Tracer.Info($"Processed {total} blocks so far", this, nameof(GetBlocksNoLongerInUse));
                                traceDeadline = new Deadline(traceInterval);
                            }

                        }
                    }
                    Tracer.Info($"Processed {total} blocks so far", this, nameof(GetBlocksNoLongerInUse));

                }
                attach.Release();
            }
        }

        public IEnumerable<BlockInfo> GetBlocksInInterval(long fileId, long startOffsetInSource, long endOffsetInSource)
        {
            SQLiteCommand command = this.PrepareSql("SELECT OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed " +
                                                   $"FROM blockmap{fileId} " +
                                                   "WHERE @S <= OffsetInSource AND OffsetInSource < @E",
                new SqlParameter("@S", DbType.Int64, startOffsetInSource),
                new SqlParameter("@E", DbType.Int64, endOffsetInSource));

            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    BlockInfo block = ConstructBlockSource(reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(0),
                        reader.GetInt32(3), reader.GetFieldValue<byte[]>(4), reader.GetInt64(5));
                    yield return block;
                }
            }
        }

        /// <summary>
        /// Folds an interim database into this mapping. First, mapping files with no interim file
        /// of the same name, compared ignoring case, are deleted. Then each interim file is matched
        /// or newly inserted with size 0. Inside one transaction per file, every contiguous interim
        /// group replaces the mapping rows in its span, the size change is applied, the file size
        /// is updated, and the transaction commits. An exception anywhere in a file's unit skips
        /// its commit.
        /// </summary>
        public void MergeInterimDatabase(InterimDatabase interimDb, bool checkValidBoundaries)
        {
            var sourceFiles = GetSourceFiles().ToArray();
            var interimSourceFiles = interimDb.GetSourceFiles().ToArray();

            Tracer.Info($"Merging interim DB: {interimDb.Path}", this, nameof(MergeInterimDatabase));
            Tracer.Info($"   Into mapping DB: {this.Path}", this, nameof(MergeInterimDatabase));

            // First, drop blockmaps that are in the mapping DB but not in any source files (they have been deleted) in the interim DB
            // The PPF hole compacter will also use this to remove references to blocks of dropped source files
            foreach (var mapSource in sourceFiles.Where(
                mapSource => interimSourceFiles.All(
                    interimSource => !string.Equals(mapSource.Filename, interimSource.Filename,
                            StringComparison.OrdinalIgnoreCase))))
            {
                Tracer.Info(
                    $"Deleting mapping source file ID {mapSource.Id} that does not exist in the interim: {mapSource.Filename}",
                    this, nameof(MergeInterimDatabase));
                this.DeleteFile(mapSource.Id);
            }

            long totalBlocksAdded = 0;
            long totalBlocksDeleted = 0;
            foreach (var interimSourceFile in interimDb.GetSourceFiles())
            {
                Tracer.Info(
                    $"Merging changed blocks from interim source file ID {interimSourceFile.Id}: {interimSourceFile.Filename}",
                    this, nameof(MergeInterimDatabase));

                // SingleOrDefault throws if two mapping files share a name when case is ignored.
                var mapSourceFile = sourceFiles.SingleOrDefault(mapSource =>
                    string.Equals(mapSource.Filename, interimSourceFile.Filename, StringComparison.OrdinalIgnoreCase));
                if (mapSourceFile == null)
                {
                    Tracer.Info("Inserting new source file that was added to the interim", this,
                        nameof(MergeInterimDatabase));

                    mapSourceFile = new SourceFile
                    {
                        Filename = interimSourceFile.Filename,
                        Size = 0
                    };
                    // A newly inserted file starts with size 0. That makes interimCheckLimit 0 and
                    // skips the first-block and last-block probes for it.
                    mapSourceFile.Id = this.InsertFile(mapSourceFile.Filename, mapSourceFile.Size);
                }

                Tracer.Info(
                    $"Merging changed blocks into mapping source file ID {mapSourceFile.Id}: {mapSourceFile.Filename}",
                    this, nameof(MergeInterimDatabase));
                long insertedBlocks = 0;
                long deletedBlocks = 0;
                var traceInterval = TimeSpan.FromMinutes(1);
                var traceDeadline = new Deadline(traceInterval);
                // Stays −1 when the interim file has no groups. The size handling after the loop
                // then treats the data as ending nowhere.
                long lastBlockOffset = -1;

                // Limit the maximum offset of a found interim block to the new target file size
                long interimCheckLimit = Math.Min(mapSourceFile.Size, interimSourceFile.Size);

                using (var unit = StartTransaction())
                {
                    foreach (var blockGroup in interimDb.ReadAllInContiguousGroups(interimSourceFile.Id, MergeInterimsMaxGroupSize))
                    {
                        var blockGroupStartOffset = blockGroup.Blocks.First().OffsetInSource;
                        // NextOffsetInSource of the group's last block is the group's exclusive
                        // end.
                        lastBlockOffset = blockGroup.Blocks.Last().NextOffsetInSource;

                        if (checkValidBoundaries)
                        {
                            if (lastBlockOffset > interimSourceFile.Size)
                            {
                                Tracer.Fatal(
                                    $"BOUNDARY CHECK FAILED: Interim block(s) overflow the source file size: {lastBlockOffset} > {interimSourceFile.Size}",
                                    this, nameof(MergeInterimDatabase));
                                throw new StoreDatabaseException($"{nameof(StoreDatabaseException.MapDbMergeInterimBoundaryCheckFailed)}");
                            }

                            // For a group flagged First that starts inside the existing file, a
                            // mapping row must begin exactly at its start. Otherwise ReadBlock
                            // throws and the merge stops. With mapping rows at 0 and 4096, a group
                            // starting at 2000 fails, because it would split the block at 0.
                            if ((blockGroup.Delineation & InterimDatabase.BlockGroup.Delineations.First) != 0 && blockGroupStartOffset < mapSourceFile.Size)
                            {
                                try
                                {
                                    ReadBlock(mapSourceFile.Id, blockGroupStartOffset);
                                }
                                catch (Exception ex)
                                {
                                    Tracer.Fatal($"BOUNDARY CHECK FAILED: {{First block check}} Interim block boundaries do not match with mapping file: group start={blockGroupStartOffset} end={lastBlockOffset}",
                                        ex, this, nameof(MergeInterimDatabase));
                                    throw;
                                }
                            }

                            // In the same way, a group flagged Last must end where a mapping row
                            // begins, unless its end is at or past the smaller of the two sizes.
                            if ((blockGroup.Delineation & InterimDatabase.BlockGroup.Delineations.Last) != 0 && lastBlockOffset < interimCheckLimit)
                            {
                                try
                                {
                                    ReadBlock(mapSourceFile.Id, lastBlockOffset);
                                }
                                catch (Exception)
                                {
                                    Tracer.Fatal($"BOUNDARY CHECK FAILED: {{Last block check}} Interim block boundaries do not match with mapping file: group start={blockGroupStartOffset} end={lastBlockOffset}",
                                        this, nameof(MergeInterimDatabase));
                                    throw;
                                }
                            }
                        }

                        // Clearing the group's whole span first removes the old rows its blocks
                        // start within, so the insert that follows does not hit existing primary
                        // keys.
                        var interimDeleted = DeleteBlocksInInterval(mapSourceFile.Id, blockGroupStartOffset, lastBlockOffset);
                        InsertBlocks(mapSourceFile.Id, blockGroup.Blocks);

                        insertedBlocks += blockGroup.Blocks.Count();
                        deletedBlocks += interimDeleted;

                        totalBlocksAdded += blockGroup.Blocks.Count();
                        totalBlocksDeleted += interimDeleted;

                        if (traceDeadline.Expired)
                        {
                            Tracer.Info($"Merge in progress" +
                                        $"{$"\r\n\tSource file blocks inserted: {insertedBlocks,7}"}" +
                                        $"{$"\r\n\tSource file blocks deleted:  {deletedBlocks,7}"}" +
                                        $"{$"\r\n\tTotal blocks inserted:       {totalBlocksAdded,7}"}" +
                                        $"{$"\r\n\tTotal blocks deleted:        {totalBlocksDeleted,7}"}", this);
                            traceDeadline = new Deadline(traceInterval);
                        }
                    }

                    // If the sizes are equal, nothing beyond the group replacement is needed.
                    if (mapSourceFile.Size != interimSourceFile.Size)
                    {
                        // The interim's last block size may be smaller than expected, but the actual size is known at this point.
                        // The check above that tests the offset beyond the last block (except when the file is empty) is therefore not strict enough.
                        if (interimSourceFile.Size < mapSourceFile.Size)
                        {
                            // Check the boundary when the interim is smaller
                            if (lastBlockOffset != interimSourceFile.Size)
                            {
                                try
                                {
                                    ReadBlock(mapSourceFile.Id, interimSourceFile.Size);
                                }
                                catch (Exception)
                                {
                                    Tracer.Fatal(
                                        $"BOUNDARY CHECK FAILED: {{File shrunk}} Interim shrinks the source size without matching a block boundary",
                                        this, nameof(MergeInterimDatabase));
                                    throw;
                                }
                            }

                            Tracer.Info($"Deleting blocks due to shrinking size from {mapSourceFile.Size} to {interimSourceFile.Size}", this, nameof(MergeInterimDatabase));

                            // Removes the rows in [new size, old size) that now lie past the end
                            // of the file.
                            var interimDeleted = DeleteBlocksInInterval(mapSourceFile.Id, interimSourceFile.Size, mapSourceFile.Size);
                            deletedBlocks += interimDeleted;
                            totalBlocksDeleted += interimDeleted;
                        }
                        else if (lastBlockOffset != interimSourceFile.Size)
                        {
                            Tracer.Info(
                                $"BOUNDARY CHECK FAILED: Interim block(s) do not reach the end of the source file: {lastBlockOffset} != {interimSourceFile.Size}",
                                this, nameof(MergeInterimDatabase));
                            throw new StoreDatabaseException($"{nameof(StoreDatabaseException.MapDbMergeInterimBoundaryCheckFailed)}");
                        }

                        // This must be done at the end because the file size is also used when adding new blocks; it represents that the file is consistent up to the reported size
                        if (!this.UpdateFileSize(mapSourceFile.Id, interimSourceFile.Size))
                        {
                            throw new InvalidOperationException("Source file size was not updated");
                        }
                    }

                    Tracer.Info($"Merged mapping source file" +
                                $"{$"\r\n\tSource file blocks inserted: {insertedBlocks,7}"}" +
                                $"{$"\r\n\tSource file blocks deleted:  {deletedBlocks,7}"}" +
                                $"{$"\r\n\tTotal blocks inserted:       {totalBlocksAdded,7}"}" +
                                $"{$"\r\n\tTotal blocks deleted:        {totalBlocksDeleted,7}"}", this);
                    // Commits only after every group and the size change for this file have
                    // succeeded.
                    unit.Commit();
                }
            }

            Tracer.Info("Merged" +
                        $"{$"\r\n\tTotal blocks inserted:       {totalBlocksAdded,7}"}" +
                        $"{$"\r\n\tTotal blocks deleted:        {totalBlocksDeleted,7}"}", this);
        }

        protected override uint GetSchemaVersion()
        {
            return CurrentSchemaVersion;
        }

        /// <summary>
        /// Reads every id from the file table, then selects one row with all six expected columns
        /// from each file's blockmap table. A missing table or column makes the query throw, which
        /// returns false. With no files, or when every query succeeds, it returns true.
        /// </summary>
        protected override bool VerifyDataConstraints()
        {
            var fileIds = new List<int>();
            using (var cmd = new SQLiteCommand("select Id from file", this.DbConnection))
            {
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        fileIds.Add(reader.GetInt32(0));
                    }
                }
            }

            foreach (var fileId in fileIds)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(
                        "SELECT `OffsetInSource`, `PlaintextChecksum1`, `PlaintextChecksum2`, `PPFId`, `BlockAddress`, `FirstUsed` FROM `blockmap" +
                        fileId.ToString(CultureInfo.InvariantCulture) + "` LIMIT 1", this.DbConnection))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            // The loop just drains the reader, at most one row because of LIMIT 1.
                            do
                            {
                            } while (reader.Read());
                        }
                    }
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }
    }
}
