/*
 * Keeps, for each source file of a backup, a table named interimmap plus the file id, with one row
 * per block: its offset, plaintext length, two-part checksum, PPF id, serialized block address and
 * FirstUsed value. InsertFile creates that table and its checksum index, InsertBlock fills it, and
 * DeleteFile drops it before the base record is removed. ReadAll, ReadAllInContiguousGroups and
 * Read turn rows back into BlockInfo objects through ConstructBlockSource, which treats PPF id 0
 * as a blank block. Schema checks and stepwise upgrades run through the base class overrides, and
 * BlockInLocationExists searches several file tables for a block already stored at a given PPF
 * address.
 */
namespace Lannoto.Store.Databases
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;

    using Lannoto.Common.DataTransfer.Core;
    using Lannoto.Common.Error;
    using Lannoto.Common.ThinDB;
    using Lannoto.Common.Tracing;
    using Lannoto.Store.Contracts;
    using JetBrains.Annotations;
    using Lannoto.Store.Utils;

    using Command = System.Data.SQLite.SQLiteCommand;

    /// <summary>
    /// The interim database does the maintenance of data about all block associations for each backup.
    /// </summary>
    public class InterimDatabase : BaseMappingDatabase
    {
        /// <summary>
        /// Not read anywhere in this class; the version reported to the base class comes from
        /// GetSchemaVersion.
        /// </summary>
        private const int CurrentSchemaVersion = 4;

        /// <summary>
        /// Key under which the previous backup version is kept in the key-value store through the
        /// base date helpers.
        /// </summary>
        public const string KeyPrevVersionUtc = "PrevVersionUTC";

        public InterimDatabase([NotNull] string path)
            : base(path)
        {
        }

        /// <summary>
        /// Sets the base backup version first, then records the previous version under
        /// KeyPrevVersionUtc.
        /// </summary>
        public void SetBackupVersion(DateTime version, DateTime? prevVersion)
        {
            this.SetBackupVersion(version);
            this.PrevVersionUtc = prevVersion;
        }

        public DateTime? PrevVersionUtc
        {
            get { return this.GetDateFormKvp(KeyPrevVersionUtc); }
            set { this.SetDateToKvp(KeyPrevVersionUtc, value); }
        }

        /// <summary>
        /// The base call adds the file record and supplies the id, which becomes the table-name
        /// suffix, so fileId 7 gives table interimmap7 and index interimmap7_PT1_IDX.
        /// </summary>
        public override long InsertFile(string originalFilename, long sourceSize, long? sourceFileId = null)
        {
            var fileId = base.InsertFile(originalFilename, sourceSize, sourceFileId);
            try
            {
                // OffsetInSource is the primary key, so a file holds at most one block per offset
                // and a second insert at the same offset fails.
                var command = this.PrepareSql(
                    "CREATE TABLE interimmap" + fileId + " (" + // IMPORTANT: No whitespace!
                    "OffsetInSource INTEGER NOT NULL, " +
                    "PlaintextLength INTEGER NOT NULL, " +
                    "PlaintextChecksum1 INTEGER NOT NULL, " +
                    "PlaintextChecksum2 INTEGER NOT NULL, " +
                    "PPFId INTEGER NOT NULL, " +
                    "BlockAddress VARBINARY NOT NULL, " +
                    "FirstUsed INTEGER NOT NULL DEFAULT 0,"+
                    "PRIMARY KEY (OffsetInSource))");
                var result = command.ExecuteNonQuery();
                // Cached commands are reset after each DDL statement, as the schema they were
                // prepared against has changed.
                this.ResetCommandCache();
                if (result != 1)
                    throw new InvalidOperationException($"CREATE TABLE returned {result} instead of 1");

                // Indexes the first checksum half, which lookups such as BlockInLocationExists
                // filter on.
                command = this.PrepareSql(
                   $"CREATE INDEX interimmap{fileId}_PT1_IDX ON interimmap{fileId} (PlaintextChecksum1)"); // IMPORTANT: No whitespace!
                command.ExecuteNonQuery();
                this.ResetCommandCache();
                return fileId;
            }
            catch (Exception ex)
            {
                // Any failure, including the row-count check above, reaches callers only as a
                // StoreDatabaseException with the original as inner exception.
                throw new StoreDatabaseException("AddingFileToTheBackupFailed", ex);
            }
        }

        public override void DeleteFile(long sourceFileId)
        {
            try
            {
                Tracer.Info("Deleting interimmap " + sourceFileId);

                // The per-file table is dropped before the base record is deleted; if the drop
                // throws, base.DeleteFile is never reached.
                var command = this.PrepareSql("DROP TABLE interimmap" + sourceFileId);
                var result = command.ExecuteNonQuery();
                this.ResetCommandCache();
                if (result != 0)
                    throw new InvalidOperationException($"DROP TABLE affected {result} rows instead of 0");
            }
            catch (Exception ex)
            {
                throw new StoreDatabaseException("MapDbDeleteFileFailed", ex);
            }

            base.DeleteFile(sourceFileId);
        }

        /// <summary>
        /// Writes one block row; the block's kind decides which checksum, PPF id and address are
        /// stored.
        /// </summary>
        public override void InsertBlock(long fileId, BlockInfo block)
        {
            try
            {
                Tuple<long, long> checksum;
                int ppfId;
                Lannoto.Store.Contracts.Blocks.BlockAddress address;

                // Blank blocks get PPF id 0 and a fixed sentinel checksum, zero or inactive, which
                // ConstructBlockSource later uses to tell the two apart; their address records
                // only the length.
                if (block.IsBlank)
                {
                    checksum = block.IsZero ? ZeroBlockChecksum : InactiveBlockChecksum;
                    ppfId = 0;
                    address = new Lannoto.Store.Contracts.Blocks.BlankBlockAddress(block.PlaintextLength);
                }
                else
                {
                    // Stored blocks keep their real checksum split into two 64-bit halves and the
                    // PPF id and address from their location, which must be a PPFBlockLocation or
                    // the cast throws.
                    checksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);
                    var concreteLocation = (Lannoto.Store.Contracts.Blocks.PPFBlockLocation)block.SharedBlock.Location;
                    ppfId = concreteLocation.PPFId;
                    address = concreteLocation.Address;
                }

                var sql = this.PrepareSql(
                    "INSERT INTO interimmap" + fileId + // IMPORTANT: No whitespace!
                    " (OffsetInSource, PlaintextLength, PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, FirstUsed) " +
                    "VALUES (@O, @L, @P, @Q, @PI, @BA, @F)",
                    new SqlParameter("@O", DbType.Int64, block.OffsetInSource),
                    new SqlParameter("@L", DbType.Int64, block.PlaintextLength),
                    new SqlParameter("@P", DbType.Int64, checksum.Item1),
                    new SqlParameter("@Q", DbType.Int64, checksum.Item2),
                    new SqlParameter("@PI", DbType.Int32, ppfId),
                    new SqlParameter("@BA", DbType.Binary, Blocks.BlockAddressSerializer.Serialize(address)),
                    new SqlParameter("@F", DbType.Int64, block.SharedBlock.FirstUsed));

                // A duplicate offset or a missing table ends here as an exception and is wrapped
                // as TrackingBlockInBackupDatabaseFailed.
                var result = sql.ExecuteNonQuery();
                if (result != 1)
                    throw new InvalidOperationException($"INSERT affected {result} rows instead of 1");
            }
            catch (Exception ex)
            {
                throw new StoreDatabaseException("TrackingBlockInBackupDatabaseFailed", ex);
            }
        }

        /// <summary>
        /// Yields block info in block ascending offset order.
        /// </summary>
        public IEnumerable<BlockInfo> ReadAll(long fileId)
        {
            // As an iterator, nothing runs until enumeration starts, and the reader stays open
            // until the caller finishes or disposes the enumeration.
            var sql = this.PrepareSql(
                "SELECT OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, PlaintextLength, FirstUsed " +
                "FROM interimmap" + fileId + " " + // IMPORTANT: No whitespace!
                "ORDER BY OffsetInSource");

            using (var reader = sql.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Column ordinals follow the SELECT list: 1 and 2 are the checksum halves, 0
                    // the offset, 5 the length, 3 the PPF id, 4 the address, 6 FirstUsed.
                    var block = ConstructBlockSource(
                        reader.GetInt64(1),
                        reader.GetInt64(2),
                        reader.GetInt64(0),
                        reader.GetInt32(5),
                        reader.GetInt32(3),
                        reader.GetFieldValue<byte[]>(4),
                        reader.GetInt64(6));
                    yield return block;
                }
            }
        }

        /// <summary>
        /// Splits the offset-ordered blocks into groups that are both contiguous and at most
        /// maxGroupSize long; First and Last flags mark where a contiguous run starts and ends.
        /// </summary>
        public IEnumerable<BlockGroup> ReadAllInContiguousGroups(long fileId, int maxGroupSize)
        {
            // Because this is an iterator, this check throws on the first MoveNext, not at the
            // call.
            if (maxGroupSize <= 0)
                throw new ArgumentOutOfRangeException(
                    "maxGroupSize", maxGroupSize, "Maximum group size must be positive");

            var blockRows = new List<BlockInfo>();
            BlockInfo previousBlock = null;
            BlockGroup.Delineations currentGroupDelineation = BlockGroup.Delineations.First;
            foreach (var block in this.ReadAll(fileId))
            {
                // A gap means this block does not start where the previous one ended; the gap
                // check wins over the size check, so the group before a gap always carries Last.
                if (previousBlock != null &&
                    block.OffsetInSource != previousBlock.OffsetInSource + previousBlock.PlaintextLength &&
                    blockRows.Count > 0)
                {
                    yield return new BlockGroup(blockRows, currentGroupDelineation | BlockGroup.Delineations.Last);
                    blockRows = new List<BlockInfo>();
                    currentGroupDelineation = BlockGroup.Delineations.First;
                }
                else if (blockRows.Count >= maxGroupSize)
                {
                    // A group cut only by size keeps its current flags without Last, and the next
                    // group gets no flags, marking it as a middle part of the same run.
                    yield return new BlockGroup(blockRows, currentGroupDelineation);
                    blockRows = new List<BlockInfo>();
                    currentGroupDelineation = 0;
                }

                // Trace with blocks at 0, 4, 8 and 20, each 4 long, maxGroupSize 2: [0,4] is
                // yielded as First by size, [8] as Last at the gap (12 is not 20), and [20] at the
                // end as First|Last.
                blockRows.Add(block);
                previousBlock = block;
            }

            // The final group is yielded with Last; an empty table yields no groups.
            if (blockRows.Count > 0)
                yield return new BlockGroup(blockRows, currentGroupDelineation | BlockGroup.Delineations.Last);
        }

        /// <summary>
        /// One batch of blocks from ReadAllInContiguousGroups, with flags telling whether it opens
        /// or closes a contiguous run.
        /// </summary>
        public class BlockGroup
        {
            public readonly IEnumerable<BlockInfo> Blocks;
            public readonly Delineations Delineation;

            public BlockGroup(IEnumerable<BlockInfo> blocks, Delineations delineation)
            {
                this.Blocks = blocks;
                this.Delineation = delineation;
            }

            /// <summary>
            /// First and Last throw on an empty sequence; groups built by ReadAllInContiguousGroups
            /// always hold at least one block.
            /// </summary>
            public long StartOffset => this.Blocks.First().OffsetInSource;
            /// <summary>
            /// End offset is the last block's NextOffsetInSource, so the range covers every block
            /// in the group.
            /// </summary>
            public long EndOffset => this.Blocks.Last().NextOffsetInSource;

            [Flags]
            public enum Delineations
            {
                First = 1,
                Last = 2,
            }
        }

        /// <summary>
        /// Reads a single block by offset.
        /// </summary>
        /// <exception cref="StoreDatabaseException">Thrown if something went wrong.</exception>
        /// <exception cref="InvalidOperationException">Thrown if no block was found</exception>
        internal BlockInfo Read(long fileId, long offsetInSource)
        {
            try
            {
                // Unlike ReadAll, this runs inside try, so every error, the not-found case
                // included, leaves as a StoreDatabaseException.
                var sql = this.PrepareSql(
                    "SELECT OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress, PlaintextLength, FirstUsed " +
                    "FROM interimmap" + fileId + " " + // IMPORTANT: No whitespace!
                    "WHERE OffsetInSource=@O");
                sql.Parameters.Add(new SqlParameter("@O", DbType.Int64, offsetInSource));

                BlockInfo result = null;
                using (var reader = sql.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        // OffsetInSource is the primary key, so at most one row comes back.
                        while (reader.Read())
                        {
                            result = this.ConstructBlockSource(
                                reader.GetInt64(1),
                                reader.GetInt64(2),
                                reader.GetInt64(0),
                                reader.GetInt32(5),
                                reader.GetInt32(3),
                                reader.GetFieldValue<byte[]>(4),
                                reader.GetInt64(6));
                        }
                    }
                }

                if (result == null)
                {
                    var errorMessage = $"Unable to find block for file ID {fileId} and offset {offsetInSource}";
                    Tracer.Info(errorMessage);
                    // This InvalidOperationException is caught just below and becomes the inner
                    // exception of ReadingBlockMetadataFailed.
                    throw new InvalidOperationException(errorMessage);
                }

                return result;
            }
            catch (Exception ex)
            {
                throw new StoreDatabaseException("ReadingBlockMetadataFailed", ex);
            }
        }

        /// <summary>
        /// Rebuilds a BlockInfo from one stored row and checks it; any inconsistency is reported as
        /// a corrupted database file.
        /// </summary>
        private BlockInfo ConstructBlockSource(
            long checksumPart1,
            long checksumPart2,
            long offsetInSourceFile,
            int plaintextLength,
            int ppfId,
            [NotNull] byte[] blockAddress,
            long firstUsed)
        {
            BlockInfo blockInfo = null;

            try
            {
                // The nested initializer sets FirstUsed on the SharedBlock that BlockInfo already
                // holds; it does not create a new one.
                blockInfo = new BlockInfo
                {
                    OffsetInSource = offsetInSourceFile,
                    PlaintextLength = plaintextLength,
                    SharedBlock =
                    {
                        FirstUsed = firstUsed
                    }
                };
                // A length of zero or less is rejected before anything else is decoded.
                if (plaintextLength <= 0)
                    throw new FormatException("Invalid block length: " + plaintextLength);

                // PPF id 0 is how InsertBlock marks a blank block; such rows need one of the two
                // sentinel checksums.
                if (ppfId == 0)
                {
                    // block is blank
                    if (checksumPart1 == ZeroBlockChecksum.Item1 && checksumPart2 == ZeroBlockChecksum.Item2)
                        blockInfo.Payload = BlockInfo.ZeroBlockPayload;
                    else if (checksumPart1 != InactiveBlockChecksum.Item1 || checksumPart2 != InactiveBlockChecksum.Item2)
                        throw new FormatException("Invalid checksum for blank block");

                    // The address is decoded only to check it: it must be a BlankBlockAddress
                    // whose length matches the row, so a 4096 row with a 2048 address throws, and
                    // the location is not kept on the block.
                    var kv = (Lannoto.Store.Contracts.Blocks.PPFBlockLocation)this.ConstructBlockLocation(
                        blockInfo.SharedBlock.PlaintextChecksum,
                        ppfId,
                        blockAddress);
                    var addressLength = ((Lannoto.Store.Contracts.Blocks.BlankBlockAddress)kv.Address).BlockLength;
                    if (blockInfo.PlaintextLength != addressLength)
                        throw new FormatException(
                            "Mismatch between block plaintext length and length stored in address. " +
                            $"Expected {blockInfo.PlaintextLength}, actual: {addressLength}");
                }
                else
                {
                    // block has location in PPF
                    blockInfo.SharedBlock.PlaintextChecksum = Converter.MergeChecksum(checksumPart1, checksumPart2);
                    // Non-blank rows get their checksum merged back from the two halves before the
                    // location is built from PPF id and address.
                    blockInfo.SharedBlock.Location =
                        this.ConstructBlockLocation(blockInfo.SharedBlock.PlaintextChecksum, ppfId, blockAddress);
                }
            }
            catch (Exception ex)
            {
                // blockInfo is null only when building the object itself failed; otherwise the
                // partial block is traced with the error.
                if (blockInfo != null)
                    Tracer.Fatal("Corrupted block in interim database", blockInfo, ex);
                throw new StoreDatabaseException("FileIsCorrupted", ex, this.Path);
            }

            return blockInfo;
        }

        protected override uint GetSchemaVersion()
        {
            // This version is being the LAST VERSION OF THE SCHEMA
            return 3;
        }

        /// <summary>
        /// Confirms the database matches the expected layout by querying each file table for its
        /// expected columns; any exception, such as a missing table or column, returns false.
        /// </summary>
        protected override bool VerifyDataConstraints()
        {
            var fileIds = new List<int>();
            // Ids are collected first and the reader closed before the per-table probes run.
            using (var cmd = new Command("SELECT Id FROM file", this.DbConnection))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                    fileIds.Add(reader.GetInt32(0));
            }

            foreach (int id in fileIds)
            {
                try
                {
                    using (var cmd = new Command(
                        "SELECT `OffsetInSource`, `PlaintextChecksum1`, `PlaintextChecksum2`, `PPFId`, `BlockAddress`, `FirstUsed` FROM `interimmap" + id.ToString(CultureInfo.InvariantCulture) + "` LIMIT 1",
                        this.DbConnection))
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Reading at most one row is enough to make a bad table or column fail.
                        while (reader.Read()) { }
                    }
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Steps run in sequence and each increments previousVersion, so a version-1 database
        /// passes through both the index step and the FirstUsed step.
        /// </summary>
        protected override void UpgradeSchema(uint previousVersion)
        {
            if (previousVersion == 1)
            {
                Tracer.Info("Upgrading schema from version 1 to 2");
                var sourceFiles = this.GetSourceFiles().ToArray();
                Tracer.Info($"{sourceFiles.Length} indexes need to be added");
                foreach (var sourceFile in sourceFiles)
                {
                    Tracer.Info($"Adding index", sourceFile);
                    var command = this.PrepareSql(
                        $"CREATE INDEX interimmap{sourceFile.Id}_PT1_IDX ON interimmap{sourceFile.Id} (PlaintextChecksum1)");
                    command.ExecuteNonQuery();

                    this.ResetCommandCache();
                }

                Tracer.Info("Added all indexes");
                previousVersion++;
                Tracer.Info($"Database version now is {previousVersion}.");
            }

            if (previousVersion == 2)
            {
                Tracer.Info("Upgrading schema from version 2 to 3");
                var sourceFiles = this.GetSourceFiles().ToArray();
                Tracer.Info($"{sourceFiles.Length} firstUsed need to be added");
                foreach (var sourceFile in sourceFiles)
                {
                    Tracer.Info($"Adding FirstUsed", sourceFile);
                    var command = this.PrepareSql(
                        $"ALTER TABLE interimmap{sourceFile.Id} ADD COLUMN FirstUsed INTEGER DEFAULT 0");
                    command.ExecuteNonQuery();

                    this.ResetCommandCache();
                }

                Tracer.Info("Added all fields");
                previousVersion++;
                Tracer.Info($"Database version now is {previousVersion}.");
            }

            // Any start version the steps did not reach, such as 0 or one above 3, ends with
            // NotSupportedException.
            if (previousVersion != this.GetSchemaVersion())
            {
                throw new NotSupportedException($"Upgrade from version {previousVersion} is not supported yet.");
            }            
        }

        /// <summary>
        /// The override has an empty body, so no vacuum runs for this database whatever interval is
        /// passed.
        /// </summary>
        public override void PerformPeriodicVacuum(TimeSpan vacuumInterval)
        {

        }

        /// <summary>
        /// Searches the given tables in list order for a row matching the block's checksum halves,
        /// PPF id and serialized address; the first hit wins.
        /// </summary>
        public bool BlockInLocationExists(BlockInfo block, IList<SourceFile> sortedSourceFiles)
        {

            Tuple<long, long> wokingChecksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);
            // The block must have a PPFBlockLocation; a blank block fails this cast.
            Lannoto.Store.Contracts.Blocks.PPFBlockLocation kv = (Lannoto.Store.Contracts.Blocks.PPFBlockLocation)block.SharedBlock.Location;
            int ppfID = kv.PPFId;
            byte[] ba = Blocks.BlockAddressSerializer.Serialize(kv.Address);

            foreach (var sourceFile in sortedSourceFiles)
            {
                var command = this.PrepareSql("SELECT PPFId, BlockAddress, FirstUsed " +
                "FROM interimmap" + sourceFile.Id.ToString(CultureInfo.InvariantCulture) +  // IMPORTANT: No whitespace!
                " WHERE BlockAddress = @BA " +
                " AND PlaintextChecksum1 = @P1 AND PlaintextChecksum2 = @P2 " +
                " AND PPFId = @PPF LIMIT 1",
                new SqlParameter("@P1", DbType.Int64, wokingChecksum.Item1),
                new SqlParameter("@P2", DbType.Int64, wokingChecksum.Item2),
                new SqlParameter("@PPF", DbType.Int64, ppfID),
                new SqlParameter("@BA", System.Data.DbType.Binary, ba));
                using (var reader = command.ExecuteReader())
                {                    
                    if (reader.Read())
                    {
                        // On a match, the block takes FirstUsed and a rebuilt location from the
                        // stored row before returning true.
                        block.SharedBlock.FirstUsed = reader.GetInt64(2);
                        block.SharedBlock.Location = ConstructBlockLocation(block.SharedBlock.PlaintextChecksum, reader.GetInt32(0), reader.GetFieldValue<byte[]>(1));
                        return true;
                    }
                }
            }
             
            // Returns false when no table in the list holds the block; an empty list also gives
            // false.
            return false;
        }
    }


}
