/*
 * Keeps a SQLite table of free byte ranges (offset, length) in a raw data file, and hands out,
 * returns and marks space in that file. A new database starts with one row covering 0 up to
 * long.MaxValue. The row with the highest offset is the tail, and VerifyDataConstraints checks
 * that it ends exactly at long.MaxValue; its start is held in expandOffset and reported as the
 * file size. Allocate carves blocks, each padded by 64 bytes, out of one in-memory FreeSpaceChunk,
 * and writes that chunk back through UpdateChunk only when it runs short or Flush is called.
 * Reclaim returns a range and merges it with adjacent free rows, MarkAsUsed cuts a range out of
 * free rows, and the schema hooks create, check and reload the tail row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Deduplication.Stores.Databases
{
    public class FreeSpaceDatabase : Database
    {
        /// <summary>
        /// Start of the tail free row, which runs to long.MaxValue, so every byte below it has at
        /// some point been handed out. UpdateChunk, Reclaim, MarkAsUsed and PostOpenInitialization
        /// keep it in step with the table, and FindChunk relies on it instead of re-reading the
        /// tail row.
        /// </summary>
        private long expandOffset = 0;
        /// <summary>
        /// Length of the tail row, which should equal long.MaxValue minus expandOffset; FindChunk
        /// compares it with the requested size before falling back to the tail.
        /// </summary>
        private long expandLength = 0;

        /// <summary>
        /// Chunk that Allocate is currently carving. Its table row keeps the values it had when
        /// read until UpdateChunk writes back the advanced offset and the reduced length, so the
        /// table still counts the carved bytes as free until then.
        /// </summary>
        private FreeSpaceChunk freeSpaceChunk;

        public FreeSpaceDatabase(string path,ILogProvider logger):base(path,logger)
            {}
        /// <summary>
        /// Reflects only what has been written back: blocks carved from a cached tail chunk do not
        /// move expandOffset until UpdateChunk runs from Allocate or Flush.
        /// </summary>
        public long RawDataFileSize
        {
            get
            {
                this.CheckConnectionState();
                return this.expandOffset;
            }
        }

        /// <summary>
        /// Returns the file offset for a block of blockLength bytes plus 64 extra bytes. Example:
        /// with a fresh chunk (0, long.MaxValue), Allocate(100) reserves 164 bytes and returns 0,
        /// and the next Allocate(100) returns 164.
        /// </summary>
        public long Allocate(int blockLength)
        {
            try
            {
                int adjustedBlockLength = blockLength + 64;
                bool updated = false;
                // The first call, and the first call after Flush, has no cached chunk, so one is
                // looked up in the table.
                if (this.freeSpaceChunk == null)
                {
                    this.freeSpaceChunk = this.FindChunk(adjustedBlockLength);
                    updated = true;
                }
                else if(this.freeSpaceChunk.Available < adjustedBlockLength)
                {
                    // The current chunk cannot hold the block. Its used part is written back
                    // first, so the table is up to date before FindChunk searches it and the
                    // remainder of the old chunk stays listed as free.
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Updating chunk: offset={0}..{1} length={2}", this.freeSpaceChunk.ChunkOffset, this.freeSpaceChunk.DataFileOffset, this.freeSpaceChunk.ChunkLength));
                    this.UpdateChunk(this.freeSpaceChunk);
                    this.freeSpaceChunk = this.FindChunk(adjustedBlockLength);
                    updated = true;
                }
                if (updated)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("New chunk: offset={0} length={1}", this.freeSpaceChunk.ChunkOffset, this.freeSpaceChunk.ChunkLength));
                }
                // The offset is read before chunk.Allocate advances it, so the caller gets the
                // start of its own block rather than the start of the next one.
                long dataFileOffset = this.freeSpaceChunk.DataFileOffset;
                this.freeSpaceChunk.Allocate(adjustedBlockLength);
                return dataFileOffset;
            }
            catch (Exception ex)
            {
                // Any failure, including the full-file exception from FindChunk, is rethrown with
                // this code and the cause kept as the inner exception.
                throw new Exception("ALTERR_DEDUP_DB_006", ex);
            }
        }

        /// <summary>
        /// Writes the used part of the cached chunk back to the table and drops the chunk, so the
        /// next Allocate reads a fresh one. The table and expandOffset reflect allocations only
        /// after this or a chunk switch.
        /// </summary>
        public void Flush()
        {
            try
            {
                if (this.freeSpaceChunk != null)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Updating chunk: offset={0}..{1} length={2}", this.freeSpaceChunk.ChunkOffset, this.freeSpaceChunk.DataFileOffset, this.freeSpaceChunk.ChunkLength));
                    this.UpdateChunk(this.freeSpaceChunk);
                    this.freeSpaceChunk = null;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DEDUP_DB_007", ex);
            }
        }

        /// <summary>
        /// Returns the largest free row of at least minimumLength bytes, and only falls back to the
        /// tail when no hole that size exists. Interior gaps are therefore reused before the file
        /// grows.
        /// </summary>
        internal FreeSpaceChunk FindChunk(long minimumLength)
        {
            this.CheckConnectionState();
            if (minimumLength <= 0) throw new ArgumentOutOfRangeException("minimumLength");
            SQLiteCommand command = this.GetCachedCommand("find");
            if (command == null)
            {
                // The tail row is excluded by its offset so that it is chosen only by the fallback
                // below. The order by length desc picks the biggest hole, which index_length on
                // length supports.
                command = new SQLiteCommand("select offset,length from freespace where offset != @B and length >= @A order by length desc limit 1");
                command.Parameters.Add("@A", DbType.Int64);
                command.Parameters.Add("@B", DbType.Int64);
                this.CacheCommand("find", command);
            }

            command.Parameters["@A"].Value = minimumLength;
            command.Parameters["@B"].Value = this.expandOffset;
            using (SQLiteDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult))
            {
                if (reader.Read())
                {
                    return new FreeSpaceChunk(reader.GetInt64(0),reader.GetInt64(1));
                }
                else if (this.expandLength < minimumLength)
                {
                    // Reached only when no interior hole fits and the tail, which reaches up to
                    // long.MaxValue, is shorter than the request.
                    throw new Exception("The data file is finally full. You have a mighty big storage system!");
                }
                else
                {
                    // Built from the in-memory tail values rather than a query, so those fields
                    // must match the table; UpdateChunk's length check fails otherwise.
                    return new FreeSpaceChunk(this.expandOffset,this.expandLength);
                }
            }
        }

        /// <summary>
        /// Maps an offset to the start of the free row that contains it, or returns the offset
        /// unchanged when it lies in used space. Example: with free row (100, 50), offsets 100 and
        /// 120 give 100, while 150 lies past the row and gives 150.
        /// </summary>
        internal long GetRdfThreshold(long offset)
        {
            this.CheckConnectionState();
            if (offset < 0) throw new ArgumentOutOfRangeException("offset");
            SQLiteCommand command = this.GetCachedCommand("GetRdfThreshold");
            if (command == null)
            {
                command = new SQLiteCommand("select offset from freespace where offset<=@A and (offset + length) > @A");
                command.Parameters.Add("@A", DbType.Int64);
                this.CacheCommand("GetRdfThreshold", command);
            }

            command.Parameters["@A"].Value = offset; // We need this to be inclusive to allow seeks not within segments, as well as to seeks to the beginning of a freespace section
            using (SQLiteDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult))
            {
                if (reader.Read())
                {
                    return reader.GetInt64(0);
                }
                return offset;
            }
        }

        /// <summary>
        /// Returns the free row with the lowest offset that is at least length bytes long, with the
        /// tail included as a candidate, or null if no row is that long.
        /// </summary>
        internal FreeSpaceChunk FindFirstFit(long length)
        {
            this.CheckConnectionState();
            if (length <= 0) throw new ArgumentOutOfRangeException("length");
            SQLiteCommand command = this.GetCachedCommand("findfirstfit");
            if (command == null)
            {
                command = new SQLiteCommand("select `offset`,`length` from `freespace` where `length` >= @A order by `offset` asc limit 1");
                command.Parameters.Add("@A", DbType.Int64);
                this.CacheCommand("findfirstfit", command);
            }

            command.Parameters["@A"].Value = length;
            using (SQLiteDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult))
            {
                if (reader.Read())
                {
                    return new FreeSpaceChunk(reader.GetInt64(0), reader.GetInt64(1));
                }
                return null;
            }
        }

        /// <summary>
        /// Writes a carved chunk back to its row: the row moves to DataFileOffset and shrinks to
        /// Available. Example: chunk (1000, 500) with 200 bytes in use becomes row (1200, 300).
        /// </summary>
        internal void UpdateChunk(FreeSpaceChunk chunk)
        {
            this.CheckConnectionState();
            if (chunk == null) throw new ArgumentNullException("chunk");
            SQLiteCommand verifyCommand = this.GetCachedCommand("updateverify");
            if (verifyCommand == null)
            {
                // The row must still exist with the length the chunk was read with. If another
                // change, such as Reclaim merging into it, has deleted or resized that row, this
                // throws instead of writing over it.
                verifyCommand = new SQLiteCommand("select length from freespace where offset=@A");
                verifyCommand.Parameters.Add("@A", DbType.Int64);
                this.CacheCommand("updateverify", verifyCommand);
            }
            verifyCommand.Parameters["@A"].Value = chunk.ChunkOffset; 
            using (SQLiteDataReader reader = verifyCommand.ExecuteReader(CommandBehavior.SingleResult))
            {
                if (!reader.Read()) throw new Exception("ALTERR_FREESPACEDB_001");
                if (reader.GetInt64(0) != chunk.ChunkLength) throw new Exception("ALTERR_FREESPACEDB_002");
            }

            SQLiteCommand updateCommand = this.GetCachedCommand("update");
            if (updateCommand == null)
            {
                updateCommand = new SQLiteCommand("update freespace set offset = @A, length = @B where offset = @C");
                updateCommand.Parameters.Add("@A", DbType.Int64);
                updateCommand.Parameters.Add("@B", DbType.Int64);
                updateCommand.Parameters.Add("@C", DbType.Int64);
                this.CacheCommand("update", updateCommand);
            }
            SQLiteCommand deleteCommand = this.GetCachedCommand("delete");
            if (deleteCommand == null)
            {
                deleteCommand = new SQLiteCommand("delete from freespace where offset = @A");
                deleteCommand.Parameters.Add("@A", DbType.Int64);
                this.CacheCommand("delete", deleteCommand);
            }

            // For the tail the row is moved even when nothing was used, and the in-memory tail
            // fields follow it so FindChunk's fallback stays accurate.
            if (chunk.ChunkOffset == this.expandOffset)
            {
                updateCommand.Parameters["@A"].Value = chunk.DataFileOffset;
                updateCommand.Parameters["@B"].Value = chunk.Available;
                updateCommand.Parameters["@C"].Value = chunk.ChunkOffset;

                updateCommand.ExecuteNonQuery();

                this.expandOffset = chunk.DataFileOffset;
                this.expandLength = chunk.Available;
            }
            else if (chunk.Available != 0)
            {
                updateCommand.Parameters["@A"].Value = chunk.DataFileOffset;
                updateCommand.Parameters["@B"].Value = chunk.Available;
                updateCommand.Parameters["@C"].Value = chunk.ChunkOffset;

                updateCommand.ExecuteNonQuery();
            }
            else
            {
                // An interior chunk that was used up completely has its row deleted, because the
                // constructor of FreeSpaceChunk rejects a zero length.
                deleteCommand.Parameters["@A"].Value = chunk.ChunkOffset;
                deleteCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the range [offset, offset+length) to free space, joining it with a free row that
        /// ends exactly at offset and one that starts exactly at offset+length. It does not look
        /// for overlap with rows that are already free.
        /// </summary>
        public void Reclaim(long offset, long length)
        {
            try
            {
                this.CheckConnectionState();
                if (offset < 0) throw new ArgumentOutOfRangeException("offset");
                if (length < 1) throw new ArgumentOutOfRangeException("length");
                // Rejects ranges whose end would pass long.MaxValue, so offset+length below cannot
                // overflow.
                if ((long.MaxValue - length) < offset) throw new ArgumentOutOfRangeException("length");

                SQLiteCommand command = this.GetCachedCommand("reclaimsearch");
                if (command == null)
                {
                    // Two result sets: the nearest row starting before offset (left candidate) and
                    // the nearest row starting at or after the range end (right candidate).
                    command = new SQLiteCommand("select offset,length from freespace where offset < @A order by offset desc limit 1;select offset,length from freespace where offset >= @B order by offset limit 1");
                    command.Parameters.Add("@A", DbType.Int64);
                    command.Parameters.Add("@B", DbType.Int64);
                    this.CacheCommand("reclaimsearch", command);
                }

                long leftOffset = -1, leftLength = -1;
                long rightOffset = -1, rightLength = -1;

                command.Parameters["@A"].Value = offset;
                command.Parameters["@B"].Value = offset + length;
                using (SQLiteDataReader reader = (SQLiteDataReader)command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        leftOffset = reader.GetInt64(0);
                        leftLength = reader.GetInt64(1);
                    }
                    reader.NextResult();
                    if (reader.Read())
                    {
                        rightOffset = reader.GetInt64(0);
                        rightLength = reader.GetInt64(1);
                    }
                }

                // A missing left row leaves -1 plus -1, which is -2 and never equals a
                // non-negative offset, so candidates that are missing or not adjacent both end up
                // as -1.
                if (leftOffset + leftLength != offset)
                {
                    leftOffset = leftLength = -1;
                }
                // A missing right row has offset -1, and the range end is at least 1, so the two
                // can never match.
                if ((offset + length) != rightOffset)
                {
                    rightOffset = rightLength = -1;
                }

                if ((leftOffset != -1) && (rightOffset != -1))
                {
                    // merge
                    SQLiteCommand mergeBoth = this.GetCachedCommand("mergeboth");
                    if (mergeBoth == null)
                    {
                        mergeBoth = new SQLiteCommand("delete from freespace where offset = @A;update freespace set length = @B where offset = @C");
                        mergeBoth.Parameters.Add("@A", DbType.Int64);
                        mergeBoth.Parameters.Add("@B", DbType.Int64);
                        mergeBoth.Parameters.Add("@C", DbType.Int64);
                        this.CacheCommand("mergeboth", mergeBoth);
                    }
                    // Example: free rows (0, 100) and (150, 50) with reclaim (100, 50) give one
                    // row (0, 200), and the row at 150 is deleted.
                    long theMergedLength = length + leftLength + rightLength;
                    mergeBoth.Parameters["@A"].Value = rightOffset;
                    mergeBoth.Parameters["@B"].Value = theMergedLength;
                    mergeBoth.Parameters["@C"].Value = leftOffset;
                    mergeBoth.ExecuteNonQuery();

                    // If the right neighbour was the tail, the merged row now reaches
                    // long.MaxValue and becomes the new tail, which lowers the reported file size.
                    if (rightOffset == this.expandOffset)
                    {
                        this.expandOffset = leftOffset;
                        this.expandLength = theMergedLength;
                    }

                }
                else if ((leftOffset == -1) && (rightOffset == -1))
                {
                    // insert
                    SQLiteCommand mergeNeither = this.GetCachedCommand("mergeneither");
                    if (mergeNeither == null)
                    {
                        mergeNeither = new SQLiteCommand("insert into freespace(offset,length) values (@A, @B)");
                        mergeNeither.Parameters.Add("@A", DbType.Int64);
                        mergeNeither.Parameters.Add("@B", DbType.Int64);
                        this.CacheCommand("mergeneither", mergeNeither);
                    }
                    mergeNeither.Parameters["@A"].Value = offset;
                    mergeNeither.Parameters["@B"].Value = length;
                    mergeNeither.ExecuteNonQuery();
                }
                else if (rightOffset == -1) // left only merge
                {
                    // merge left
                    SQLiteCommand mergeLeft = this.GetCachedCommand("mergeleft");
                    if (mergeLeft == null)
                    {
                        // The left neighbour can never be the tail: the tail ends at
                        // long.MaxValue, so the range would start there and fail the overflow
                        // check. The tail fields therefore need no update here.
                        mergeLeft = new SQLiteCommand("update freespace set length = @A where offset = @B");
                        mergeLeft.Parameters.Add("@A", DbType.Int64);
                        mergeLeft.Parameters.Add("@B", DbType.Int64);
                        this.CacheCommand("mergeleft", mergeLeft);
                    }
                    mergeLeft.Parameters["@A"].Value = leftLength + length;
                    mergeLeft.Parameters["@B"].Value = leftOffset;
                    mergeLeft.ExecuteNonQuery();
                }
                else // right only merge
                {
                    SQLiteCommand rightRight = this.GetCachedCommand("mergeright");
                    if (rightRight == null)
                    {
                        // The right neighbour's row is moved back to start at offset, which
                        // changes its primary key.
                        rightRight = new SQLiteCommand("update freespace set offset = @A, length = @B where offset = @C");
                        rightRight.Parameters.Add("@A", DbType.Int64);
                        rightRight.Parameters.Add("@B", DbType.Int64);
                        rightRight.Parameters.Add("@C", DbType.Int64);
                        this.CacheCommand("mergeright", rightRight);
                    }
                    long theMergedLength = rightLength + length;
                    rightRight.Parameters["@A"].Value = offset;
                    rightRight.Parameters["@B"].Value = theMergedLength;
                    rightRight.Parameters["@C"].Value = rightOffset;
                    rightRight.ExecuteNonQuery();

                    // A range that ends where the tail begins pulls the tail, and so the reported
                    // file size, down to offset.
                    if (rightOffset == this.expandOffset)
                    {
                        this.expandOffset = offset;
                        this.expandLength = theMergedLength;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DEDUP_DB_008", ex);
            }
        }

        public LannotoTuple<long,long> GetMetadata()
        {
            long filesize;
            long dataInUse;
            this.GetMetadata(out filesize, out dataInUse);
            return new LannotoTuple<long, long>(filesize, dataInUse);
        }

        /// <summary>
        /// The file size is the tail start. Data in use is long.MaxValue minus the sum of all free
        /// lengths: the tail accounts for long.MaxValue minus the file size, so the result is the
        /// file size minus the interior holes.
        /// </summary>
        public void GetMetadata(out long filesize, out long dataInUse)
        {
            try
            {
                this.CheckConnectionState();
                filesize = this.expandOffset;
                SQLiteCommand command = this.GetCachedCommand("inuse");
                if (command == null)
                {
                    command = new SQLiteCommand("select sum(length) from freespace");
                    this.CacheCommand("inuse", command);
                }
                dataInUse =  ((long)long.MaxValue - (long)command.ExecuteScalar());
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DEDUP_DB_009", ex);
            }
        }

        /// <summary>
        /// Yields every free row ordered by offset. As an iterator it runs nothing, not even the
        /// connection check, until enumeration starts, and it holds the reader open until
        /// enumeration ends or is disposed.
        /// </summary>
        internal IEnumerable<FreeSpaceChunk> GetAllFreeSpaceChunks(bool ascending = true)
        {
            this.CheckConnectionState();
            string direction = ascending ? "asc" : "desc";
            // Each sort direction has its own cached command, because the direction is part of the
            // SQL text.
            SQLiteCommand command = this.GetCachedCommand("getall" + direction);
            if (command == null)
            {
                command = new SQLiteCommand("select `offset`, `length` from `freespace` order by `offset` " + direction);
                this.CacheCommand("getall" + direction, command);
            }
            
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    yield return new FreeSpaceChunk(reader.GetInt64(0), reader.GetInt64(1));
                }
            }
        }

        /// <summary>
        /// Yields free rows that overlap [rdfOffset, rdfOffset+rdfLength), where the length
        /// includes the 64 padding bytes unless addRdfHeaderLength is false. Touching at an edge
        /// does not count as overlap.
        /// </summary>
        internal IEnumerable<FreeSpaceChunk> GetIntersectingChunks(long rdfOffset, long rdfLength, bool addRdfHeaderLength = true)
        {
            if (addRdfHeaderLength) rdfLength += 64;
            var rdfFinal = rdfOffset + rdfLength;
            var command = this.PrepareSql("SELECT offset, length FROM Freespace WHERE @end > offset AND (offset + length) > @start",new Database.SqlParameter("@start",DbType.Int64,rdfOffset), new Database.SqlParameter("@end",DbType.Int64,rdfFinal));
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    yield return new FreeSpaceChunk(reader.GetInt64(0), reader.GetInt64(1));
                }
            }
        }

        /// <summary>
        /// Cursor over one free row: ChunkOffset and ChunkLength are the row as read, and inUse
        /// counts bytes carved from its front.
        /// </summary>
        internal class FreeSpaceChunk
        {
            public readonly long ChunkOffset;
            public readonly long ChunkLength;
            private long inUse = 0;
            internal FreeSpaceChunk(long chunkOffset, long chunkLength)
            {
                if (chunkOffset < 0) throw new ArgumentOutOfRangeException("chunkOffset");
                if (chunkLength < 1) throw new ArgumentOutOfRangeException("chunkLength");
                // Written as a subtraction so the check itself cannot overflow; the tail (x,
                // long.MaxValue - x) passes exactly.
                if ((long.MaxValue - chunkLength) < chunkOffset) throw new Exception("Chunk described goes past the maximum possible offset");
                this.ChunkOffset = chunkOffset;
                this.ChunkLength = chunkLength;
            }

            public long DataFileOffset { get { return this.ChunkOffset + this.inUse; } }
            public long Available { get { return this.ChunkLength - this.inUse; } }

            /// <summary>
            /// Advances the cursor, and rejects lengths below 1 or larger than what remains, so
            /// Available never goes negative.
            /// </summary>
            public void Allocate(long length)
            {
                if (length < 1) throw new ArgumentOutOfRangeException("length");
                if (length > this.Available) throw new ArgumentOutOfRangeException("length");
                this.inUse += length;
            }
            public override string ToString()
            {
                return String.Format("({0}, {1})", this.ChunkOffset, this.ChunkLength);
            }
        }

        protected override uint GetSchemaVersion()
        {
            return 1;
        }

        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            return new DatabaseSchemaItem[]{
                new DatabaseSchemaItem("freespace","freespace",DatabaseSchemaItemType.Table,
                        "CREATE TABLE freespace (offset integer primary key, length integer not null)"),
                new DatabaseSchemaItem("index_length","freespace",DatabaseSchemaItemType.Index,
                        "CREATE INDEX index_length on freespace (length DESC)"),
                };
        }

        /// <summary>
        /// The table is valid only if it is non-empty and its highest-offset row ends exactly at
        /// long.MaxValue, which is the tail rule the rest of the class depends on.
        /// </summary>
        protected override bool VerifyDataConstraints()
        {
            using (SQLiteCommand command = new SQLiteCommand(
                "select offset,length from freespace order by offset desc limit 1", this.DbConnection))
            using (SQLiteDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult))
            {
                if (!reader.Read()) return false;
                Int64 offset = reader.GetInt64(0);
                Int64 length = reader.GetInt64(1);
                if (offset + length != long.MaxValue) return false;
            }
            return true;
        }

        protected override void PostCreateInitialization()
        {

            // The whole offset range starts as one free row; the invariant culture keeps the
            // number free of group separators in the SQL text.
            using (SQLiteCommand command = new SQLiteCommand("insert into freespace (offset, length) values (0," + long.MaxValue.ToString(CultureInfo.InvariantCulture) + ")",this.DbConnection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Loads the tail row into the in-memory tail fields. An empty table is an error because
        /// FindChunk and UpdateChunk depend on a tail row.
        /// </summary>
        protected override void PostOpenInitialization()
        {
            using (SQLiteCommand command = new SQLiteCommand(
                "select offset,length from freespace order by offset desc limit 1", this.DbConnection))
            using (SQLiteDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SingleRow))
            {
                if (!reader.Read()) throw new Exception("free space database is empty");
                this.expandOffset = reader.GetInt64(0);
                this.expandLength = reader.GetInt64(1);
            }
        }

        /// <summary>
        /// Reloads the tail fields, because in-memory changes made during the rolled-back
        /// transaction no longer match the table.
        /// </summary>
        protected override void PostRollbackTransaction()
        {
            this.PostOpenInitialization();
        }

        /// <summary>
        /// Marks [blockOffset, blockOffset+treatedLength+64) as used by cutting it out of every
        /// free row it overlaps. Returns true if any part of it was free.
        /// </summary>
        public bool MarkAsUsed(Int64 blockOffset, Int32 treatedLength)
        {
            if (blockOffset < 0) throw new ArgumentOutOfRangeException("blockOffset");
            if (treatedLength <= 0) throw new ArgumentOutOfRangeException("treatedLength");
            bool modifications = false;
            // checked makes an out-of-range size throw OverflowException instead of wrapping
            // around.
            Int32 newLength = checked(treatedLength + 64);
            Int64 blockFinal = checked(blockOffset + newLength);

            using (SQLiteDataReader reader = this.PrepareSql("SELECT offset, length FROM freespace WHERE @U > offset AND offset + length > @O",
                new Database.SqlParameter("@O", DbType.Int64, blockOffset), new Database.SqlParameter("@U", DbType.Int64, blockFinal)).ExecuteReader())
            {
                while (reader.Read())
                {
                    modifications = true;
                    Int64 existingOffset = reader.GetInt64(0);
                    Int64 existingLength = reader.GetInt64(1);

                    // A row that starts before the block keeps only its part in front of the
                    // block.
                    if (existingOffset < blockOffset)
                    {
                        this.PrepareSql("UPDATE freespace SET length = @L WHERE offset = @O",
                            new Database.SqlParameter("@O", DbType.Int64, existingOffset),
                            new Database.SqlParameter("@L", DbType.Int64, checked(blockOffset - existingOffset))).ExecuteNonQuery();
                    }
                    else
                    {
                        PrepareSql("DELETE FROM freespace WHERE offset = @O",
                            new Database.SqlParameter("@O", DbType.Int64, existingOffset)).ExecuteNonQuery();
                    }
                    // A row that runs past the block end keeps its part behind the block as a new
                    // row. Example: free row (0, long.MaxValue) with a block at 1000 of
                    // treatedLength 36 (100 bytes) becomes (0, 1000) and (1100, long.MaxValue -
                    // 1100).
                    if (checked(blockOffset + newLength) < existingOffset + existingLength)
                    {
                        this.PrepareSql("INSERT INTO freespace (offset, length) VALUES (@O, @L)",
                            new Database.SqlParameter("@O", DbType.Int64, blockOffset + newLength),
                            new Database.SqlParameter("@L", DbType.Int64, checked(existingOffset + existingLength - (blockOffset + newLength)))).ExecuteNonQuery();
                    }
                }
            }

            // A block ending past the tail start has split the tail, so the in-memory tail moves
            // to the block end to match the new last row.
            if (this.expandOffset < blockFinal)
            {
                this.expandOffset = blockFinal;
                this.expandLength = checked(long.MaxValue - blockFinal);
            }

            return modifications;
        }
    }
}
