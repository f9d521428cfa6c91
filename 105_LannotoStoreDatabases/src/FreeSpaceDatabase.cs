/*
 * Keeps a SQLite table of free regions in a raw data file, one row per region as offset and
 * length, where the row with the highest offset is the expansion chunk and ends exactly at
 * long.MaxValue. Allocate carves space from one chunk held in memory and writes the chunk's
 * shrunken remainder back through UpdateChunk when it runs out or on Flush. Reclaim returns
 * regions and merges them with adjacent rows, and MarkAsUsed and ConstructFreeSpaceWithGivenBlocks
 * remove or rebuild free space from known blocks. Each stored block takes its length plus 64
 * bytes. The expansion chunk's offset and length are cached in fields that are loaded after open,
 * reloaded after rollback, and kept current by the methods that move that chunk.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Collections.Generic;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Databases
{
    /// <summary>
    /// Free-space table for one raw data file, with an in-memory allocation cursor over a single
    /// chunk and cached expansion-chunk bounds that must match the table's last row.
    /// </summary>
    public class FreeSpaceDatabase : Database
    {
        // Expand the free space to this end
        long expandOffset, expandLength;
        /// <summary>
        /// The chunk currently being allocated from. Its allocations live only in memory until
        /// UpdateChunk writes them, either from Allocate when the chunk is too small or from Flush,
        /// and null means the next Allocate queries the table again.
        /// </summary>
        FreeSpaceChunk freeSpaceChunk;
        /// <summary>
        /// When true, creation inserts no initial row and open does not read the expansion chunk,
        /// so the table and the cached expansion fields stay empty until something fills them.
        /// </summary>
        public bool CreateEmptyFreeSpaceDatabase;



        public FreeSpaceDatabase (string path) : base (path)
        {
        }


        /// <summary>
        /// Everything before the expansion chunk counts as file content, so the size is the
        /// expansion chunk's start. Allocations from an unflushed expansion chunk do not move this
        /// value until UpdateChunk runs.
        /// </summary>
        public long RawDataFileSize {
            get {
                CheckConnectionState ();

                return expandOffset;
            }
        }

        /// <summary>
        /// Returns the file offset for a block of blockLength bytes and reserves blockLength + 64
        /// bytes there. The reservation is counted only in the held chunk until it is written back.
        /// For example, blockLength 100 on a fresh chunk (1000, 500) returns 1000 and leaves
        /// DataFileOffset 1164 and Available 336. Any failure, including a full file, is rethrown
        /// wrapped in StoreDatabaseException.
        /// </summary>
        public long Allocate (int blockLength)
        {
            try {
                int allocateDataFileSpace = blockLength + 64;

                bool newChunk = false;
                if (freeSpaceChunk == null) {
                    freeSpaceChunk = FindChunk (allocateDataFileSpace);
                    newChunk = true;
                } else if (freeSpaceChunk.Available < allocateDataFileSpace) {
                    Tracer.Info(string.Format("Updating chunk: offset={0}..{1} length={2}", freeSpaceChunk.ChunkOffset, freeSpaceChunk.DataFileOffset, freeSpaceChunk.ChunkLength), this, "Allocate");

                    UpdateChunk (freeSpaceChunk);
                    freeSpaceChunk = FindChunk (allocateDataFileSpace);
                    newChunk = true;
                }

                if (newChunk) {
                    Tracer.Info(string.Format("New chunk: offset={0} length={1}", freeSpaceChunk.ChunkOffset, freeSpaceChunk.ChunkLength), this, "Allocate");
                }

                // The offset has to be read before Allocate advances it, because DataFileOffset
                // moves forward by the reserved amount.
                long offset = freeSpaceChunk.DataFileOffset;
                freeSpaceChunk.Allocate (allocateDataFileSpace);
                return offset;
            } catch (Exception e) {
                throw new StoreDatabaseException ("AllocatingSpaceInBackupDataFileFailed", e);
            }
        }

        /// <summary>
        /// True while the held chunk is the expansion chunk, meaning allocations are growing the
        /// file rather than filling holes.
        /// </summary>
        public bool IsExpanding {
            get {
                return freeSpaceChunk != null && freeSpaceChunk.ChunkOffset == expandOffset;
            }
        }

        /// <summary>
        /// Gives -1 when no chunk is held, for example after Flush or before the first Allocate.
        /// </summary>
        public long NextUnallocatedOffset {
            get {
                return freeSpaceChunk == null ? -1 : freeSpaceChunk.DataFileOffset;
            }
        }

        /// <summary>
        /// Writes the held chunk back and drops it. The table then reflects every allocation so
        /// far, and the next Allocate starts with a fresh query.
        /// </summary>
        public void Flush ()
        {
            try {
                if (freeSpaceChunk != null) {
                    Tracer.Info(string.Format("Updating chunk: offset={0}..{1} length={2}", freeSpaceChunk.ChunkOffset, freeSpaceChunk.DataFileOffset, freeSpaceChunk.ChunkLength), this, "Flush");

                    UpdateChunk (freeSpaceChunk);
                    freeSpaceChunk = null;
                }
            } catch (Exception e) {
                throw new StoreDatabaseException ("UpdatingFreeSpaceDatabaseFailed", e);
            }
        }

        /// <summary>
        /// Picks the largest non-expansion row of at least minimumLength, so holes are reused
        /// before the file grows. Only when none fits does it fall back to the cached expansion
        /// chunk, and it throws "DataFileFinallyFull" if even that is shorter than minimumLength.
        /// </summary>
        public FreeSpaceChunk FindChunk (long minimumLength)
        {
            CheckConnectionState ();

            if (minimumLength <= 0) {
                throw new ArgumentOutOfRangeException (nameof (minimumLength));
            }

            SQLiteCommand find;

            // Commands are built once and cached by name. Their parameter values are set again on
            // every call, so no value carries over from a previous use.
            find = GetCachedCommand ("find");
            if (find == null) {
                find = new SQLiteCommand ("select offset,length from freespace where offset != @B and length >= @A order by length desc limit 1");
                find.Parameters.Add ("@A", DbType.Int64);
                find.Parameters.Add ("@B", DbType.Int64);
                CacheCommand ("find", find);
            }

            find.Parameters ["@A"].Value = minimumLength;
            // Skip the expansion chunk, it is only used when no other chunk fits
            find.Parameters ["@B"].Value = expandOffset;

            using (SQLiteDataReader reader = find.ExecuteReader (CommandBehavior.SingleResult)) {
                if (reader.Read ()) {
                    return new FreeSpaceChunk (reader.GetInt64 (0), reader.GetInt64 (1));
                } else {
                    if (expandLength < minimumLength) {
                        throw new StoreDatabaseException ("DataFileFinallyFull");
                    }

                    return new FreeSpaceChunk (expandOffset, expandLength);
                }
            }
        }


        /// <summary>
        /// Returns the start of the free row that contains offset, or offset itself when offset
        /// lies in used space. For example, with a row (1000, 500), offset 1200 gives 1000 and
        /// offset 1600 gives 1600.
        /// </summary>
        internal long GetRdfThreshold (long offset)
        {
            CheckConnectionState ();

            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }

            var chunkQuery = GetCachedCommand("GetRdfThreshold");
            if (chunkQuery == null)
            {
                chunkQuery = new SQLiteCommand("select offset from freespace where offset<=@A and (offset + length) > @A");

                chunkQuery.Parameters.Add("@A", DbType.Int64);
                CacheCommand("GetRdfThreshold", chunkQuery);
            }

            chunkQuery.Parameters["@A"].Value = offset;

            using (SQLiteDataReader reader = chunkQuery.ExecuteReader (CommandBehavior.SingleResult))
            {
                return reader.Read() ? reader.GetInt64(0) : offset;
            }
        }

        /// <summary>
        /// Unlike FindChunk, this takes the lowest-offset row that is long enough, including the
        /// expansion chunk, and returns null instead of throwing when nothing fits.
        /// </summary>
        internal FreeSpaceChunk FindFirstFit(long length)
        {
            CheckConnectionState();

            if (length <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            var find = GetCachedCommand("findfirstfit");
            if (find == null)
            {
                find = new SQLiteCommand("select `offset`,`length` from `freespace` where `length` >= @A order by `offset` asc limit 1");
                find.Parameters.Add("@A", DbType.Int64);
                CacheCommand("findfirstfit", find);
            }

            find.Parameters["@A"].Value = length;

            using (SQLiteDataReader reader = find.ExecuteReader(CommandBehavior.SingleResult))
            {
                return reader.Read() ? new FreeSpaceChunk(reader.GetInt64(0), reader.GetInt64(1)) : null;
            }
        }

        /// <summary>
        /// Saves a chunk's unallocated remainder by moving its row's start forward by the amount
        /// used. The row's key changes from ChunkOffset to DataFileOffset, which lies inside the
        /// same region, so it cannot collide with another row.
        /// </summary>
        public void UpdateChunk (FreeSpaceChunk chunk)
        {
            CheckConnectionState ();

            if (chunk == null) {
                throw new ArgumentNullException (nameof(chunk));
            }

            SQLiteCommand verify, update, delete;

            // Verify it still exists
            verify = GetCachedCommand ("updateverify");
            if (verify == null) {
                verify = new SQLiteCommand ("select length from freespace where offset=@A");
                verify.Parameters.Add ("@A", DbType.Int64);
                CacheCommand ("updateverify", verify);
            }
            verify.Parameters ["@A"].Value = chunk.ChunkOffset;

            // The row must still have the offset and length the chunk was read with. Otherwise the
            // table changed underneath the held chunk, and writing the remainder would corrupt it.
            using (SQLiteDataReader reader = verify.ExecuteReader (CommandBehavior.SingleResult)) {
                if (!reader.Read ()) {
                    throw new StoreDatabaseException ("FreeSpaceChunkDoesNotExistInDB");
                }

                if (reader.GetInt64 (0) != chunk.ChunkLength) {
                    throw new StoreDatabaseException ("FreeSpaceChunkExistsButHasDifferentLength");
                }
            }

            update = GetCachedCommand ("update");
            if (update == null) {
                update = new SQLiteCommand ("update freespace set offset = @A, length = @B where offset = @C");
                update.Parameters.Add ("@A", DbType.Int64);
                update.Parameters.Add ("@B", DbType.Int64);
                update.Parameters.Add ("@C", DbType.Int64);
                CacheCommand ("update", update);
            }

            delete = GetCachedCommand ("delete");
            if (delete == null) {
                delete = new SQLiteCommand ("delete from freespace where offset = @A");
                delete.Parameters.Add ("@A", DbType.Int64);
                CacheCommand ("delete", delete);
            }

            // The expansion row is always kept even when it reaches zero length, and the cached
            // bounds move with it so FindChunk and IsExpanding keep recognising it.
            if (chunk.ChunkOffset == expandOffset) {
                update.Parameters ["@A"].Value = chunk.DataFileOffset;
                update.Parameters ["@B"].Value = chunk.Available;
                update.Parameters ["@C"].Value = chunk.ChunkOffset;
                update.ExecuteNonQuery ();

                expandOffset = chunk.DataFileOffset;
                expandLength = chunk.Available;
            } else if (chunk.Available != 0) {
                update.Parameters ["@A"].Value = chunk.DataFileOffset;
                update.Parameters ["@B"].Value = chunk.Available;
                update.Parameters ["@C"].Value = chunk.ChunkOffset;
                update.ExecuteNonQuery ();
            } else { // delete
                delete.Parameters ["@A"].Value = chunk.ChunkOffset;
                delete.ExecuteNonQuery ();
            }
        }

        /// <summary>
        /// Returns [offset, offset + length) to the free space and merges it with a row ending
        /// exactly at offset and a row starting exactly at offset + length. The three-way check
        /// rejects negative offsets, empty lengths and ranges whose end would overflow long.
        /// </summary>
        public void Reclaim (long offset, long length)
        {
            try {
                CheckConnectionState ();

                if (offset < 0) {
                    throw new ArgumentOutOfRangeException (nameof(offset));
                } else if (length < 1) {
                    throw new ArgumentOutOfRangeException (nameof(length));
                } else if (long.MaxValue - length < offset) {
                    throw new ArgumentOutOfRangeException (nameof(length));
                }

                SQLiteCommand find;

                find = GetCachedCommand ("reclaimsearch");
                if (find == null) {
                    // Two statements in one command, read through NextResult: the nearest row
                    // starting before the range, and the nearest row starting at or after its end.
                    find = new SQLiteCommand ("select offset,length from freespace where offset < @A order by offset desc limit 1;select offset,length from freespace where offset >= @B order by offset limit 1");
                    find.Parameters.Add ("@A", DbType.Int64);
                    find.Parameters.Add ("@B", DbType.Int64);
                    CacheCommand ("reclaimsearch", find);
                }

                // Both -1 or none -1, check with the first one
                long pOffset = -1, pLength = -1;
                // Both -1 or none -1, check with the first one
                long nOffset = -1, nLength = -1;

                find.Parameters ["@A"].Value = offset;
                find.Parameters ["@B"].Value = offset + length;
                using (SQLiteDataReader reader = find.ExecuteReader()) {
                    if (reader.Read ()) {
                        pOffset = reader.GetInt64 (0);
                        pLength = reader.GetInt64 (1);
                    }
                    reader.NextResult ();
                    if (reader.Read ()) {
                        nOffset = reader.GetInt64 (0);
                        nLength = reader.GetInt64 (1);
                    }
                }

                // Discard the previous part unless it's a match
                if (pOffset + pLength != offset) {
                    pOffset = pLength = -1;
                }
                // Discard the next part unless it's a match
                if (offset + length != nOffset) {
                    nOffset = nLength = -1;
                }

                // Both neighbours touch. For example, rows (100, 50) and (200, 80) with a reclaim
                // of (150, 50) delete the row at 200 and set the row at 100 to length 180. If the
                // next row was the expansion chunk, the expansion chunk now starts at the previous
                // row.
                if (pOffset != -1 && nOffset != -1) {
                    SQLiteCommand mergeboth;

                    mergeboth = GetCachedCommand ("mergeboth");
                    if (mergeboth == null) {
                        mergeboth = new SQLiteCommand ("delete from freespace where offset = @A;update freespace set length = @B where offset = @C");
                        mergeboth.Parameters.Add ("@A", DbType.Int64);
                        mergeboth.Parameters.Add ("@B", DbType.Int64);
                        mergeboth.Parameters.Add ("@C", DbType.Int64);
                        CacheCommand ("mergeboth", mergeboth);
                    }

                    long mergedLength = length + pLength + nLength;

                    mergeboth.Parameters ["@A"].Value = nOffset;
                    mergeboth.Parameters ["@B"].Value = mergedLength;
                    mergeboth.Parameters ["@C"].Value = pOffset;
                    mergeboth.ExecuteNonQuery ();

                    if (nOffset == expandOffset) {
                        expandOffset = pOffset;
                        expandLength = mergedLength;
                    }
                } else if (pOffset == -1 && nOffset == -1) {
                    SQLiteCommand mergeneither;

                    mergeneither = GetCachedCommand ("mergeneither");
                    if (mergeneither == null) {
                        mergeneither = new SQLiteCommand ("insert into freespace(offset,length) values (@A, @B)");
                        mergeneither.Parameters.Add ("@A", DbType.Int64);
                        mergeneither.Parameters.Add ("@B", DbType.Int64);
                        CacheCommand ("mergeneither", mergeneither);
                    }

                    mergeneither.Parameters ["@A"].Value = offset;
                    mergeneither.Parameters ["@B"].Value = length;
                    mergeneither.ExecuteNonQuery ();
                } else if (nOffset == -1) {
                    SQLiteCommand mergeleft;

                    mergeleft = GetCachedCommand ("mergeleft");
                    if (mergeleft == null) {
                        mergeleft = new SQLiteCommand ("update freespace set length = @A where offset = @B");
                        mergeleft.Parameters.Add ("@A", DbType.Int64);
                        mergeleft.Parameters.Add ("@B", DbType.Int64);
                        CacheCommand ("mergeleft", mergeleft);
                    }

                    mergeleft.Parameters ["@A"].Value = pLength + length;
                    mergeleft.Parameters ["@B"].Value = pOffset;
                    mergeleft.ExecuteNonQuery ();
                } else {
                    SQLiteCommand mergeright;

                    mergeright = GetCachedCommand ("mergeright");
                    if (mergeright == null) {
                        mergeright = new SQLiteCommand ("update freespace set offset = @A, length = @B where offset = @C");
                        mergeright.Parameters.Add ("@A", DbType.Int64);
                        mergeright.Parameters.Add ("@B", DbType.Int64);
                        mergeright.Parameters.Add ("@C", DbType.Int64);
                        CacheCommand ("mergeright", mergeright);
                    }

                    long mergedLength = nLength + length;

                    mergeright.Parameters ["@A"].Value = offset;
                    mergeright.Parameters ["@B"].Value = mergedLength;
                    mergeright.Parameters ["@C"].Value = nOffset;
                    mergeright.ExecuteNonQuery ();

                    if (nOffset == expandOffset) {
                        expandOffset = offset;
                        expandLength = mergedLength;
                    }
                }
            } catch (Exception e) {
                throw new StoreDatabaseException ("ReclaimingSpaceInBackupDataFileFailed", e);
            }
        }

        /// <summary>
        /// Reports usage below the expansion chunk's start (totalSize). Holes shorter than
        /// minHoleSize + 64 count as fragmented, and used space excludes all holes. With
        /// minHoleSize 0 nothing is split out, and the fourth value is 0.
        /// </summary>
        public static FreeSpaceMetaData GetMetadata (SQLiteConnection cnx, int fsDbId, long minHoleSize)
        {
            if (minHoleSize < 0) {
                throw new ArgumentOutOfRangeException (nameof (minHoleSize), minHoleSize, "Invalid hole size");
            }

            long totalSize = ReadValuesForInitialization(cnx).Item1;

            long adjustedHoleSize = minHoleSize + 64;
            long spaceInUse;
            FreeSpaceMetaData metaData;

            if (minHoleSize == 0) {
                using (var cmd = new SQLiteCommand("SELECT SUM(length) FROM freespace", cnx)) {
                    // The sum includes the expansion row, whose length is long.MaxValue -
                    // totalSize, so subtracting from long.MaxValue gives totalSize minus all other
                    // holes. For example, expansion at 1000 plus one hole of 100 gives 900.
                    spaceInUse = long.MaxValue - (long) cmd.ExecuteScalar();
                    metaData = new FreeSpaceMetaData(fsDbId, totalSize, spaceInUse, 0);
                }
            } else {
                // offset < totalSize excludes the expansion row. The GROUP BY yields at most two
                // rows, short holes and long holes, each with its sum and maximum length.
                using (var cmd = new SQLiteCommand("SELECT SUM(length), MAX(length) FROM freespace WHERE offset < @fileSize GROUP BY length < @mhs ORDER BY MAX(length)", cnx)) {
                    cmd.Parameters.Add(new SQLiteParameter("@fileSize", DbType.Int64) { Value = totalSize });
                    cmd.Parameters.Add(new SQLiteParameter("@mhs", DbType.Int64) { Value = adjustedHoleSize });

                    long biggerSize = 0;
                    long fragmentedSize = 0;
                    using (SQLiteDataReader reader = cmd.ExecuteReader()) {
                        while (reader.Read()) {
                            long length = reader.GetInt64(0);
                            // A group's maximum tells which group it is. For example, totalSize
                            // 10000, holes 50, 30 and 500 with minHoleSize 100 (threshold 164)
                            // give fragmented 80, bigger 500 and used 9420.
                            if (reader.GetInt64(1) < adjustedHoleSize) {
                                fragmentedSize = length;
                            } else {
                                biggerSize = length;
                            }
                        }
                    }

                    long spaceUsedFromTail = totalSize - biggerSize - fragmentedSize;
                    metaData = new FreeSpaceMetaData(fsDbId, totalSize, spaceUsedFromTail, fragmentedSize);
                }
            }

            return metaData;
        }

        /// <summary>
        /// Instance form that uses this database's open connection and wraps any failure in
        /// StoreDatabaseException.
        /// </summary>
        public FreeSpaceMetaData GetMetadata (int fsDbId, long minHoleSize)
        {
            try {
                CheckConnectionState ();

                return GetMetadata (DbConnection, fsDbId, minHoleSize);
            } catch (Exception e) {
                throw new StoreDatabaseException ("RetrievingBackupDataFileMetadataFailed", e);
            }
        }

        /// <summary>
        /// Lazily yields every row, expansion chunk included. Because it is an iterator, the
        /// connection check and the query run only when enumeration starts, and the reader stays
        /// open until enumeration ends.
        /// </summary>
        public IEnumerable<FreeSpaceChunk> GetAllFreeSpaceChunks (bool ascending = true)
        {
            CheckConnectionState ();

            string orderKeyword = ascending ? "asc" : "desc";
            SQLiteCommand getAll = GetCachedCommand ("getall" + orderKeyword);
            if (getAll == null) {
                getAll = new SQLiteCommand ("select `offset`, `length` from `freespace` order by `offset` " + orderKeyword);
                CacheCommand ("getall" + orderKeyword, getAll);
            }

            using (SQLiteDataReader reader = getAll.ExecuteReader()) {
                while (reader.Read()) {
                    yield return new FreeSpaceChunk(reader.GetInt64(0), reader.GetInt64(1));
                }
            }
        }

        /// <summary>
        /// Yields rows overlapping the half-open range [rdfOffset, rdfOffset + rdfLength), with 64
        /// added to rdfLength by default to match what each block occupies. For example, offset
        /// 1000 and length 100 give end 1164, so a row at 1164 does not intersect.
        /// </summary>
        internal IEnumerable<FreeSpaceChunk> GetIntersectingChunks (long rdfOffset, long rdfLength, bool addRdfHeaderLength = true)
        {
            if (addRdfHeaderLength) {
                rdfLength += 64;
            }
            long rdfEnd = rdfOffset + rdfLength;

            SQLiteCommand getAll = PrepareSql (
                "SELECT offset, length FROM Freespace WHERE @end > offset AND (offset + length) > @start",
                new SqlParameter ("@start", DbType.Int64, rdfOffset),
                new SqlParameter ("@end", DbType.Int64, rdfEnd));

            using (SQLiteDataReader reader = getAll.ExecuteReader()) {
                while (reader.Read()) {
                    yield return new FreeSpaceChunk(reader.GetInt64(0), reader.GetInt64(1));
                }
            }
        }

        /// <summary>
        /// Schema version of the freespace table and its index.
        /// </summary>
        protected override uint GetSchemaVersion ()
        {
            return 1;
        }

        /// <summary>
        /// The offset primary key keeps row starts unique, and the descending length index serves
        /// FindChunk's largest-first search.
        /// </summary>
        protected override DatabaseSchemaItem[] GetSchemaItems ()
        {
            return new[] {
                new DatabaseSchemaItem (
                    name: "freespace",
                    tableName: "freespace",
                    type: DatabaseSchemaItemType.Table,
                    createStatement: "CREATE TABLE freespace (offset integer primary key, length integer not null)"),
                new DatabaseSchemaItem (
                    name: "index_length",
                    tableName: "freespace",
                    type: DatabaseSchemaItemType.Index,
                    createStatement: "CREATE INDEX index_length on freespace (length DESC)"),
            };
        }

        /// <summary>
        /// Accepts the table only if its highest-offset row reaches exactly long.MaxValue, the
        /// expansion-chunk rule every other method depends on. An empty table fails.
        /// </summary>
        protected override bool VerifyDataConstraints ()
        {
            using (SQLiteCommand expVerify = new SQLiteCommand ("select offset,length from freespace order by offset desc limit 1", DbConnection))
            using (SQLiteDataReader expReader = expVerify.ExecuteReader(CommandBehavior.SingleResult))
            {
                if (!expReader.Read ()) {
                    return false;
                }

                long expandOffset = expReader.GetInt64 (0), expandLength = expReader.GetInt64 (1);
                if (expandOffset + expandLength != long.MaxValue) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A new database starts as one free row covering the whole addressable range (0,
        /// long.MaxValue) unless an empty table was requested.
        /// </summary>
        protected override void PostCreateInitialization ()
        {
            if (!CreateEmptyFreeSpaceDatabase) {
                using (SQLiteCommand add = new SQLiteCommand ("insert into freespace (offset, length) values (0," + long.MaxValue.ToString(CultureInfo.InvariantCulture) + ")", DbConnection)) {
                    add.ExecuteNonQuery ();
                }
            }
        }

        /// <summary>
        /// Reads the highest-offset row, which is the expansion chunk, and throws
        /// "FreeSpaceDatabaseEmpty" when the table has no rows.
        /// </summary>
        private static (long,long) ReadValuesForInitialization (SQLiteConnection DbConnection)
        {
            using (SQLiteCommand getExpData = new SQLiteCommand ("select offset,length from freespace order by offset desc limit 1", DbConnection)) {
                using (SQLiteDataReader reader = getExpData.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SingleRow)) {

                    if (!reader.Read ()) {
                        throw new StoreDatabaseException ("FreeSpaceDatabaseEmpty");
                    }

                    return (reader.GetInt64 (0), reader.GetInt64 (1));
                }
            }
        }

        protected override void PostOpenInitialization ()
        {
            if (!CreateEmptyFreeSpaceDatabase) {
                (expandOffset, expandLength) = ReadValuesForInitialization(DbConnection);
            }
        }

        /// <summary>
        /// expandOffset and expandLength are cached copies of the table's last row, so after a
        /// rollback they must be re-read to match the restored rows.
        /// </summary>
        protected override void PostRollbackTransaction ()
        {
            // This method reverts any changes that might have been made to the database after creation
            // Always call the post open initialization as it has all the necessary methods to do so
            PostOpenInitialization ();
        }

        /// <summary>
        /// Removes the span [blockOffset, blockOffset + treatedLength + 64) from every free row it
        /// overlaps and returns whether any row overlapped. Arithmetic is checked, so an overflow
        /// throws OverflowException instead of wrapping.
        /// </summary>
        public bool MarkAsUsed (long blockOffset, int treatedLength)
        {
            if (blockOffset < 0) {
                throw new ArgumentOutOfRangeException (nameof (blockOffset));
            }
            if (treatedLength <= 0) {
                throw new ArgumentOutOfRangeException (nameof (treatedLength));
            }

            bool found = false;

            int blockLength = checked(treatedLength + 64);
            long blockEnd = checked(blockOffset + blockLength);

            void PrepareAndExecute(string sql, params SQLiteParameter[] parameters)
            {
                PrepareSql(sql, parameters).ExecuteNonQuery();
            }

            using (var chunkReader = PrepareSql(
                "SELECT offset, length FROM freespace WHERE @U > offset AND offset + length > @O",
                new SqlParameter("@O", DbType.Int64, blockOffset), new SqlParameter("@U", DbType.Int64, blockEnd)).ExecuteReader()) {

                while (chunkReader.Read()) {
                    found = true;

                    long chunkOffset = chunkReader.GetInt64(0);
                    long chunkLength = chunkReader.GetInt64(1);

                    // Every returned row overlaps the block, so a row starting earlier keeps only
                    // its part before blockOffset. For example, (0, long.MaxValue) with a block at
                    // 1000 of treated length 100 becomes (0, 1000).
                    if (chunkOffset < blockOffset) { // Chunk contains block in the middle or block reaches chunk end.
                        // Shorten the chunk
                        PrepareAndExecute(
                            "UPDATE freespace SET length = @L WHERE offset = @O", 
                            new SqlParameter("@O", DbType.Int64, chunkOffset),
                            new SqlParameter("@L", DbType.Int64, checked(blockOffset - chunkOffset)));
                    } else { // Chunk starts after or at offset. Chunk is either overlapped entirely by block or block is at the start.
                        // Delete the chunk
                        PrepareAndExecute(
                            "DELETE FROM freespace WHERE offset = @O", 
                            new SqlParameter("@O", DbType.Int64, chunkOffset));
                    }

                    // The part of the row past the block end survives as a new row. In the example
                    // above this inserts (1164, long.MaxValue - 1164), the new expansion chunk.
                    if (checked(blockOffset + blockLength < chunkOffset + chunkLength)) {
                        // Create a new chunk
                        PrepareAndExecute(
                            "INSERT INTO freespace (offset, length) VALUES (@O, @L)",
                            new SqlParameter("@O", DbType.Int64, checked(blockOffset + blockLength)),
                            new SqlParameter("@L", DbType.Int64, checked(chunkOffset + chunkLength - (blockOffset + blockLength))));
                    }
                }
            }

            // If the block reached into the expansion chunk, the cached bounds are moved to start
            // at the block end and still reach long.MaxValue.
            if (expandOffset < blockEnd) {
                expandOffset = blockEnd;
                expandLength = checked(long.MaxValue - blockEnd);
            }

            return found;
        }

        /// <summary>
        /// Inserts a row exactly as given, with no merging with neighbours and no update of the
        /// expansion fields, which the caller is responsible for.
        /// </summary>
        private void InsertVerbatimChunk(long chunkOffset, long chunkLength)
        {
            if (chunkOffset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(chunkOffset));
            }
            if (chunkLength <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(chunkLength));
            }

            PrepareSql(
                "INSERT INTO freespace (offset, length) VALUES (@O, @L)",
                new SqlParameter("@O", DbType.Int64, chunkOffset), new SqlParameter("@L", DbType.Int64, chunkLength)).ExecuteNonQuery();
        }


        /// <summary>
        /// Constructs the free space from the gaps between given blocks.
        /// Must be called with all blocks of the RDF.
        /// <para>Expects blocks sorted by offset.</para>
        /// </summary>
        public void ConstructFreeSpaceWithGivenBlocks (IEnumerable<BlockShared> blockIndex)
        {
            // The holeLength value -1 is replaced on the first block. With no blocks, the loop is
            // skipped and the whole range (0, long.MaxValue) becomes the expansion chunk.
            long holeOffset = 0, holeLength = -1; // -1 length so that we can check later if a hole has been constructed.

            foreach (BlockShared block in blockIndex) {
                // Each location must be a FolderBlockLocation, otherwise the cast throws
                // InvalidCastException.
                var fileInfo = (FolderBlockLocation)block.Location;

                // For example, blocks at 0 (treated 100) and 300 (treated 50) give a zero gap
                // first, which inserts nothing, then a gap of 136 at 164, and finally a tail from
                // 414.
                holeLength = fileInfo.RawDataFileOffset - holeOffset;
                if (holeLength > 0) {
                    InsertVerbatimChunk(holeOffset, holeLength);
                } else if (holeLength < 0) {
                    // Overlapping block found => DB is corrupted
                    Tracer.Fatal($"Overlapping Chunks, chunk length calculated as: {holeLength}, block raw data file offset: {fileInfo.RawDataFileOffset}, chunk offset: {holeOffset}",
                        this, "ConstructFreeSpaceWithGivenBlocks");
                    throw new StoreDatabaseException("FreeSpaceInvalidChunkLength");
                }

                // The next gap starts after the block's treated length plus the 64 bytes every
                // block occupies.
                holeOffset = fileInfo.RawDataFileOffset + block.TreatedLength + 64;
            }

            holeLength = checked(long.MaxValue - holeOffset);
            if (holeLength < 0) {
                throw new StoreDatabaseException("FreeSpaceInvalidChunkLength");
            }
            // The tail after the last block becomes the expansion chunk ending at long.MaxValue,
            // and the cached fields are set to match because InsertVerbatimChunk does not touch
            // them.
            InsertVerbatimChunk(holeOffset, holeLength);

            expandOffset = holeOffset;
            expandLength = holeLength;
        }

        /// <summary>
        /// In-memory view of one free row plus a count of bytes already handed out from its start.
        /// ChunkOffset and ChunkLength keep the row as read, so UpdateChunk can find and verify it.
        /// </summary>
        public class FreeSpaceChunk
        {
            public readonly long ChunkOffset, ChunkLength;
            long inUse;

            /// <summary>
            /// Rejects negative offsets, empty chunks and chunks whose end would pass
            /// long.MaxValue, so ChunkOffset + ChunkLength never overflows.
            /// </summary>
            public FreeSpaceChunk (long chunkOffset, long chunkLength)
            {
                if (chunkOffset < 0) {
                    throw new ArgumentOutOfRangeException (nameof (chunkOffset));
                } else if (chunkLength < 1) {
                    throw new ArgumentOutOfRangeException (nameof (chunkLength));
                } else if (long.MaxValue - chunkLength < chunkOffset) {
                    throw new ArgumentOutOfRangeException ("Chunk described goes past the maximum possible offset");
                }

                ChunkOffset = chunkOffset;
                ChunkLength = chunkLength;
            }

            /// <summary>
            /// Next free position: it starts at ChunkOffset and advances by each Allocate.
            /// </summary>
            public long DataFileOffset {
                get {
                    return ChunkOffset + inUse;
                }
            }

            public long Available {
                get {
                    return ChunkLength - inUse;
                }
            }

            /// <summary>
            /// Reserves length bytes from the front of the remaining space. Zero or more than
            /// Available throws, so inUse stays within 0..ChunkLength.
            /// </summary>
            public void Allocate (long length)
            {
                if (length < 1) {
                    throw new ArgumentOutOfRangeException (nameof(length));
                }

                if (length > Available) {
                    throw new ArgumentOutOfRangeException (nameof(length));
                }

                inUse += length;
            }

            /// <summary>
            /// Shows the row as read, not the allocated amount.
            /// </summary>
            public override string ToString ()
            {
                return string.Format ("({0}, {1})", ChunkOffset, ChunkLength);
            }
        }
    }
}
