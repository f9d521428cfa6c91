/*
 * Keeps one SQLite table per source file that maps each block's offset in the source to its
 * plaintext length and checksum, with the checksum stored as two 64-bit integers. InsertFile
 * creates the table and an index when a file is registered, and InsertBlock fills the table. The
 * readers list blocks in offset order, pick one offset per distinct content, or find every offset
 * that holds a given checksum. Blank blocks are stored under ZeroBlockChecksum and come back as
 * blocks with no checksum and the zero payload.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Store.Databases;
using Lannoto.Store.Utils;
using static Lannoto.Store.Databases.BaseMappingDatabase;

namespace Lannoto.Store.Operation.Providers.Restore {
    public class BlocksForTransferDatabase : BaseMappingDatabase {
        public BlocksForTransferDatabase(string path) : base(path) {
        }

        /// <summary>
        /// Registers the file through the base class first and uses the returned id as the table
        /// suffix, so id 7 gives table blockmap7 and index blockmap7_PT1_IDX. Any failure here,
        /// including a row count other than 1 from CREATE TABLE, surfaces as
        /// StoreDatabaseException.
        /// </summary>
        public override long InsertFile(string originalFilename, long sourceSize, long? sourceFileId = null) {
            var file = base.InsertFile(originalFilename, sourceSize, sourceFileId);

            try {
                var blockMap = this.PrepareSql(
                    $"CREATE TABLE blockmap{file} ("
                    + "OffsetInSource INTEGER NOT NULL, PlaintextLength INTEGER NOT NULL, PlaintextChecksum1 INTEGER NOT NULL, PlaintextChecksum2 INTEGER NOT NULL, PRIMARY KEY (OffsetInSource))",
                    (SQLiteParameter[])null);

                var rows = blockMap.ExecuteNonQuery();

                ResetCommandCache();

                if (rows != 1)
                    throw new InvalidOperationException($"CREATE TABLE returned {rows} instead of 1");

                // The index on the first checksum half supports the checksum equality lookups in
                // ReadDeduplicatedBlocks.
                var index = this.PrepareSql(
                    $"CREATE INDEX blockmap{file}_PT1_IDX ON blockmap{file} (PlaintextChecksum1)", (SQLiteParameter[])null);

                index.ExecuteNonQuery();

                ResetCommandCache();

                return file;
            } catch (Exception ex) {
                throw new StoreDatabaseException("AddingFileToTheBackupFailed", ex);
            }
        }

        public override void InsertBlock(long fileId, BlockInfo block) {
            try {
                Tuple<long, long> checksum;
                // Blank blocks have no shared checksum to split, so they get the fixed
                // ZeroBlockChecksum pair, which CreateBlockInfo recognises when reading.
                if (block.IsBlank)
                    checksum = ZeroBlockChecksum;
                else
                    checksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);

                // OffsetInSource is the primary key, so inserting the same offset twice for one
                // file fails and is rethrown as StoreDatabaseException.
                var command = this.PrepareSql(
                    $"INSERT INTO blockmap{fileId} (OffsetInSource, PlaintextLength, PlaintextChecksum1, PlaintextChecksum2) "
                    + $"VALUES (@O, @L, @P, @Q)",
                    new Database.SqlParameter("@O", System.Data.DbType.Int64, block.OffsetInSource),
                    new Database.SqlParameter("@L", System.Data.DbType.Int64, block.PlaintextLength),
                    new Database.SqlParameter("@P", System.Data.DbType.Int64, checksum.Item1),
                    new Database.SqlParameter("@Q", System.Data.DbType.Int64, checksum.Item2));

                var rows = command.ExecuteNonQuery();

                if (rows != 1)
                    throw new InvalidOperationException($"INSERT affected {rows} rows instead of 1");
            } catch (Exception ex) {
                throw new StoreDatabaseException("TrackingBlockInBackupDatabaseFailed", ex);
            }
        }

        /// <summary>
        /// Lazily yields every block of the file in ascending offset order, tagging each with the
        /// file id narrowed to int. The reader stays open until enumeration ends or the enumerator
        /// is disposed.
        /// </summary>
        public IEnumerable<BlockInfo> ReadAll(long fileId) {
            var query = this.PrepareSql("SELECT OffsetInSource, PlaintextChecksum1, PlaintextChecksum2, PlaintextLength" +
                " FROM blockmap" + fileId.ToString(CultureInfo.InvariantCulture)
                + " ORDER BY OffsetInSource", (SQLiteParameter[])null);

            using var reader = query.ExecuteReader();

            while (reader.Read()) {
                var block = CreateBlockInfo(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2), reader.GetInt32(3));
                block.SourceFileId = (int)fileId;
                yield return block;
            }
        }

        /// <summary>
        /// Yields the lowest offset of each distinct checksum pair in ascending order, so each
        /// content appears once. For example, offsets 0, 4096 and 8192 holding checksums A, B and A
        /// yield 0 and 4096. All blank blocks share the zero pair and collapse to one offset.
        /// </summary>
        public IEnumerable<long> GetDistinctBlockOffsets(long fileId) {
            var query = this.PrepareSql(
                "SELECT MIN(OffsetInSource) AS MinOffsetInSource"
                + $" FROM blockmap{fileId}"
                + " GROUP BY PlaintextChecksum1, PlaintextChecksum2 ORDER BY MinOffsetInSource",
                (SQLiteParameter[])null);

            using var reader = query.ExecuteReader();
            while (reader.Read()) {
                yield return reader.GetInt64(0);
            }
        }

        /// <summary>
        /// Yields the offset and length of every block in the file whose checksum equals the given
        /// one, in offset order. Each returned block carries the caller's checksum array rather
        /// than one rebuilt from the row.
        /// </summary>
        public IEnumerable<BlockInfo> ReadDeduplicatedBlocks(long fileId, byte[] plaintextChecksum) {
            (var plaintextChecksum1, var plaintextChecksum2) = Converter.SplitChecksum(plaintextChecksum);

            var query = this.PrepareSql("SELECT OffsetInSource, PlaintextLength "
                + $" FROM blockmap{fileId}"
                + " WHERE PlaintextChecksum1 = @P1 AND PlaintextChecksum2 = @P2 ORDER BY OffsetInSource",
                    new Database.SqlParameter("@P1", System.Data.DbType.Int64, plaintextChecksum1),
                    new Database.SqlParameter("@P2", System.Data.DbType.Int64, plaintextChecksum2));

            using var reader = query.ExecuteReader();

            while (reader.Read())
                yield return CreateBlockInfo(reader.GetInt64(0), plaintextChecksum, reader.GetInt32(1));
        }

        /// <summary>
        /// Turns a stored row back into a block. The zero pair means a blank block, returned with a
        /// null checksum and ZeroBlockPayload; any other pair is merged back into checksum bytes
        /// and leaves the payload null.
        /// </summary>
        static BlockInfo CreateBlockInfo(long offsetInSource, long plaintextChecksum1, long plaintextChecksum2, int plaintextLength) {
            byte[] plaintextChecksum = null;
            byte[] payload = null;

            if (plaintextChecksum1 == ZeroBlockChecksum.Item1 && plaintextChecksum2 == ZeroBlockChecksum.Item2) {
                plaintextChecksum = null;
                payload = BlockInfo.ZeroBlockPayload;
            } else {
                plaintextChecksum = Converter.MergeChecksum(plaintextChecksum1, plaintextChecksum2);
            }

            var block = CreateBlockInfo(offsetInSource, plaintextChecksum, plaintextLength);
            block.Payload = payload;

            return block;
        }

        static BlockInfo CreateBlockInfo(long offsetInSource, byte[] plaintextChecksum, int plaintextLength) =>
            new BlockInfo() {
                OffsetInSource = offsetInSource,
                SharedBlock = new BlockShared() {
                    PlaintextChecksum = plaintextChecksum
                },
                PlaintextLength = plaintextLength
            };
    }
}
