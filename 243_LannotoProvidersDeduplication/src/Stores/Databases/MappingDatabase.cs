using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

using Lannoto.Providers.Deduplication.Utils;


using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;

using Lannoto.Base.Collections;
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities;

namespace Lannoto.Providers.Deduplication.Stores.Databases
{
    /// <summary>
    /// This database maps logical source files (i.e., VMDKs) to raw data files.
    ///
    /// For each source file, it contains a table with a 'blockmap{ID}' name.
    /// The structure of this table is as follows:
    ///
    ///     OffsetInSource          -   the logical offset in the source file. takes into considration the last block offset + length.
    ///                                 the column is marked as PRIMARY KEY so an index is automatically built over it (sorts things by offset).
    ///                                 should be unique without exception.
    ///   
    ///                                 column type: INTEGER
    ///                                 NULL allowed: No
    ///
    ///     PlaintextChecksum1      -   the first 8 bytes of the actual checksum, as big endian 64-bit int
    ///
    ///                                 column type: INTEGER
    ///                                 NULL allowed: No
    ///
    ///     PlaintextChecksum2      -   the second 8 bytes of the actual checksum, as big endian 64-bit int
    ///
    ///                                 column type: INTEGER
    ///                                 NULL allowed: No
    ///
    ///     RawDataFileId           -   1-based index into the array of all raw data files
    ///
    ///                                 column type: INTEGER
    ///                                 NULL allowed: No
    ///
    ///     RawDataFileOffset       -   the offset in the raw data file where the plain text block is stored, in bytes
    ///
    ///                                 column type: INTEGER
    ///                                 NULL allowed: No
    ///
    /// There's also a master table called 'file' that maps file IDs (1-based) to unique file names.
    /// These file IDs are the IDs in the blockmap, which allows the blockmap to be self-describing, except for its name.
    /// </summary>
    public class MappingDatabase : BaseMappingDatabase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="path">The path to open/create the database at</param>
        /// <param name="lifetimePath">The path to lifetime block files</param>
        /// <param name="logger">The logger to use</param>
        public MappingDatabase(string path, string lifetimePath, ILogProvider logger)
            : base(path, lifetimePath, logger)
        {
        }

        /// <summary>
        /// Constructor that opens dedup without lifetime blocks
        /// </summary>
        /// <param name="path">The path to open/create the database at</param>
        /// <param name="logger">The logger to use</param>
        public MappingDatabase(string path, ILogProvider logger)
            : base(path, logger)
        {
        }

        /// <summary>
        /// Inserts a new file, returning its fileId.
        /// We create the table here, so it's a tiny bit slower than normal.
        /// </summary>
        /// <param name="originalFilename">The name of the file to insert.</param>
        /// <param name="sourceSize">The size of the source</param>
        /// <param name="sourceFileId">Force inserting with a specific ID (for adding interim data)</param>
        /// <returns>The ID of the file</returns>
        public override long InsertFile(string originalFilename, long sourceSize, long? sourceFileId = null)
        {
            // The base class records the file row and gives its ID; the blockmap table name is
            // built from that ID, so this step must come first.
            var fileId = base.InsertFile(originalFilename, sourceSize, sourceFileId);

            try
            {
                // Part of the transaction, so we don't need a locking scope here.
                var tableCreated = this.PrepareSql("CREATE TABLE " + FormattableString.Invariant($"blockmap{fileId} (") +
                    $"OffsetInSource INTEGER NOT NULL, " +
                    $"PlaintextChecksum1 INTEGER NOT NULL, " +
                    $"PlaintextChecksum2 INTEGER NOT NULL, " +
                    $"RawDataFileId INTEGER NOT NULL, " +
                    $"RawDataFileOffset INTEGER NOT NULL, " +
                    $"PRIMARY KEY (OffsetInSource))").ExecuteNonQuery();
                // The schema has just changed, so cached commands are dropped and no cached
                // command outlives the change.
                this.ResetCommandCache();

                // Anything other than 1 is treated as a failure, and the new ID is not handed out.
                if (tableCreated != 1)
                {
                    throw new InvalidOperationException($"CREATE TABLE returned {tableCreated} instead of 1");
                }

                return fileId;
            }
            catch (Exception e)
            {
                // The caller gets a generic exception with this code whatever failed, including
                // the count check above.
                throw new Exception("ALTERR_DEDUP_DB_020", e);
            }
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="sourceFileId"></param>
        public override void DeleteFile(long sourceFileId)
        {
            try
            {
                this.Logger.Trace(MethodBase.GetCurrentMethod().Name, "Deleting blockmap " + sourceFileId.ToString());
                // The table is dropped before the base class removes the file row. If the drop
                // fails, the row stays and the file is still listed.
                this.PrepareSql($"DROP TABLE blockmap{sourceFileId}").ExecuteNonQuery();
                // Cached commands may refer to the dropped table, so the cache is cleared.
                this.ResetCommandCache();
            }
            catch (Exception e)
            {
                throw new DedupException(DedupException.Codes.UnableToDeleteFileTable, e);
            }

            base.DeleteFile(sourceFileId);
        }

        /// <summary>
        /// Inserts a block.
        /// A 'block' is an exerpt from a source file (typically 1 MB in size).
        /// </summary>
        /// <param name="fileId">The ID of the file, which can be obtained via InsertFile().</param>
        /// <param name="block">The block to insert</param>
        public override void InsertBlock(long fileId, BlockSource block)
        {
            try
            {
                LannotoTuple<long, long> checksumTuple;
                long rawDataFileOffset;

                // Blank blocks (zero or inactive) have no stored data. Their row holds a marker
                // checksum, and the RawDataFileOffset column holds the block's plaintext length
                // instead of an offset. ConstructBlockSource reverses this: it moves the value
                // back into PlaintextLength and sets the offset to -1.
                if (block.IsBlank)
                {
                    checksumTuple = block.IsZero ? ZeroBlockChecksum : InactiveBlockChecksum;

                    rawDataFileOffset = block.PlaintextLength;
                }
                else
                {
                    checksumTuple = LannotoConverter.SplitChecksum(block.PlaintextChecksum);

                    // Only non-blank blocks have a real location in a raw data file.
                    rawDataFileOffset = block.SharedBlock.RawDataFileOffset;
                }

                var inserted = this.PrepareSql(FormattableString.Invariant($"INSERT INTO blockmap{fileId} ") +
                    $"(OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, RawDataFileId, RawDataFileOffset) " +
                    $"VALUES (@O, @P, @Q, @RI, @RO)", new SQLiteParameter[]
                    {
                        new Database.SqlParameter("@O", DbType.Int64, block.OffsetInSource),
                        new Database.SqlParameter("@P", DbType.Int64, checksumTuple.Item1),
                        new Database.SqlParameter("@Q", DbType.Int64, checksumTuple.Item2),
                        new Database.SqlParameter("@RI", DbType.Int64, block.SharedBlock.RawDataFileId),
                        new Database.SqlParameter("@RO", DbType.Int64, rawDataFileOffset)
                    }).ExecuteNonQuery();

                // A single-row insert must affect exactly one row. A duplicate OffsetInSource
                // fails on the primary key before this point.
                if (inserted != 1)
                {
                    throw new InvalidOperationException($"INSERT affected {inserted} rows instead of 1");
                }
            }
            catch (Exception e)
            {
                // Every failure, including the count mismatch, is wrapped with this code.
                throw new Exception("ALTERR_DEDUP_DB_025", e);
            }
        }

        /// <summary>
        /// Inserts the list of blocks. Much more efficient than inserting one by one, but cannot do that in a streaming style.
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="blocks"></param>
        internal void InsertBlocks(long fileId, IEnumerable<BlockSource> blocks)
        {
            try
            {
                var valuesBldr = new StringBuilder();

                var parameters = new List<SQLiteParameter>();

                int parametersCount = 0;

                foreach (var block in blocks)
                {
                    LannotoTuple<long, long> checksumTuple;

                    long rawDataFileOffset;

                    // Same blank-block encoding as InsertBlock: marker checksum, with the length
                    // stored in the offset column.
                    if (block.IsBlank)
                    {
                        checksumTuple = block.IsZero ? ZeroBlockChecksum : InactiveBlockChecksum;

                        rawDataFileOffset = block.PlaintextLength;
                    }
                    else
                    {
                        checksumTuple = LannotoConverter.SplitChecksum(block.PlaintextChecksum);

                        rawDataFileOffset = block.SharedBlock.RawDataFileOffset;
                    }

                    var offsetInSourceParameter = new SQLiteParameter($"@O{parametersCount}", DbType.Int64)
                    {
                        Value = block.OffsetInSource,
                    };

                    var checksum1Parameter = new SQLiteParameter($"@P{parametersCount}", DbType.Int64)
                    {
                        Value = checksumTuple.Item1,
                    };

                    var checksum2Parameter = new SQLiteParameter($"@Q{parametersCount}", DbType.Int64)
                    {
                        Value = checksumTuple.Item2,
                    };

                    var rawDataFileIDParameter = new SQLiteParameter($"@RI{parametersCount}", DbType.Int64)
                    {
                        Value = block.SharedBlock.RawDataFileId,
                    };

                    var rawDataFileOffsetParameter = new SQLiteParameter($"@RO{parametersCount}", DbType.Int64)
                    {
                        Value = rawDataFileOffset,
                    };

                    // Prepend a comma, unless I'm the first
                    if (parameters.Count > 0)
                    {
                        valuesBldr.Append(",\r\n");
                    }

                    valuesBldr.Append("(" + offsetInSourceParameter.ParameterName + ", " +
                        checksum1Parameter.ParameterName + ", " + checksum2Parameter.ParameterName + ", " +
                        rawDataFileIDParameter.ParameterName + ", " + rawDataFileOffsetParameter.ParameterName + ")");

                    parameters.Add(offsetInSourceParameter);
                    parameters.Add(checksum1Parameter);
                    parameters.Add(checksum2Parameter);
                    parameters.Add(rawDataFileIDParameter);
                    parameters.Add(rawDataFileOffsetParameter);

                    // Counts rows, not parameters. The row count is compared with the insert
                    // result below.
                    parametersCount++;
                }

                // An empty input sends no statement at all, because "VALUES" with no rows is not
                // valid SQL.
                if (parametersCount > 0)
                {
                    var sql = $"INSERT INTO blockmap{fileId} " +
                        $"(OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, RawDataFileId, RawDataFileOffset) VALUES " +
                        valuesBldr.ToString();

                    // http://sqlite.org/c3ref/bind_blob.html
                    // SQLiteParameter collections do NOT make copies of SQLiteParameter objects.
                    var inserted = this.PrepareSql(sql, parameters).ExecuteNonQuery();

                    // The statement is all or nothing. A duplicate offset anywhere, within the
                    // batch or against an existing row, fails the whole insert.
                    if (inserted != parametersCount)
                    {
                        throw new InvalidOperationException($"INSERT affected {inserted} rows instead of {parametersCount}");
                    }
                }
            }
            catch (Exception e)
            {
                throw new DedupException(DedupException.Codes.UnableToInsert, e);
            }
        }

        /// <summary>
        /// Reads all blocks, one at a time.
        /// </summary>
        /// <param name="fileId">The file ID in the DB</param>
        /// <returns>Enumerable of all blocks in ascending order of offset</returns>
        internal IEnumerable<BlockSource> ReadAll(long fileId)
        {
            var cmd = this.PrepareSql(FormattableString.Invariant($"SELECT ") +
                $"OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, RawDataFileId, RawDataFileOffset " +
                $"FROM blockmap{fileId} " +
                $"ORDER BY OffsetInSource");

            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Column order in the SELECT differs from the ConstructBlockSource parameter
                    // order: the checksums are columns 1 and 2, and the offset is column 0.
                    var block = this.ConstructBlockSource(fileId, reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(0),
                        reader.GetInt64(3), reader.GetInt64(4));

                    yield return block;
                }
            }
        }

        /// <summary>
        /// Reads a block given its file and offset in it.
        /// If throwIfNotFound is false, returns null
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="offsetInSource"></param>
        /// <param name="throwIfNotFound"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "Okay since it's a number")]
        internal BlockSource Read(long fileId, long offsetInSource, Boolean throwIfNotFound = true)
        {
            try
            {
                var cmd =
                    this.PrepareSql(FormattableString.Invariant($"SELECT ") +
                        $"OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, RawDataFileId, RawDataFileOffset " +
                        $"FROM blockmap{fileId} Where OffsetInSource=@offset");
                cmd.Parameters.Add(new Database.SqlParameter("@offset", DbType.Int64, offsetInSource));

                BlockSource ret = null;

                using (var reader = cmd.ExecuteReader())
                {
                    // OffsetInSource is the primary key, so the loop reads at most one row.
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            ret = this.ConstructBlockSource(fileId, reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(0),
                                reader.GetInt64(3), reader.GetInt64(4));
                        }
                    }
                }

                // With throwIfNotFound false, a missing block returns null. MergeInterimDatabase
                // relies on the throw to detect a boundary that is not the start of a stored
                // block.
                if ((throwIfNotFound) && (ret == null))
                {
                    string err = FormattableString.Invariant($"Unable to find block for file ID {fileId} and offset {offsetInSource}");
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), err);
                    throw new InvalidOperationException(err);
                }

                return ret;
            }
            catch (Exception e)
            {
                // The not-found exception is wrapped too, so callers see this code either way.
                throw new Exception("ALTERR_DEDUP_DB_023", e);
            }
        }

        /// <summary>
        /// Find the blocks given the list of plaintext checksums
        /// </summary>
        /// <param name="fileId">the ID of the source file to search in</param>
        /// <param name="plainChecksums">plaintext checksums we want to search for</param>
        internal IEnumerable<BlockSource> FindBlocksByChecksum(long fileId, IList<byte[]> plainChecksums)
        {
            // return blocks that match the provided checksums
            if (plainChecksums != null && plainChecksums.Any())
            {
                IEnumerable<BlockSource> blocks;

                // Up to 100000 checksums are inlined into one IN list. Above that, a temporary
                // index is built and each checksum is looked up by parameter.
                if (plainChecksums.Count > 100000)
                {
                    blocks = FindBlocksByChecksumUsingTempIndex(fileId, plainChecksums);
                }
                else
                {
                    blocks = FindBlocksByChecksumUsingInClause(fileId, plainChecksums);
                }

                foreach (var block in blocks)
                {
                    yield return block;
                }
            }
        }

        /// <summary>
        /// The SQL filters only on PlaintextChecksum1, so rows that share the first half of a
        /// checksum also come back. Each row is checked against the full 16-byte checksum, and
        /// non-matches are counted as misses, not returned.
        /// </summary>
        private IEnumerable<BlockSource> FindBlocksByChecksumUsingInClause(long fileId, IList<byte[]> plainChecksums)
        {
            var watch = Stopwatch.StartNew();

            var sqlBld = new StringBuilder("SELECT OffsetInSource, RawDataFileId, RawDataFileOffset, PlaintextChecksum1, PlaintextChecksum2 FROM blockmap")
                .Append(fileId)
                .Append(" WHERE PlaintextChecksum1 IN (");

            bool isFirst = true;

            foreach (var checksum in plainChecksums)
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    sqlBld.Append(',');
                }

                var tuple = LannotoConverter.SplitChecksum(checksum);

                // Values are appended as integer literals, not parameters. SplitChecksum produces
                // longs, so only digits and a sign reach the SQL text.
                sqlBld.Append(tuple.Item1);
            }

            sqlBld.Append(')');

            uint hits = 0, misses = 0;

            var sql = sqlBld.ToString();

            using (var cmd = new SQLiteCommand(sql, this.DbConnection))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var c1 = reader.GetInt64(3);
                        var c2 = reader.GetInt64(4);

                        var checksum = LannotoConverter.MergeChecksum(c1, c2);

                        // A linear search over the input list for every returned row. This stays
                        // bounded only because this path takes at most 100000 checksums.
                        if (plainChecksums.Contains(checksum, Lannoto.Base.Collections.ByteArrayEqualityComparer.Instance))
                        {
                            hits++;
                            // Blank rows whose marker half matches are returned here too, unlike
                            // the temp-index path, which excludes RawDataFileId 0.
                            yield return this.ConstructBlockSource(fileId,
                                c1, c2, reader.GetInt64(0),
                                reader.GetInt64(1), reader.GetInt64(2));
                        }
                        else
                        {
                            misses++;
                        }
                    }
                }
            }

            watch.Stop();

            // Logged only when the enumeration runs to the end.
            Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Found {0} matching blocks in {1}, {2} unwanted", hits,
                Lannoto.Base.Utilities.String.StringUtilities.FormatTimeSpanAsHumanReadable(watch.Elapsed), misses));
        }

        /// <summary>
        /// Lazy. The temporary index lives as long as the enumeration does, and Unlock runs only if
        /// every checksum was enumerated. Abandoning early just disposes the releaser.
        /// </summary>
        private IEnumerable<BlockSource> FindBlocksByChecksumUsingTempIndex(long fileId, IList<byte[]> plainChecksums)
        {
            // Look for all matching blocks with RawDataFileId != 0.
            // 
            // 2013-11-12 - The RawDataFileId part caused a major regression in query time for blocks
            // with ids=0. It appears that the query planner said, "hey, I can get all those rows where id != 0 by
            // looking at the OffsetInSource index and running the predicate on the observed rows" when the plainChecksums
            // column is not indexed, but it said, "no can do, I'm gonna have to filter on id first and then run the predicate"
            // when the plainChecksums column is indexed.
            using (var indexReleaser = this.CreateTemporaryIndex(FormattableString.Invariant($"IDX_blockmap{fileId}_PC1"),
                FormattableString.Invariant($"blockmap{fileId}"), "PlaintextChecksum1"))
            {
                // Matches the full checksum and skips blank rows (RawDataFileId 0), which have no
                // stored data.
                var sql = FormattableString.Invariant($"SELECT OffsetInSource, RawDataFileId, RawDataFileOffset FROM blockmap{fileId} WHERE PlaintextChecksum1 = @PC1 AND PlaintextChecksum2 = @PC2 AND RawDataFileId != 0");

                foreach (var plainChecksum in plainChecksums)
                {
                    var tuple = LannotoConverter.SplitChecksum(plainChecksum);

                    // One query per checksum. The checksum comes from the input, not the row, so
                    // the returned block carries exactly the requested value.
                    var cmd = this.PrepareSql(sql,
                        new Database.SqlParameter("@PC1", DbType.Int64, tuple.Item1),
                        new Database.SqlParameter("@PC2", DbType.Int64, tuple.Item2));

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            yield return this.ConstructBlockSource(fileId, tuple.Item1, tuple.Item2, reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2));
                        }
                    }
                }

                indexReleaser.Unlock();
            }
        }

        /// <summary>
        /// Finds the true length of the block at the given offset.
        ///
        /// If it is the last block, the length is FileSize - offsetInSource,
        /// otherwise it is the offset of the next block - offsetInSource.
        /// </summary>
        internal int FindBlockLength(long fileId, long fileSize,long offsetInSource)
        {
            // ExecuteScalar gives the first column of the first row, or null when no later block
            // exists.
            var actualLengthO =
                this.PrepareSql(FormattableString.Invariant($"SELECT OffsetInSource FROM blockmap{fileId} WHERE OffsetInSource > @O"),
                    new Database.SqlParameter("@O", DbType.Int64, offsetInSource)).ExecuteScalar();

            // The length must fit in an int. checked raises OverflowException for a gap larger
            // than int.MaxValue instead of wrapping.
            return checked((int)((actualLengthO == null || actualLengthO == DBNull.Value ? fileSize : (long)actualLengthO) - offsetInSource));
        }
        /// <summary>
        /// see other
        /// </summary>
        internal void PopulateBlockLength(long fileId, long fileSize, BlockSource block)
        {
            block.PlaintextLength = this.FindBlockLength(fileId, fileSize, block.OffsetInSource);
        }
        /// <summary>
        /// see other
        /// </summary>
        internal void PopulateBlockLength(SourceFile soureFile, BlockSource block)
        {
            this.PopulateBlockLength(soureFile.Id, soureFile.Size, block);
        }

        /// <summary>
        /// Constructs a BlockSource from the given combination of parameters
        /// </summary>
        /// <param name="checksumPart1">First 8 bytes of the checksum</param>
        /// <param name="checksumPart2">Second 8 bytes of the checksum</param>
        /// <param name="offsetInSourceFile">The offset in the source file</param>
        /// <param name="rawDataFileId">The file Id of the raw data file</param>
        /// <param name="rawDatafileOffset">The offset in the raw data file</param>
        /// <returns>The constructed block</returns>
        private BlockSource ConstructBlockSource(long fileId,
            long checksumPart1, long checksumPart2,
            long offsetInSourceFile, long rawDataFileId, long rawDatafileOffset)
        {
            BlockSource result = null;

            try
            {
                // fileId is narrowed to int with checked; IDs above int.MaxValue raise and are
                // reported as database corruption.
                result = new BlockSource
                {
                    OffsetInSource = offsetInSourceFile,
                    SourceFileId = checked((int)fileId)
                };

                result.SharedBlock.RawDataFileId = checked((int)rawDataFileId);
                result.SharedBlock.RawDataFileOffset = rawDatafileOffset;

                // RawDataFileId 0 marks a blank block. Its checksum must be one of the two marker
                // values; anything else is corruption.
                if (result.SharedBlock.RawDataFileId == 0)
                {
                    // Empty
                    if (checksumPart1 == ZeroBlockChecksum.Item1 && checksumPart2 == ZeroBlockChecksum.Item2)
                    {
                        // A zero block gets the shared zero payload. An inactive block keeps no
                        // payload, only its length.
                        result.Payload = BlockSource.ZeroBlockPayload;
                    }
                    else if (checksumPart1 != InactiveBlockChecksum.Item1 || checksumPart2 != InactiveBlockChecksum.Item2)
                    {
                        throw new FormatException("Invalid checksum for blank block");
                    }

                    // Undoes the insert encoding: for blank rows the stored "offset" is the
                    // length. The offset is then set to -1 so it cannot be used as a location.
                    result.SharedBlock.PlaintextLength = checked((int)result.SharedBlock.RawDataFileOffset);
                    result.SharedBlock.RawDataFileOffset = -1;

                    // A blank block must have a positive length. 0 or less means the row is
                    // damaged.
                    if (result.SharedBlock.PlaintextLength <= 0)
                    {
                        throw new FormatException("Invalid block length: " + result.SharedBlock.PlaintextLength);
                    }
                }
                else
                {
                    // Non-blank blocks keep their full 16-byte checksum. Their length is not
                    // stored and must be derived from the next offset.
                    result.PlaintextChecksum = LannotoConverter.MergeChecksum(checksumPart1, checksumPart2);
                }
            }
            catch (Exception e)
            {
                // Corrupted
                if (result != null)
                {
                    this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Corrupted block in mapping database. Offset: " + result.OffsetInSource.ToString());
                }

                // Every construction failure is reported as DatabaseCorrupt with the database
                // path, whatever its cause.
                throw new DedupException(DedupException.Codes.DatabaseCorrupt, e, this.Path);
            }

            return result;
        }

 
        /// <summary>
        /// Reads all blocks in the file in order, populating length for each block but not constructing any hashes
        /// 
        /// Only intended for use by the index reconstruction tool.
        /// </summary>
        /// <param name="fileSize">the size of the source file. needed to verify the last block in the returned collection</param>
        public IEnumerable<BlockSource> ReadAllWithLength(long fileId, long fileSize)
        {
            BlockSource prevBlock = null;

            foreach (var block in this.ReadAll(fileId))
            {
                if (prevBlock != null)
                {
                    // Blank blocks already carry the stored length, so only non-blank lengths are
                    // derived.
                    if (!prevBlock.IsBlank)
                    {
                        prevBlock.PlaintextLength = checked((int)(block.OffsetInSource - prevBlock.OffsetInSource));
                    }

                    // A zero or negative length means overlapping offsets or a stored blank length
                    // that is not valid.
                    if (prevBlock.SharedBlock.PlaintextLength <= 0)
                    {
                        throw new FormatException("Invalid block length: " + prevBlock.SharedBlock.PlaintextLength);
                    }

                    yield return prevBlock;
                }

                prevBlock = block;
            }

            // The last block runs to fileSize. With no rows at all, nothing is yielded.
            if (prevBlock != null)
            {
                if (!prevBlock.IsBlank)
                {
                    // If fileSize is not beyond the last offset, the length is zero or less and
                    // the check below throws.
                    prevBlock.PlaintextLength = checked((int)(fileSize - prevBlock.OffsetInSource));
                }

                if (prevBlock.SharedBlock.PlaintextLength <= 0)
                {
                    throw new FormatException("Invalid block length: " + prevBlock.SharedBlock.PlaintextLength);
                }

                yield return prevBlock;
            }
        }

        /// <summary>
        /// Data for File Level Restore: returns a set of blocks that are needed to reassemble a file from a certain starting offset
        /// until the end of the file by utilizing unique lifetime index.
        /// </summary>
        /// <param name="fileId">the ID of the source file to restore</param>
        /// <param name="offset">the offset in source file where to start FLR</param>
        /// <returns>a collection of blocks required to restore file from offset</returns>
        public IEnumerable<LannotoTuple<long, int, long, byte[]>> FLRQuery(long fileId, long offset)
        {
            // Cached per file ID because the table name is part of the SQL; only the @A value
            // changes between calls.
            var cmd = this.GetCachedCommand("flrquery" + fileId.ToString(CultureInfo.InvariantCulture));

            if (cmd == null)
            {
                // Starts at the block covering the offset (greatest start <= offset), not at the
                // first start >= offset. Example: blocks at 0 and 1048576 with offset 1500000
                // start at 1048576. If no block starts at or before the offset, the subquery gives
                // NULL and no rows match.
                cmd = new SQLiteCommand(FormattableString.Invariant($"select `OffsetInSource`, `RawDataFileId`, `RawDataFileOffset`, `PlaintextChecksum1`, `PlaintextChecksum2` from `blockmap{fileId}` where `OffsetInSource` >= (select `OffsetInSource` from `blockmap{fileId}` where `OffsetInSource` <= @A order by `OffsetInSource` desc limit 1) order by `OffsetInSource`"));
                cmd.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
                this.CacheCommand("flrquery" + fileId.ToString(CultureInfo.InvariantCulture), cmd);
            }

            cmd.Parameters[0].Value = offset;

            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var rawDataFileId = reader.GetInt32(1);
                    // Blank rows get a null checksum. Their third field is the stored blank
                    // length, not a location.
                    yield return new LannotoTuple<long, int, long, byte[]>(reader.GetInt64(0), rawDataFileId, reader.GetInt64(2), rawDataFileId == 0 ? null : LannotoConverter.MergeChecksum(reader.GetInt64(3), reader.GetInt64(4)));
                }
            }
        }

        /// <summary>
        /// Distinct raw data file IDs used by this source file, most-used first. ID 0 (blank
        /// blocks) is included when present.
        /// </summary>
        public IEnumerable<int> GetRawDataFiles(long fileId)
        {
            var cmd = this.GetCachedCommand("getRawDataFileCounts" + fileId.ToString(CultureInfo.InvariantCulture));

            if (cmd == null)
            {
                cmd = new SQLiteCommand(FormattableString.Invariant($"select `RawDataFileId` from `blockmap{fileId}` group by `RawDataFileId` order by count(`RawDataFileId`) desc"));
                this.CacheCommand("getRawDataFileCounts" + fileId.ToString(CultureInfo.InvariantCulture), cmd);
            }

            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    yield return reader.GetInt32(0);
                }
            }
        }

        /// <summary>
        /// Reads all blocks that are needed for a restore, in ascending order of offset.
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="excludeZeros"></param>
        /// <returns></returns>
        internal IEnumerable<BlockSource> RestoreReadAll(long fileId, bool excludeZeros = true)
        {
            // The flag is part of the cache key, because the two variants are different SQL.
            var cmd = this.GetCachedCommand("restoreReadAll" + (excludeZeros ? "" : "IncludingZeros") + fileId.ToString(CultureInfo.InvariantCulture));

            if (cmd == null)
            {
                // Only rows with stored data are included. With excludeZeros false, blank rows
                // whose checksum halves are both 0 are also kept.
                cmd = new SQLiteCommand(FormattableString.Invariant($"SELECT OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, RawDataFileId, RawDataFileOffset FROM blockmap{fileId} where RawDataFileId != {0}") + (excludeZeros ? "" : FormattableString.Invariant($" or (RawDataFileID = {0} and PlaintextChecksum1 = 0 and PlaintextChecksum2 = 0)")) + " ORDER BY OffsetInSource");
                this.CacheCommand("restoreReadAll" + (excludeZeros ? "" : "IncludingZeros") + fileId.ToString(CultureInfo.InvariantCulture), cmd);
            }

            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    BlockSource block;

                    try
                    {
                        long checksumPart1 = reader.GetInt64(1);
                        long checksumPart2 = reader.GetInt64(2);
                        int rawDataFileId = checked((int)reader.GetInt64(3));
                        // A zero-checksum blank row gets a null checksum. Unlike
                        // ConstructBlockSource, blank rows here are not decoded, so for ID 0 the
                        // offset field still holds the stored length.
                        var checksum = checksumPart1 == 0L && checksumPart2 == 0L && rawDataFileId == 0 ? null : LannotoConverter.MergeChecksum(checksumPart1, checksumPart2);

                        block = new BlockSource
                        {
                            OffsetInSource = reader.GetInt64(0),
                            PlaintextChecksum = checksum
                        };

                        block.SharedBlock.RawDataFileId = rawDataFileId;
                        block.SharedBlock.RawDataFileOffset = reader.GetInt64(4);
                    }
                    catch (Exception e)
                    {
                        // Errors are wrapped per row as DatabaseCorrupt. Rows already yielded stay
                        // with the caller.
                        throw new DedupException(DedupException.Codes.DatabaseCorrupt, e, this.Path);
                    }

                    yield return block;
                }
            }
        }

        /// <summary>
        /// Executes SQL statement to Delete all blocks in the range [startOffsetInSource, endOffsetInSource)
        /// </summary>
        /// <param name="fileId">The ID of the relevant File table in DB.</param>
        /// <param name="startOffsetInSource">Start of sought range (inclusive).</param>
        /// <param name="endOffsetInSource">End of sought range (not inclusive).</param>
        /// <returns>and the number of blocks deleted.</returns>
        private int DeleteBlocksInInterval(long fileId, long startOffsetInSource, long endOffsetInSource)
        {
            try
            {
                return this.PrepareSql(FormattableString.Invariant($"DELETE FROM blockmap{fileId} WHERE @S <= OffsetInSource AND OffsetInSource < @E"),
                        new Database.SqlParameter("@S", DbType.Int64, startOffsetInSource),
                        new Database.SqlParameter("@E", DbType.Int64, endOffsetInSource)).ExecuteNonQuery();
            }
            catch (Exception e)
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Failed deleting blocks: source file={0}, start offset={1}, end offset={2}",
                    fileId, startOffsetInSource, endOffsetInSource));
                throw new DedupException(DedupException.Codes.OperationFailed, e);
            }
        }
        /// <summary>
        /// Reads all blocks at appropriate offset
        /// </summary>
        /// <param name="fileId">the file to which the blocks belong</param>
        /// <param name="offsetInSource">the minimum offset that we are looking for</param>
        /// <param name="limit">optional. when supplied, this function will return no more than that many rows</param>
        internal IEnumerable<BlockSource> ReadBlocksFromOffset(long fileId, long offsetInSource, int limit = 0)
        {
            var sql = FormattableString.Invariant($"SELECT OffsetInSource, PlaintextChecksum1, PlaintextChecksum2,") +
                $" RawDataFileId, RawDataFileOffset FROM blockmap{fileId}" +
                $" WHERE OffsetInSource >= @O ORDER BY OffsetInSource";
            // A limit of 0 or less means no limit.
            if (limit > 0)
            {
                // this "feature" only makes sense when i can force single result
                // so there is no need to add a block for if (limit == 1)
                sql += " LIMIT " + limit.ToString();
            }

            var cmd = this.PrepareSql(sql, new Database.SqlParameter("@O", DbType.Int64, offsetInSource));

            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var block = this.ConstructBlockSource(fileId,
                        reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(0),
                        reader.GetInt64(3), reader.GetInt64(4));

                    yield return block;
                }
            }
        }

        /// <summary>
        /// Reads out just one block at the appropriate offset
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="offsetInSource"></param>
        /// <returns></returns>
        internal BlockSource ReadBlockFromOffset(long fileId, long offsetInSource)
        {
            // Only the first block at or after the offset; null when none exists.
            return this.ReadBlocksFromOffset(fileId, offsetInSource, 1).FirstOrDefault();
        }

        /// <summary>
        /// Same length rule as ReadAllWithLength: non-blank blocks take the distance to the next
        /// start; blank blocks keep their stored length.
        /// </summary>
        private static void PopulatePrevBlockLength(BlockSource prevBlock, long currentBlockOffset)
        {
            if (!prevBlock.IsBlank)
            {
                prevBlock.PlaintextLength = checked((int)(currentBlockOffset - prevBlock.OffsetInSource));
            }

            if (prevBlock.SharedBlock.PlaintextLength <= 0)
            {
                throw new FormatException("Invalid block length: " + prevBlock.SharedBlock.PlaintextLength);
            }
        }

        /// <summary>
        /// Yields each block one step late so its length can come from the next block's offset. The
        /// last block runs to fileSize.
        /// </summary>
        private static IEnumerable<BlockSource> AugmentBlocksWithLength(long fileSize,
            IEnumerable<BlockSource> blocks)
        {
            BlockSource prevBlock = null;

            foreach (var block in blocks)
            {
                if (prevBlock != null)
                {
                    PopulatePrevBlockLength(prevBlock, block.OffsetInSource);

                    yield return prevBlock;
                }

                prevBlock = block;
            }

            if (prevBlock != null)
            {
                PopulatePrevBlockLength(prevBlock, fileSize);

                yield return prevBlock;
            }
        }

        /// <summary>
        /// Searches for the block covering this particular offset.
        /// 
        /// If such block does NOT exist returns null.
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="offsetInSource"></param>
        /// <returns>may be null.</returns>
        internal BlockSource FindBlockCoveringOffset(long fileId, long offsetInSource)
        {
            // Greatest start at or below the offset. Null only when the offset lies before the
            // first block.
            var cmd = this.PrepareSql(FormattableString.Invariant($"SELECT OffsetInSource, PlaintextChecksum1, PlaintextChecksum2,") +
                $" RawDataFileId, RawDataFileOffset FROM blockmap{fileId}" +
                $" WHERE OffsetInSource <= @O ORDER BY OffsetInSource DESC LIMIT 1",
                new Database.SqlParameter("@O", DbType.Int64, offsetInSource));

            BlockSource ret = null;

            using (var reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    ret = this.ConstructBlockSource(fileId,
                        reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(0),
                        reader.GetInt64(3), reader.GetInt64(4));
                }
            }

            return ret;
        }

        /// <summary>
        /// Same as other function only performs size checking and nothing else.
        /// </summary>
        internal BlockSource FindBlockCoveringOffset(long fileId, long offsetInSource, long fileSize)
        {
            // Offsets at or past the end of the file are not covered by any block, even though the
            // last block would match the query.
            if (offsetInSource >= fileSize)
            {
                return null;
            }

            return this.FindBlockCoveringOffset(fileId, offsetInSource);
        }

        /// <summary>
        /// Searches for the block covering this particular offset.
        /// Then returns blocks from there onwards with populated length.
        /// 
        /// If such block does not exist returns empty enumerable instead.
        /// </summary>
        public IEnumerable<BlockSource> GetBlocksStartingFromCoveredOffsetWithLength(long fileId,
            long fileSize,
            long offsetInSource)
        {
            var firstBlock = this.FindBlockCoveringOffset(fileId, offsetInSource);
            if (firstBlock == null)
            {
                // No block starts at or before the offset, so there is nothing to return.
                return Enumerable.Empty<BlockSource>();
            }

            // The +1 skips the first block itself, which is already held, so it is not returned
            // twice.
            var subsequentBlocks = this.ReadBlocksFromOffset(fileId, firstBlock.OffsetInSource + 1);
            return AugmentBlocksWithLength(fileSize, Enumerable.Concat(new BlockSource[] { firstBlock }, subsequentBlocks));
        }

        /// <summary>
        /// Queues all block checksums for the provided dedup databases and populates <param name="param.ChecksumBatchQueue"/>
        /// </summary>
        /// <param name="param"></param>
        public void QueueAllBlockChecksums(QueueAllBlockChecksumsParameters param)
        {
            // The queue is closed on every path: normally with null once all files are listed, or
            // with the exception on failure, so consumers never wait forever.
            try
            {
                foreach (var sourceFile in this.GetSourceFiles())
                {
                    // Source file names are compared ignoring case.
                    if (param.SourceFileNames.Contains(sourceFile.Filename, StringComparer.OrdinalIgnoreCase))
                    {
                        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Listing blocks of {0}: {1}", sourceFile.Id, sourceFile.Filename));

                        // Blank blocks are left out: only rows with stored data are queued.
                        var cmd = this.PrepareSql("SELECT "
                            + FormattableString.Invariant($"PlaintextChecksum1, PlaintextChecksum2 FROM blockmap{sourceFile.Id}")
                            + " WHERE RawDataFileId != 0");

                        var previousBlocksRead = param.TotalBlocksRead;

                        using (var reader = cmd.ExecuteReader())
                        {
                            var batch = param.CreateBatch();

                            while (reader.Read())
                            {
                                param.TotalBlocksRead++;

                                batch.Add(new long[] { reader.GetInt64(0), reader.GetInt64(1) });

                                // Full batches go out as soon as they fill; Deadline.Infinite
                                // blocks here while the queue is full.
                                if (batch.Count >= param.BatchSize)
                                {
                                    param.ChecksumBatchQueue.Enqueue(batch, Deadline.Infinite);

                                    batch = param.CreateBatch();
                                }
                            }

                            // A partial last batch is still sent; an empty one is not.
                            if (batch.Any())
                            {
                                param.ChecksumBatchQueue.Enqueue(batch, Deadline.Infinite);
                            }
                        }

                        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Added {0} blocks (total {1})",
                            param.TotalBlocksRead - previousBlocksRead, param.TotalBlocksRead));
                    }
                    else
                    {
                        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Skipping {0}: {1}", sourceFile.Id, sourceFile.Filename));
                    }
                }

                param.ChecksumBatchQueue.Close(null);

                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Done listing blocks");
            }
            catch (Exception e)
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed enqueuing", e);
                param.ChecksumBatchQueue.Close(e);
                // The error reaches both the queue's consumers and this caller.
                throw;
            }
        }

        /// <summary>
        /// Merges the provided interim database into this mapping database
        /// </summary>
        /// <param name="interimDb"></param>
        /// <param name="maxGroupSize"></param>
        /// <param name="checkValidBoundaries"></param>
        public void MergeInterimDatabase(InterimDatabase interimDb, int maxGroupSize, bool checkValidBoundaries)
        {
            // Snapshot taken before deletes. Files deleted below are never matched later, because
            // they are not in the interim.
            var mapSourceFiles = this.GetSourceFiles().ToArray();
            var interimSourceFiles = interimDb.GetSourceFiles().ToArray();

            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Merging interim DB: " + interimDb.Path);
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "   Into mapping DB: " + this.Path);

            // Files missing from the interim (by case-insensitive name) are dropped entirely,
            // outside any per-file transaction.
            foreach (var mapSource in mapSourceFiles.Where(mapSource => interimSourceFiles.All(interimSource => !string.Equals(mapSource.Filename, interimSource.Filename, StringComparison.OrdinalIgnoreCase))))
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Deleting mapping source file ID {0} that does not exist in the interim: {1}",
                    mapSource.Id, mapSource.Filename));
                
                this.DeleteFile(mapSource.Id);
            }

            long totalBlocksInserted = 0;
            long totalBlocksDeleted = 0;
            foreach (var interimSourceFile in interimDb.GetSourceFiles())
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Merging changed blocks from interim source file ID {0}: {1}",
                    interimSourceFile.Id, interimSourceFile.Filename));

                var mapSourceFile = mapSourceFiles.SingleOrDefault(mapSource => string.Equals(mapSource.Filename, interimSourceFile.Filename, StringComparison.OrdinalIgnoreCase));
                if (mapSourceFile == null)
                {
                    this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Inserting new source file that was added to the interim");

                    // A new file starts with size 0, so the later size update applies the interim
                    // size, and no boundary check against old blocks can apply.
                    mapSourceFile = new SourceFile
                    {
                        Filename = interimSourceFile.Filename,
                        Size = 0,
                    };
                    mapSourceFile.Id = this.InsertFile(mapSourceFile.Filename, mapSourceFile.Size);
                }

                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Merging changed blocks into mapping source file ID {0}: {1}",
                    mapSourceFile.Id, mapSourceFile.Filename));

                long fileBlocksInserted = 0;
                long fileBlocksDeleted = 0;
                var timespan = TimeSpan.FromMinutes(1);
                var deadline = new Deadline(timespan);

                long prevOffset = -1;
                // Only offsets below both sizes can be checked against the stored mapping for a
                // matching block start.
                long minFileSize = Math.Min(mapSourceFile.Size, interimSourceFile.Size);

                // Each source file is merged in its own transaction. A boundary failure rolls back
                // that file only; earlier files stay committed.
                using (var unitOfWork = this.StartTransaction())
                {
                    foreach (var group in interimDb.ReadAllInContiguousGroups(interimSourceFile.Id, maxGroupSize))
                    {
                        var firstOffset = group.Blocks.First().OffsetInSource;
                        // After the loop this holds the end of the last group, which the size
                        // checks below compare against the interim size.
                        prevOffset = group.Blocks.Last().NextOffsetInSource;

                        if (checkValidBoundaries)
                        {
                            if (prevOffset > interimSourceFile.Size)
                            {
                                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), FormattableString.Invariant($"BOUNDARY CHECK FAILED: Interim block(s) overflow the source file size: {prevOffset} > {interimSourceFile.Size}"));

                                throw new DedupException(DedupException.Codes.InvalidInterimBoundaries);
                            }
                        
                            // A group that begins a run must start exactly where a stored block
                            // starts, or replacing [first, end) would leave part of an old block.
                            // Read throws when no block starts there.
                            if ((group.Delineation & InterimDatabase.BlockGroup.Delineations.First) != 0 && firstOffset < mapSourceFile.Size)
                            {
                                try
                                {
                                    this.Read(mapSourceFile.Id, firstOffset);
                                }
                                catch (Exception)
                                {
                                    this.Logger.Trace(this, MethodBase.GetCurrentMethod(), FormattableString.Invariant($"BOUNDARY CHECK FAILED: {{First block check}} Interim block boundaries do not match with mapping file: group start={firstOffset} end={prevOffset}"));

                                    throw;
                                }
                            }

                            // Likewise, a run must end exactly where a stored block begins, unless
                            // it ends at or past the old or new size.
                            if ((group.Delineation & InterimDatabase.BlockGroup.Delineations.Last) != 0 && prevOffset < minFileSize)
                            {
                                try
                                {
                                    this.Read(mapSourceFile.Id, prevOffset);
                                }
                                catch (Exception)
                                {
                                    this.Logger.Trace(this, MethodBase.GetCurrentMethod(), FormattableString.Invariant($"BOUNDARY CHECK FAILED: {{Last block check}} Interim block boundaries do not match with mapping file: group start={firstOffset} end={prevOffset}"));

                                    throw;
                                }
                            }
                        }

                        // Replace, not update: every stored block inside [first, end) goes, then
                        // the group's blocks are inserted. Both counters count blocks, not bytes.
                        var fileBlocksDeletedInThisGroup = this.DeleteBlocksInInterval(mapSourceFile.Id, firstOffset, prevOffset);
                        this.InsertBlocks(mapSourceFile.Id, group.Blocks);

                        fileBlocksInserted += group.Blocks.Count();
                        fileBlocksDeleted += fileBlocksDeletedInThisGroup;
                        totalBlocksInserted += group.Blocks.Count();
                        totalBlocksDeleted += fileBlocksDeletedInThisGroup;

                        // Progress is logged at most about once a minute.
                        if (deadline.Expired)
                        {
                            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Merge in progress" +
                                string.Format("\r\n\tSource file blocks inserted: {0,7}", fileBlocksInserted) +
                                string.Format("\r\n\tSource file blocks deleted:  {0,7}", fileBlocksDeleted) +
                                string.Format("\r\n\tTotal blocks inserted:       {0,7}", totalBlocksInserted) +
                                string.Format("\r\n\tTotal blocks deleted:        {0,7}", totalBlocksDeleted));

                            deadline = new Deadline(timespan);
                        }
                    }

                    if (mapSourceFile.Size != interimSourceFile.Size)
                    {
                        if (interimSourceFile.Size < mapSourceFile.Size)
                        {
                            // When shrinking, the new size must be an existing block start, unless
                            // the interim blocks end exactly at the new size.
                            if (prevOffset != interimSourceFile.Size)
                            { 
                                try
                                {
                                    this.Read(mapSourceFile.Id, interimSourceFile.Size);
                                }
                                catch (Exception)
                                {
                                    this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "BOUNDARY CHECK FAILED: {File shrunk} Interim shrinks the source size without matching a block boundary");

                                    throw;
                                }
                            }

                            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Deleting blocks due to shrinking size from {0} to {1}",
                                mapSourceFile.Size, interimSourceFile.Size));

                            // Everything from the new size up to the old size is removed.
                            var deletedByShrink = this.DeleteBlocksInInterval(mapSourceFile.Id, interimSourceFile.Size, mapSourceFile.Size);
                            totalBlocksDeleted += deletedByShrink;
                            fileBlocksDeleted += deletedByShrink;
                        }
                        else if (prevOffset != interimSourceFile.Size)
                        {
                            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), FormattableString.Invariant($"BOUNDARY CHECK FAILED: Interim block(s) do not reach the end of the source file: {prevOffset} != {interimSourceFile.Size}"));

                            throw new DedupException(DedupException.Codes.InvalidInterimBoundaries);
                        }
                        
                        // Runs in the same transaction, so blocks and size change together.
                        if (!this.UpdateFileSize(mapSourceFile.Id, interimSourceFile.Size))
                        {
                            throw new InvalidOperationException("Source file size was not updated");
                        }
                    }

                    this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Merged mapping source file" +
                        string.Format("\r\n\tSource file blocks inserted: {0,7}", fileBlocksInserted) +
                        string.Format("\r\n\tSource file blocks deleted:  {0,7}", fileBlocksDeleted) +
                        string.Format("\r\n\tTotal blocks inserted:       {0,7}", totalBlocksInserted) +
                        string.Format("\r\n\tTotal blocks deleted:        {0,7}", totalBlocksDeleted));

                    unitOfWork.Commit();
                }
            }

            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Merged" +
                string.Format("\r\n\tTotal blocks inserted:       {0,7}", totalBlocksInserted) +
                string.Format("\r\n\tTotal blocks deleted:        {0,7}", totalBlocksDeleted));
        }

        #region BaseMappingDatabase

        /// <summary>
        /// Schema version 1 is this class's table layout.
        /// </summary>
        protected override uint GetSchemaVersion()
        {
            return 1;
        }

        #endregion

        /// <summary>
        /// Returns false if any file's blockmap table is missing or lacks one of the expected
        /// columns. Reading one row is enough to make SQLite resolve every column name.
        /// </summary>
        protected override bool VerifyDataConstraints()
        {
            var fileIds = new List<int>();
            using (var cmd = new SQLiteCommand("select Id from file", this.DbConnection))
            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    fileIds.Add(dr.GetInt32(0));
                }
            }

            foreach (var id in fileIds)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(FormattableString.Invariant($"select `OffsetInSource`, `PlaintextChecksum1`, `PlaintextChecksum2`, `RawDataFileId`, `RawDataFileOffset` from `blockmap{id}` limit 1"), this.DbConnection))
                    using (var dr = cmd.ExecuteReader())
                    {
                        do { } while (dr.Read());
                    }
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        protected override void PostOpenInitialization()
        { 
            // Without a lifetime path there is no shared store to take locations from.
            if (this.lifetimePath == null)
            {
                return;
            }

            // IDs are gathered before the attach and the transaction begin.
            var blockMapIds = this.GetSourceFiles().Select(x => (int)x.Id).ToArray();

            // run a fast global update to populate the mapping DB with blocks from the lifetime pool
            var cmd = this.GetCachedCommand("attachlifetime");
            if (cmd == null)
            {
                cmd = new SQLiteCommand(FormattableString.Invariant($"ATTACH ? as LIFETIME"));
                cmd.Parameters.Add(new SQLiteParameter(DbType.String));
                this.CacheCommand("attachlifetime", cmd);
            }

            cmd.Parameters[0].Value = lifetimePath;
            cmd.ExecuteNonQuery();
            // Attaching changes the schema seen by the connection, so cached commands are dropped.
            this.ResetCommandCache();

            bool transacitonBegun = false;
            bool commitTransaction = false;

            try
            {
                this.BeginTransaction();
                transacitonBegun = true;

                foreach (var id in blockMapIds)
                {
                    var cmd2 = this.GetCachedCommand("blockmap" + id.ToString(CultureInfo.InvariantCulture) + "partial");
                    if (cmd2 == null)
                    {
                        cmd2 = new SQLiteCommand("with blocks(checksum1, checksum2, id, offset) as (" +
                        "select PlainChecksum1, PlainChecksum2, RawDataFileId, RawDataFileOffset from LIFETIME.BlockLifetime)" +
                        FormattableString.Invariant($" update blockmap{id} set RawDataFileId = (select id from blocks where checksum1 = PlaintextChecksum1 and checksum2 = PlaintextChecksum2),") +
                        FormattableString.Invariant($" RawDataFileOffset = (select offset from blocks where checksum1 = PlaintextChecksum1 and checksum2 = PlaintextChecksum2)") +
                        " where RawDataFileId != 0");
                        this.CacheCommand("blockmap" + id.ToString(CultureInfo.InvariantCulture) + "partial", cmd2);
                    }

                    cmd2.ExecuteNonQuery();
                }

                // Set only after every table has been updated; any exception leaves it false and
                // the finally block rolls back.
                commitTransaction = true;
            }
            finally
            {
                if (transacitonBegun)
                {
                    if (commitTransaction)
                    {
                        this.CommitTransaction(true);
                    }
                    else
                    {
                        this.RollbackTransaction();
                    }
                }

                // The detach runs whether the update committed, rolled back or was never begun, so
                // the lifetime store never stays attached.
                var cmd2 = this.GetCachedCommand("detachlifetime");
                if (cmd2 == null)
                {
                    cmd2 = new SQLiteCommand("DETACH LIFETIME");
                    cmd2.Parameters.Add(new SQLiteParameter(DbType.String));
                    this.CacheCommand("detachlifetime", cmd2);
                }

                cmd2.Parameters[0].Value = lifetimePath;
                cmd2.ExecuteNonQuery();
                // Detaching changes the schema again, so cached commands are dropped once more.
                this.ResetCommandCache();
            }
        }
    }
}
