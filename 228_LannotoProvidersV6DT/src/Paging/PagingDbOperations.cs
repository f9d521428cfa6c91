/*
 * Keeps a SQLite index of a paged file in three tables: block maps each block's original offset to
 * where it actually sits, chunk divides every page into used and free runs, and page counts each
 * page's free chunks. Callers get space from FindFreeSpace, which tries the Cache and then the
 * chunk table, and record placements with the InsertBlock methods. On deletion,
 * GetAdjacentChunksForBlock reads the neighbouring chunks that the Delete methods take. Most
 * statements are prepared on first use, kept in fields, reused with new parameter values and
 * disposed together in Dispose. Optimize moves page contents in the file stream and rewrites the
 * tables in step, over levels the caller advances through nextLevel.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;
using System.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.IO;
using System.Globalization;

namespace Lannoto.Providers.V6DT.Paging
{
    internal sealed class PagingDbOperations : IDisposable
    {
        /// <summary>
        /// Null after a constructor call with full set to false, so such an instance only checks
        /// that the file opens and can run no queries.
        /// </summary>
        readonly SQLiteConnection db;
        readonly bool readOnly;
        /// <summary>
        /// When set, the lookup indexes are not built at open time but by CommitTransaction, after
        /// each committed transaction.
        /// </summary>
        readonly bool firstBackupMode;
        /// <summary>
        /// Created only when the constructor runs with full set to true; every method that touches
        /// it needs that mode.
        /// </summary>
        readonly Cache cache;

        /// <summary>
        /// Built by SetCache, or by FindFreeSpace with descending order if SetCache was never
        /// called; the sort direction decides which fitting chunk is handed out.
        /// </summary>
        SQLiteCommand findFreeSpace;
        private SQLiteCommand insertBlockFullyInChunk;
        SQLiteCommand insertBlockInNewPageFull;
        SQLiteCommand insertBlockInPartOfChunk;
        private SQLiteCommand insertBlockInNewPage;
        SQLiteCommand getBlockDetails;
        SQLiteCommand originalToActualOffset;
        SQLiteCommand adjacentChunks;
        SQLiteCommand deleteWithoutMerging;
        SQLiteCommand deleteMergeWithPrevious;
        SQLiteCommand deleteMergeWithBoth;
        SQLiteCommand deleteMergeWithNext;
        SQLiteCommand originallength;
        private SQLiteCommand getnumberofblocks;
        private SQLiteCommand getlargerorequaloriginaloffsets;
        SQLiteCommand treatedLengthOfBlock;
        SQLiteCommand decrementFreeChunksInPageCommand;
        SQLiteCommand rawBlockUpdateCommand;
        SQLiteCommand rawBlockCommand;
        SQLiteCommand insertRawPageCommand;
        SQLiteCommand insertRawChunkCommand;
        SQLiteCommand ratioCommand;

        /// <summary>
        /// Runs a parameterless statement once and disposes the command straight away, for schema
        /// and bulk statements that are not worth keeping prepared.
        /// </summary>
        void ExecuteQuery(string s)
        {
            using (SQLiteCommand c = new SQLiteCommand(s, db))
            {
                c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The single transaction this instance allows; null means none is open, which
        /// IsTransactionOpen reports and Dispose checks before rolling back.
        /// </summary>
        SQLiteTransaction t = null;

        /// <summary>
        /// With full false the file is opened, user_version is read and the connection is closed
        /// again, so nothing else on the instance is usable; with full true the schema is ensured
        /// unless readOnly and the Cache is attached.
        /// </summary>
        public PagingDbOperations(CacheConfiguration cacheConfig, string path, bool readOnly, bool firstBackupMode, bool full = true)
        {
            this.firstBackupMode = firstBackupMode;
            this.readOnly = readOnly;
            Base.IO.Paths.IsLongFilePath(path);
            // Read Only=True is added only for readOnly opens, so the schema statements below are
            // reached only on writable connections.
            db = new SQLiteConnection("Data Source=" + path + ";Version=3;" + (readOnly ? "Read Only=True;" : ""));
            db.ParseViaFramework = true;
            db.Open();
            if (full)
            {
                // A user_version of 0 is stamped to 1 on writable opens; read-only opens only read
                // it.
                var ver = 0L;
                using (SQLiteCommand command = new SQLiteCommand("pragma user_version", db))
                    ver = (long)command.ExecuteScalar();

                if (!readOnly)
                {
                    if (ver == 0)
                        ExecuteQuery("pragma user_version = 1");
                    // This table will be rebuilt constantly during the first reverse incremental backup
                    // so the offset is actually the latest version while the original offset is the one expected by plugin
                    ExecuteQuery("create table if not exists block(offset integer primary key,length integer,originaloffset integer,originallength integer,page integer)");
                    // A page is keyed by its file offset, and freechunks counts the free chunk
                    // rows in it, kept in step by the insert and delete statements below.
                    ExecuteQuery("create table if not exists page(offset integer primary key, freechunks integer)");
                    // Every chunk belongs to the page whose offset is in its page column; free is
                    // 1 or 0, and optimizing is set to 1 only by Optimize to keep freshly emptied
                    // pages from being chosen again in the same call.
                    ExecuteQuery("create table if not exists chunk(offset integer primary key,length integer,page integer,free integer,optimizing integer default 0)");
                    // In first backup mode the indexes are created after the first commit instead,
                    // by CommitTransaction.
                    if (!firstBackupMode)
                        CreateIndexes();
                    // The opt1 to opt4 indexes are meant to exist only between
                    // CreateOptimizeIndexes and Optimize level 2, so any present in the file are
                    // removed on open.
                    DropOptimizeIndexes();
                }
                cache = new Cache(cacheConfig, db);
            }
            else
            {
                using (SQLiteCommand command = new SQLiteCommand("pragma user_version", db))
                    command.ExecuteScalar();
                db.Dispose();
                db = null;
            }
        }

        /// <summary>
        /// Returns the highest page offset, or -1 when the page table is empty.
        /// </summary>
        public long GetLargestPageOffset()
        {
            using (SQLiteCommand command = new SQLiteCommand("select page.offset from page order by page.offset desc limit 1", db))
            {
                long result = -1;
                using (SQLiteDataReader reader = command.ExecuteReader())
                    if (reader.Read())
                        result = reader.GetInt64(0);
                return result;
            }
        }

        /// <summary>
        /// Rebuilds the free-space query. With on true it returns the largest free chunk that fits;
        /// with on false the smallest one. For free chunks of 10, 50 and 200 and a request of 40,
        /// true gives 200 and false gives 50.
        /// </summary>
        public void SetCache(bool on)
        {
            if (findFreeSpace != null)
                findFreeSpace.Dispose();
            findFreeSpace = new SQLiteCommand("select offset,length,page from chunk where free=1 and length>=@A order by length " + (on ? "desc " : "") + "limit 1", db);
            findFreeSpace.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
            findFreeSpace.Prepare();
        }

        /// <summary>
        /// SQLite avg returns NULL for an empty table, reported as 131072; otherwise avg yields a
        /// real, so the double cast holds.
        /// </summary>
        public double AverageBlockSize
        {
            get
            {
                using (SQLiteCommand command = new SQLiteCommand("select avg(length) from block", db))
                {
                    object o = command.ExecuteScalar();
                    if (o == DBNull.Value)
                        return 131072d;
                    return (double)o;
                }
            }
        }

        /// <summary>
        /// Tries the Cache first; only when it reports offset -1 is the chunk table searched. A
        /// chunk found there is removed from the Cache so it cannot be handed out twice. If both
        /// miss, offset stays -1.
        /// </summary>
        public void FindFreeSpace(long requestedLength, out long offset, out long length, out long page)
        {
            cache.FindFreeSpace(requestedLength, out offset, out length, out page);
            if (findFreeSpace == null)
            {
                findFreeSpace = new SQLiteCommand("select offset,length,page from chunk where free=1 and length>=@A order by length desc limit 1", db);
                findFreeSpace.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
                findFreeSpace.Prepare();
            }
            if (offset == -1)
            {
                // Only free chunks at least requestedLength long match, so a chunk of exactly that
                // size is a valid answer.
                findFreeSpace.Parameters[0].Value = requestedLength;
                using (SQLiteDataReader r = findFreeSpace.ExecuteReader())
                {
                    if (r.Read())
                    {
                        offset = r.GetInt64(0);
                        length = r.GetInt64(1);
                        page = r.GetInt64(2);
                        cache.RemoveChunkFromCache(offset, length);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every block, page and chunk row at or beyond flushOffset, cutting the index back
        /// to the point the file was flushed to. The three tables are all keyed by actual file
        /// offsets, so one bound fits all.
        /// </summary>
        public void Resume(long flushOffset)
        {
            ExecuteQuery("delete from block where offset>=" + flushOffset.ToString() + ";delete from page where offset >= " + flushOffset.ToString() + ";delete from chunk where offset >= " + flushOffset.ToString());
        }

        /// <summary>
        /// For a block that fills a free chunk exactly: the block row is added, the chunk at the
        /// same offset turns used and its page loses one free chunk. OR ROLLBACK means a duplicate
        /// block offset rolls back the whole open transaction.
        /// </summary>
        public void InsertBlockFullyInChunk(long offset, long length, long originaloffset, long page, long originallength)
        {
            if (readOnly)
                throw new InvalidOperationException("File opened in read only mode");
            if (insertBlockFullyInChunk == null)
            {
                insertBlockFullyInChunk = new SQLiteCommand("insert or rollback into block values(@A,@B,@C,@D,@E);update chunk set free=0 where offset=@A;update page set freechunks=freechunks-1 where offset=@E", db);
                insertBlockFullyInChunk.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
                insertBlockFullyInChunk.Parameters.Add(new SQLiteParameter("@B", DbType.Int64));
                insertBlockFullyInChunk.Parameters.Add(new SQLiteParameter("@C", DbType.Int64));
                insertBlockFullyInChunk.Parameters.Add(new SQLiteParameter("@D", DbType.Int64));
                insertBlockFullyInChunk.Parameters.Add(new SQLiteParameter("@E", DbType.Int64));
                insertBlockFullyInChunk.Prepare();
            }
            insertBlockFullyInChunk.Parameters[0].Value = offset;
            insertBlockFullyInChunk.Parameters[1].Value = length;
            insertBlockFullyInChunk.Parameters[2].Value = originaloffset;
            // 131072 is stored as NULL; GetOriginalLength, GetTreatedLengthOfBlock and Optimize
            // read NULL back as 131072, and GetNonNullLengths returns only the other values.
            insertBlockFullyInChunk.Parameters[3].Value = originallength == 131072 ? null : (object)originallength;
            insertBlockFullyInChunk.Parameters[4].Value = page;
            insertBlockFullyInChunk.ExecuteNonQuery();
        }

        /// <summary>
        /// For a block placed at the start of a larger free chunk: the chunk shrinks to the block
        /// and turns used, and the rest becomes a new free chunk right after it. A free chunk at
        /// 1000 of length 500 with a 300 block and newChunkLength 200 gives used 1000/300 and free
        /// 1300/200.
        /// </summary>
        public void InsertBlockInPartOfChunk(long offset, long length, long originaloffset, long originallength, long page, long newChunkLength)
        {
            if (readOnly)
                throw new InvalidOperationException("File opened in read only mode");
            if (insertBlockInPartOfChunk == null)
            {
                // The page's freechunks stays as it is because one free chunk is replaced by
                // another; OR FAIL stops on a duplicate block offset before the chunk rows are
                // touched.
                insertBlockInPartOfChunk = new SQLiteCommand("insert or fail into block values(@A,@B,@C,@D,@E);update chunk set free=0,length=@B where offset=@A;insert into chunk values (@F,@G,@E,1,0)", db);
                insertBlockInPartOfChunk.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
                insertBlockInPartOfChunk.Parameters.Add(new SQLiteParameter("@B", DbType.Int64));
                insertBlockInPartOfChunk.Parameters.Add(new SQLiteParameter("@C", DbType.Int64));
                insertBlockInPartOfChunk.Parameters.Add(new SQLiteParameter("@D", DbType.Int64));
                insertBlockInPartOfChunk.Parameters.Add(new SQLiteParameter("@E", DbType.Int64));
                insertBlockInPartOfChunk.Parameters.Add(new SQLiteParameter("@F", DbType.Int64));
                insertBlockInPartOfChunk.Parameters.Add(new SQLiteParameter("@G", DbType.Int64));
                insertBlockInPartOfChunk.Prepare();
            }
            insertBlockInPartOfChunk.Parameters[0].Value = offset;
            insertBlockInPartOfChunk.Parameters[1].Value = length;
            insertBlockInPartOfChunk.Parameters[2].Value = originaloffset;
            insertBlockInPartOfChunk.Parameters[3].Value = originallength == 131072 ? null : (object)originallength;
            insertBlockInPartOfChunk.Parameters[4].Value = page;
            insertBlockInPartOfChunk.Parameters[5].Value = offset + length;
            insertBlockInPartOfChunk.Parameters[6].Value = newChunkLength;
            insertBlockInPartOfChunk.ExecuteNonQuery();
            // The leftover is added to the Cache so the next FindFreeSpace can find it without a
            // query.
            cache.CacheChunk(offset + length, newChunkLength, page);
        }

        /// <summary>
        /// Creates a page at offset whose first chunk holds the block; the page offset is also the
        /// block's and chunk's page value.
        /// </summary>
        public void InsertBlockInNewPage(long offset, long length, long originaloffset, long originallength, long pageLength)
        {
            if (readOnly)
                throw new InvalidOperationException("File opened in read only mode");
            // A shorter block leaves a free tail: with offset 0, pageLength 1000 and length 300,
            // chunk 0/300 is used and chunk 300/700 is free, the page has 1 free chunk and the
            // tail is cached.
            if (length < pageLength)
            {
                if (insertBlockInNewPage == null)
                {
                    insertBlockInNewPage = new SQLiteCommand("insert into page values(@A,1);insert or rollback into block values(@A,@B,@C,@D,@A);insert into chunk values(@A,@B,@A,0,0),(@E,@F,@A,1,0)", db);
                    insertBlockInNewPage.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
                    insertBlockInNewPage.Parameters.Add(new SQLiteParameter("@B", DbType.Int64));
                    insertBlockInNewPage.Parameters.Add(new SQLiteParameter("@C", DbType.Int64));
                    insertBlockInNewPage.Parameters.Add(new SQLiteParameter("@D", DbType.Int64));
                    insertBlockInNewPage.Parameters.Add(new SQLiteParameter("@E", DbType.Int64));
                    insertBlockInNewPage.Parameters.Add(new SQLiteParameter("@F", DbType.Int64));
                    insertBlockInNewPage.Prepare();
                }
                insertBlockInNewPage.Parameters[0].Value = offset;
                insertBlockInNewPage.Parameters[1].Value = length;
                insertBlockInNewPage.Parameters[2].Value = originaloffset;
                insertBlockInNewPage.Parameters[3].Value = originallength == 131072 ? null : (object)originallength;
                insertBlockInNewPage.Parameters[4].Value = offset + length;
                insertBlockInNewPage.Parameters[5].Value = pageLength - length;
                insertBlockInNewPage.ExecuteNonQuery();
                cache.CacheChunk(offset + length, pageLength - length, offset);
                return;
            }
            // A block of at least pageLength fills the page, so the page gets 0 free chunks and no
            // tail chunk is made.
            if (insertBlockInNewPageFull == null)
            {
                insertBlockInNewPageFull = new SQLiteCommand("insert into page values(@A,0);insert or rollback into block values(@A,@B,@C,@D,@A);insert into chunk values(@A,@B,@A,0,0)", db);
                insertBlockInNewPageFull.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
                insertBlockInNewPageFull.Parameters.Add(new SQLiteParameter("@B", DbType.Int64));
                insertBlockInNewPageFull.Parameters.Add(new SQLiteParameter("@C", DbType.Int64));
                insertBlockInNewPageFull.Parameters.Add(new SQLiteParameter("@D", DbType.Int64));
                insertBlockInNewPageFull.Prepare();
            }
            insertBlockInNewPageFull.Parameters[0].Value = offset;
            insertBlockInNewPageFull.Parameters[1].Value = length;
            insertBlockInNewPageFull.Parameters[2].Value = originaloffset;
            insertBlockInNewPageFull.Parameters[3].Value = originallength == 131072 ? null : (object)originallength;
            insertBlockInNewPageFull.ExecuteNonQuery();
        }

        /// <summary>
        /// Maps an original offset to the block's stored offset and length; both come back -1 when
        /// no block has that original offset.
        /// </summary>
        public void GetBlockDetails(long originaloffset, out long offset, out long length)
        {
            if (getBlockDetails == null)
            {
                getBlockDetails = new SQLiteCommand("select offset,length from block where originaloffset=?", db);
                getBlockDetails.Parameters.Add(new SQLiteParameter(DbType.Int64));
                getBlockDetails.Prepare();
            }
            getBlockDetails.Parameters[0].Value = originaloffset;
            using (SQLiteDataReader r = getBlockDetails.ExecuteReader())
            {
                if (r.Read())
                {
                    offset = r.GetInt64(0);
                    length = r.GetInt64(1);
                    return;
                }
                offset = -1;
                length = -1;
            }
        }

        /// <summary>
        /// Finds the block by original offset, then the nearest chunks before and after it in the
        /// same page. Each missing side, at a page edge, comes back as -1 with free false, and all
        /// values are -1 when the block is not found.
        /// </summary>
        public void GetAdjacentChunksForBlock(long originaloffset, out long page, out long previousOffset, out long previousLength, out bool previousFree, out long currentOffset, out long currentLength, out long nextOffset, out long nextLength, out bool nextFree)
        {
            if (originalToActualOffset == null)
            {
                originalToActualOffset = new SQLiteCommand("select offset,page,length from block where originaloffset=?", db);
                originalToActualOffset.Parameters.Add(new SQLiteParameter(DbType.Int64));
                originalToActualOffset.Prepare();
            }
            originalToActualOffset.Parameters[0].Value = originaloffset;
            using (SQLiteDataReader r = originalToActualOffset.ExecuteReader())
            {
                if (!r.Read())
                {
                    page = -1;
                    previousOffset = -1;
                    previousLength = -1;
                    previousFree = false;
                    currentOffset = -1;
                    currentLength = -1;
                    nextOffset = -1;
                    nextLength = -1;
                    nextFree = false;
                    return;
                }
                currentOffset = r.GetInt64(0);
                page = r.GetInt64(1);
                currentLength = r.GetInt64(2);
            }
            if (adjacentChunks == null)
            {
                // The second select runs in the same command; NextResult below moves the reader to
                // it.
                adjacentChunks = new SQLiteCommand("select offset,length,free from chunk where page=?1and offset<?2 order by offset desc limit 1;select offset,length,free from chunk where page=?1and offset>?2 order by offset limit 1", db);
                // Parameters named 1 and 2 fill ?1 and ?2 in the order they are added: page first,
                // then the block's offset.
                for (int i = 1; i <= 2; i++)
                    adjacentChunks.Parameters.Add(new SQLiteParameter(i.ToString(CultureInfo.InvariantCulture), DbType.Int64));
                adjacentChunks.Prepare();
            }
            adjacentChunks.Parameters[0].Value = page;
            adjacentChunks.Parameters[1].Value = currentOffset;
            using (SQLiteDataReader r = adjacentChunks.ExecuteReader())
            {
                if (r.Read())
                {
                    previousOffset = r.GetInt64(0);
                    previousLength = r.GetInt64(1);
                    previousFree = r.GetBoolean(2);
                }
                else
                {
                    previousOffset = -1;
                    previousLength = -1;
                    previousFree = false;
                }
                r.NextResult();
                if (r.Read())
                {
                    nextOffset = r.GetInt64(0);
                    nextLength = r.GetInt64(1);
                    nextFree = r.GetBoolean(2);
                    return;
                }
                nextOffset = -1;
                nextLength = -1;
                nextFree = false;
            }
        }

        /// <summary>
        /// Returns the original offsets from the given one upward, unsorted since the query has no
        /// order by; empty when none match.
        /// </summary>
        public List<long> GetLargerOrEqualOriginalOffsets(long originalOffset)
        {
            if (getlargerorequaloriginaloffsets == null)
            {
                getlargerorequaloriginaloffsets = new SQLiteCommand("select originaloffset from block where originaloffset>=?", db);
                getlargerorequaloriginaloffsets.Parameters.Add(new SQLiteParameter(DbType.Int64));
                getlargerorequaloriginaloffsets.Prepare();
            }
            List<long> offsets = new List<long>();
            getlargerorequaloriginaloffsets.Parameters[0].Value = originalOffset;
            using (SQLiteDataReader r = getlargerorequaloriginaloffsets.ExecuteReader())
                while (r.Read())
                    offsets.Add(r.GetInt64(0));
            return offsets;
        }

        /// <summary>
        /// For a block with no free neighbour: the block row goes, its chunk turns free and the
        /// page gains a free chunk. The Cache is invalidated first because the chunk table changes
        /// without it.
        /// </summary>
        public void DeleteWithoutMerging(long offset, long page)
        {
            if (readOnly)
                throw new InvalidOperationException("File opened in read only mode");
            if (!cache.Invalidated)
                cache.Invalidate();
            if (deleteWithoutMerging == null)
            {
                deleteWithoutMerging = new SQLiteCommand("delete from block where offset=@A;update chunk set free=1 where offset=@A;update page set freechunks=freechunks+1 where offset=@B", db);
                deleteWithoutMerging.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
                deleteWithoutMerging.Parameters.Add(new SQLiteParameter("@B", DbType.Int64));
                deleteWithoutMerging.Prepare();
            }
            deleteWithoutMerging.Parameters[0].Value = offset;
            deleteWithoutMerging.Parameters[1].Value = page;
            deleteWithoutMerging.ExecuteNonQuery();
        }

        /// <summary>
        /// For a block whose previous chunk is free: the block's row and chunk are deleted and the
        /// previous chunk grows to newLength. With previous 1000/200 and block 1200/300, newLength
        /// 500 gives 1000/500; freechunks is unchanged because the space joins an existing free
        /// chunk.
        /// </summary>
        public void DeleteMergeWithPrevious(long offset, long newLength, long previousOffset)
        {
            if (readOnly)
                throw new InvalidOperationException("File opened in read only mode");
            if (!cache.Invalidated)
                cache.Invalidate();
            if (deleteMergeWithPrevious == null)
            {
                deleteMergeWithPrevious = new SQLiteCommand("delete from block where offset=?1;delete from chunk where offset=?1;update chunk set length=?2where offset=?3", db);
                for (int i = 1; i <= 3; i++)
                    deleteMergeWithPrevious.Parameters.Add(new SQLiteParameter(i.ToString(CultureInfo.InvariantCulture), DbType.Int64));
                deleteMergeWithPrevious.Prepare();
            }
            deleteMergeWithPrevious.Parameters[0].Value = offset;
            deleteMergeWithPrevious.Parameters[1].Value = newLength;
            deleteMergeWithPrevious.Parameters[2].Value = previousOffset;
            deleteMergeWithPrevious.ExecuteNonQuery();
        }

        /// <summary>
        /// For a block between two free chunks: the block's chunk and the next chunk are deleted
        /// and the previous grows to newLength. Previous 1000/200, block 1200/300 and next 1500/100
        /// give 1000/600, and the page loses a free chunk since two became one.
        /// </summary>
        public void DeleteMergeWithBoth(long offset, long newLength, long previousOffset, long nextOffset, long page)
        {
            if (readOnly)
                throw new InvalidOperationException("File opened in read only mode");
            if (!cache.Invalidated)
                cache.Invalidate();
            if (deleteMergeWithBoth == null)
            {
                deleteMergeWithBoth = new SQLiteCommand("delete from block where offset=@A;delete from chunk where offset in(@A,@B);update chunk set length=@C where offset=@D;update page set freechunks=freechunks-1 where offset=@E", db);
                deleteMergeWithBoth.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
                deleteMergeWithBoth.Parameters.Add(new SQLiteParameter("@B", DbType.Int64));
                deleteMergeWithBoth.Parameters.Add(new SQLiteParameter("@C", DbType.Int64));
                deleteMergeWithBoth.Parameters.Add(new SQLiteParameter("@D", DbType.Int64));
                deleteMergeWithBoth.Parameters.Add(new SQLiteParameter("@E", DbType.Int64));
                deleteMergeWithBoth.Prepare();
            }
            deleteMergeWithBoth.Parameters[0].Value = offset;
            deleteMergeWithBoth.Parameters[1].Value = nextOffset;
            deleteMergeWithBoth.Parameters[2].Value = newLength;
            deleteMergeWithBoth.Parameters[3].Value = previousOffset;
            deleteMergeWithBoth.Parameters[4].Value = page;
            deleteMergeWithBoth.ExecuteNonQuery();
        }

        /// <summary>
        /// For a block whose next chunk is free: the block's own chunk stays at its offset, turns
        /// free and takes newLength, and the next chunk is deleted. Block 1200/300 and next
        /// 1500/100 give 1200/400; freechunks is unchanged.
        /// </summary>
        public void DeleteMergeWithNext(long offset, long newLength, long nextOffset)
        {
            if (readOnly)
                throw new InvalidOperationException("File opened in read only mode");
            if (!cache.Invalidated)
                cache.Invalidate();
            if (deleteMergeWithNext == null)
            {
                deleteMergeWithNext = new SQLiteCommand("delete from block where offset=?1;delete from chunk where offset=?2;update chunk set length=?3,free=1 where offset=?1", db);
                // Parameters 1, 2 and 3 are block offset, next offset and new length, matching the
                // values set below.
                for (int i = 1; i <= 3; i++)
                    deleteMergeWithNext.Parameters.Add(new SQLiteParameter(i.ToString(CultureInfo.InvariantCulture), DbType.Int64));
                deleteMergeWithNext.Prepare();
            }
            deleteMergeWithNext.Parameters[0].Value = offset;
            deleteMergeWithNext.Parameters[1].Value = nextOffset;
            deleteMergeWithNext.Parameters[2].Value = newLength;
            deleteMergeWithNext.ExecuteNonQuery();
        }

        public bool IsTransactionOpen
        {
            get { return t != null; }
        }

        /// <summary>
        /// Only one transaction may be open; a second call throws instead of nesting.
        /// </summary>
        public void BeginTransaction()
        {
            if (readOnly)
                throw new InvalidOperationException("File opened in read only mode");
            if (!cache.Invalidated)
                cache.Invalidate();
            if (t == null)
                t = db.BeginTransaction();
            else
                throw new Exception("A transaction is already opened");
        }

        /// <summary>
        /// In first backup mode the lookup indexes are built after every commit; "if not exists"
        /// makes the later calls do nothing.
        /// </summary>
        public void CommitTransaction()
        {
            if (readOnly)
                throw new InvalidOperationException("File opened in read only mode");
            if (!cache.Invalidated)
                cache.Invalidate();
            if (t != null)
            {
                t.Commit();
                t.Dispose();
                t = null;
                if (firstBackupMode)
                    CreateIndexes();
            }
            else
                throw new Exception("There is no open transaction");
        }

        public void RollbackTransaction()
        {
            if (readOnly)
                throw new InvalidOperationException("File opened in read only mode");
            if (!cache.Invalidated)
                cache.Invalidate();
            if (t != null)
            {
                t.Rollback();
                t.Dispose();
                t = null;
            }
            else
                throw new Exception("There is no open transaction");
        }

        /// <summary>
        /// Gives the end of the original data: the highest original offset plus that block's
        /// original length. A last block at 262144 with NULL length gives 393216; an empty table
        /// gives 0.
        /// </summary>
        public long GetOriginalLength()
        {
            if (originallength == null)
            {
                originallength = new SQLiteCommand("select originaloffset,originallength from block order by originaloffset desc limit 1", db);
                originallength.Prepare();
            }
            using (SQLiteDataReader r = originallength.ExecuteReader())
            {
                if (r.Read())
                {
                    long originalOffset = r.GetInt64(0);
                    object o = r.GetValue(1);
                    // GetValue returns a long for a stored integer and DBNull for NULL, so any
                    // non-long means the 131072 default.
                    return o is long ? originalOffset + (long)o : originalOffset + 131072;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the stored length of the block with this original offset, 131072 when the column
        /// is NULL, and -1 when there is no such block.
        /// </summary>
        public long GetTreatedLengthOfBlock(long originaloffset)
        {
            if (treatedLengthOfBlock == null)
            {
                treatedLengthOfBlock = new SQLiteCommand("select length from block where originaloffset=@A", db);
                treatedLengthOfBlock.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
                treatedLengthOfBlock.Prepare();
            }
            treatedLengthOfBlock.Parameters[0].Value = originaloffset;
            using (SQLiteDataReader r = treatedLengthOfBlock.ExecuteReader())
            {
                if (r.Read())
                {
                    object o = r.GetValue(0);
                    return o is long ? (long)o : 131072;
                }
            }
            return -1;
        }

        /// <summary>
        /// The first index covers the free-space query, the second the adjacent-chunk lookups by
        /// page and offset, and the third the lookups by original offset.
        /// </summary>
        private void CreateIndexes()
        {
            ExecuteQuery("create index if not exists chunk_free_space_index on chunk(free,length, page, offset)");
            ExecuteQuery("create index if not exists chunk_adjacent_index on chunk(page,offset)");
            ExecuteQuery("create index if not exists block_original_offset_index on block(originaloffset,offset,length)");

        }

        /// <summary>
        /// These indexes fit the Optimize queries: opt1 the fragmented-page search, opt2 the
        /// free-page search, and opt3 and opt4 the per-page deletes and updates; level 2 and the
        /// constructor drop them again.
        /// </summary>
        public void CreateOptimizeIndexes()
        {
            using (var command = new SQLiteCommand("create index if not exists opt1 on page(freechunks,offset);create index if not exists opt2 on chunk(optimizing,length,offset);create index if not exists opt3 on chunk(page);create index if not exists opt4 on block(page);", db))
                command.ExecuteNonQuery();
        }

        public void DropOptimizeIndexes()
        {
            using (var command = new SQLiteCommand("drop index if exists opt1;drop index if exists opt2;drop index if exists opt3;drop index if exists opt4;", db))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// Optimizes the file, 3 levels of optimization first defragments pages, then defragments the file, then vacuums
        /// level:0 is full optimization
        /// nextlevel:0 optimization is done, 1,2 must be called
        /// </summary>
        /// <param name="stream">The file stream to work upon</param>
        /// <param name="largestPageOffset">the start of the last page</param>
        /// <param name="pageSize">how large a full page is</param>
        /// <param name="pages">how many pages to write per transaction</param>
        /// <param name="level">the optimization level</param>
        /// <param name="nextLevel">the level to be following up the call</param>
        /// <returns>largestPageOffset</returns>
        public long Optimize(AltFileStream stream, long largestPageOffset, int pageSize, int pages, int level, out int nextLevel)
        {
            // Each call does one batch of at most pages units of work inside its own transaction
            // and returns the possibly changed largestPageOffset.
            if (readOnly)
                throw new InvalidOperationException("File opened in read only mode");
            if (!cache.Invalidated)
                cache.Invalidate();
            nextLevel = -1;
            switch (level)
            {
                case 0:
                    {
                        // first defragment pages
                        // select the first page with free chunks and add up it's free chunks, then write blocks defragmenting between themselves
                        int remaining = pageSize;
                        byte[] rp = new byte[pageSize];
                        List<CachedBlock> currentPage = new List<CachedBlock>();
                        long count;
                        long processed = 0;
                        byte[] rr = new byte[pageSize];
                        BeginTransaction();
                        // Flags left by a previous call are cleared so every emptied page can be
                        // chosen as a destination again.
                        ExecuteQuery("update chunk set optimizing=0 where optimizing=1");
                        // Picks up to pages pages with more than one free chunk, most fragmented
                        // first; a page with a single free chunk is left as it is.
                        using (var ins = new SQLiteCommand("select offset from page where freechunks > 1 order by freechunks desc limit " + pages.ToString(), db))
                        using (var firstPage = new SQLiteCommand("select offset from chunk where free=1 and optimizing=0 and length=" + pageSize.ToString() + " order by offset limit 1", db))
                        using (var deletePage = new SQLiteCommand("delete from page where offset=@A;delete from block where page=@A;delete from chunk where page = @A;", db))
                        using (var insertPage = new SQLiteCommand("delete from block where page=@A;delete from chunk where page = @A;insert into chunk(offset,length,page,free,optimizing) values (@A," + pageSize.ToString() + ",@A,1,1);update page set freechunks=1 where offset=@A", db))
                        using (var blocks = new SQLiteCommand("select offset,length,originaloffset,originallength from block where page=@A order by length", db))
                        {
                            deletePage.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
                            // One parameter object is shared by blocks and insertPage, so setting
                            // inp.Value below aims both at the current source page.
                            var inp = new SQLiteParameter("@A", DbType.Int64);
                            blocks.Parameters.Add(inp);
                            insertPage.Parameters.Add(inp);
                            // The destination is the lowest empty page-sized chunk not marked
                            // optimizing; with none, ExecuteScalar returns null and the page is
                            // appended after the largest page.
                            count = (long)(firstPage.ExecuteScalar() ?? largestPageOffset + pageSize);
                            using (SQLiteDataReader pageReader = ins.ExecuteReader())
                            {
                                while (pageReader.Read())
                                {
                                    processed++;
                                    long pageOffset = pageReader.GetInt64(0);

                                    //  a)select first page with freechunks 
                                    //  c)delete everything from this page and get free space from other pages until 	
                                    //  d)when all free space is writing its blocks combined flush earlier pages 
                                    //  e)flush remaining page
                                    inp.Value = pageOffset;
                                    using (SQLiteDataReader rb = blocks.ExecuteReader())
                                    {
                                        while (rb.Read())
                                        {
                                            long offset = rb.GetInt64(0);
                                            long length = rb.GetInt64(1);
                                            long originalOffset = rb.GetInt64(2);
                                            object o = rb.GetValue(3);
                                            long originalLength = o is DBNull ? 131072 : (long)o;
                                            // A block that does not fit flushes the buffer first,
                                            // but only when the buffer already holds something, so
                                            // a block always lands in an empty buffer. With
                                            // pageSize 1000 and blocks 300, 400, 500, the 500
                                            // block flushes a page holding 700 bytes plus a free
                                            // tail of 300.
                                            if (length > remaining && remaining < pageSize)
                                            {
                                                Console.WriteLine("writing page at offset {0}", count);
                                                // A destination inside the file was an empty page
                                                // whose rows are deleted before the new ones go in;
                                                // one past the end extends the file and becomes the
                                                // new largest page.
                                                if (count <= largestPageOffset)
                                                {
                                                    deletePage.Parameters[0].Value = count;
                                                    deletePage.ExecuteNonQuery();
                                                }
                                                else
                                                    largestPageOffset = count; //count should be the largest now
                                                stream.Seek(count, SeekOrigin.Begin);
                                                stream.Write(rp, 0, rp.Length);
                                                // The page gets 1 free chunk when a tail is left,
                                                // and that tail becomes a free chunk right after the
                                                // last block.
                                                InsertRawPage(count, remaining > 0 ? 1 : 0);
                                                foreach (var b in currentPage)
                                                    InsertRawBlock(b, count);
                                                if (remaining > 0)
                                                    InsertRawChunk(count + pageSize - remaining, remaining, count);

                                                count = (long)(firstPage.ExecuteScalar() ?? largestPageOffset + pageSize);
                                                remaining = pageSize;
                                                currentPage.Clear();
                                            }
                                            // Blocks are packed back to back from the start of the
                                            // page.
                                            int blockStart = pageSize - remaining;
                                            stream.Seek(offset, SeekOrigin.Begin);
                                            stream.Read(rr, 0, (int)length);

                                            Buffer.BlockCopy(rr, 0, rp, blockStart, (int)length);
                                            currentPage.Add(new CachedBlock(blockStart + count, length, originalOffset, originalLength, 0));
                                            remaining -= (int)length;
                                        }
                                    }
                                    // Runs after all of the page's blocks are in memory, so its
                                    // old rows can go even if some blocks still wait in rp.
                                    insertPage.ExecuteNonQuery();
                                }
                            }
                            // Flushes the last partly filled page the same way as inside the loop;
                            // an empty buffer writes nothing.
                            if (remaining < pageSize)
                            {
                                Console.WriteLine("writing page at offset {0}", count);
                                if (count <= largestPageOffset)
                                {
                                    deletePage.Parameters[0].Value = count;
                                    deletePage.ExecuteNonQuery();
                                }
                                else
                                    largestPageOffset = count; //count should be the largest now
                                stream.Seek(count, SeekOrigin.Begin);
                                stream.Write(rp, 0, rp.Length);
                                InsertRawPage(count, remaining > 0 ? 1 : 0);
                                foreach (var b in currentPage)
                                    InsertRawBlock(b, count);
                                if (remaining > 0)
                                    InsertRawChunk(count + pageSize - remaining, remaining, count);
                            }
                        }
                        stream.Flush();
                        CommitTransaction();
                        // Fewer pages than the batch size means no fragmented pages are left, so
                        // level 1 follows; otherwise level 0 runs again.
                        nextLevel = processed < pages ? 1 : 0;
                        break;
                    }
                // Moves used pages from the end of the file into the lowest empty pages, one page
                // per step, then cuts the file after the last used page.
                case 1:
                    {
                        // the second level is where we move blocks back to the beginning of the file (in optimized pages)
                        // first we select the first free page in the file
                        // and then we select the MAX(page) where free=0 and offset>currentoffset
                        // then we logically move the page where free=0 with MAX(page) where free=0 and offset>currentoffset
                        long count = 0;
                        using (SQLiteCommand firstFree = new SQLiteCommand("select offset from chunk where free=1 and length=" + pageSize.ToString() + " and optimizing=0 order by offset limit 1", db))
                        using (SQLiteCommand firstUsed = new SQLiteCommand("select page from chunk where offset > @O and free=0 order by offset desc limit 1", db))
                        using (SQLiteCommand moveBlocks = new SQLiteCommand("update page set freechunks=(select freechunks from page where offset=@O limit 1) where offset=@N;delete from chunk where page=@N;update chunk set offset=offset-@O+@N,page=@N where page=@O;update block set offset=offset-@O+@N,page=@N where page=@O;insert into chunk values(@O," + pageSize.ToString() + ",@O,1,1);", db))
                        {
                            firstUsed.Parameters.Add(new SQLiteParameter("@O", DbType.Int64));
                            moveBlocks.Parameters.Add(new SQLiteParameter("@O", DbType.Int64));
                            moveBlocks.Parameters.Add(new SQLiteParameter("@N", DbType.Int64));
                            firstFree.Prepare();
                            firstUsed.Prepare();
                            moveBlocks.Prepare();

                            byte[] rq = new byte[pageSize];
                            BeginTransaction();
                            ExecuteQuery("update chunk set optimizing=0 where optimizing=1");
                            // Stops after pages moves, when no empty page remains, or when no used
                            // page lies beyond the first empty one.
                            while (count < pages)
                            {
                                long free;
                                using (SQLiteDataReader reader = firstFree.ExecuteReader())
                                {
                                    if (reader.Read())
                                        free = reader.GetInt64(0);
                                    else
                                        break;
                                }
                                firstUsed.Parameters[0].Value = free;
                                long used;
                                using (SQLiteDataReader reader = firstUsed.ExecuteReader())
                                {
                                    if (reader.Read())
                                        used = reader.GetInt64(0);
                                    else
                                        break;
                                }
                                count++;
                                moveBlocks.Parameters[0].Value = used;
                                moveBlocks.Parameters[1].Value = free;
                                moveBlocks.ExecuteNonQuery();
                                // The bytes move as a whole page, matching the offsets just
                                // shifted in the tables.
                                stream.Seek(used, SeekOrigin.Begin);
                                stream.Read(rq, 0, pageSize);
                                stream.Seek(free, SeekOrigin.Begin);
                                stream.Write(rq, 0, pageSize);
                            }
                            stream.Flush();
                            // The moves are committed before the file is truncated in a second
                            // transaction.
                            CommitTransaction();
                            BeginTransaction();
                            using (var command = new SQLiteCommand("select page from chunk where free=0 order by offset desc limit 1", db))
                            using (SQLiteDataReader reader = command.ExecuteReader())
                            {
                                // The new end is just past the page holding the highest-offset
                                // used chunk; page and chunk rows beyond it are deleted before the
                                // file is cut.
                                long newFileLength = reader.Read() ? reader.GetInt64(0) + pageSize : +20L;
                                using (var deleteCommand = new SQLiteCommand("delete from page where offset>=" + newFileLength.ToString() + ";delete from chunk where offset>=" + newFileLength.ToString() + ";", db))
                                    deleteCommand.ExecuteNonQuery();
                                stream.Seek(newFileLength, SeekOrigin.Begin);
                                FileOp.SetEndOfFile(stream.GetStreamHandle());
                                largestPageOffset = newFileLength - pageSize;
                            }

                            CommitTransaction();
                        }
                        // Fewer moves than pages means compaction is finished and level 2 follows;
                        // otherwise level 1 runs again.
                        nextLevel = count < pages ? 2 : 1;
                        break;
                    }
                case 2:
                    {
                        // third level cleans up the indexes and vacuums the file
                        DropOptimizeIndexes();
                        // The vacuum runs only when pages is above 0; with 0 the indexes are
                        // dropped and nextLevel stays 2, so the vacuum waits for a later call.
                        if (pages > 0)
                        {
                            using (SQLiteCommand command = new SQLiteCommand("vacuum", db))
                                command.ExecuteNonQuery();
                            nextLevel = -1;
                        }
                        else
                            nextLevel = 2;
                        break;
                    }
            }
            return largestPageOffset;
        }

        /// <summary>
        /// Prepared by GetNonNullLengths on first use and disposed in Dispose.
        /// </summary>
        SQLiteCommand nonNullQuery;

        /// <summary>
        /// Public pass-through for callers that change the tables through other means.
        /// </summary>
        public void InvalidateCache()
        {
            cache.Invalidate();
        }

        /// <summary>
        /// Total bytes in free chunks; coalesce turns the NULL sum of an empty match into 0.
        /// </summary>
        public long GetWaste()
        {
            using (SQLiteCommand command = new SQLiteCommand("select coalesce(sum(length),0) from chunk where free=1", db))
                return (long)command.ExecuteScalar();
        }

        /// <summary>
        /// Lowers the named page's freechunks by one without touching any chunk row, so the chunk
        /// table must be changed by the caller to match.
        /// </summary>
        public void DecrementFreechunksInPage(long normalChunkPage)
        {
            if (decrementFreeChunksInPageCommand == null)
            {
                decrementFreeChunksInPageCommand = new SQLiteCommand("update page set freechunks = freechunks - 1 where offset = ?", db);
                decrementFreeChunksInPageCommand.Parameters.Add(new SQLiteParameter(DbType.Int64));
                decrementFreeChunksInPageCommand.Prepare();
            }
            decrementFreeChunksInPageCommand.Parameters[0].Value = normalChunkPage;
            decrementFreeChunksInPageCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds a block over an existing chunk at the same offset, which takes the block's length
        /// and page and turns used; with no chunk row at that offset only the block row is written.
        /// </summary>
        public void InsertRawBlockUpdate(CachedBlock b, long page)
        {
            if (!cache.Invalidated)
                cache.Invalidate();
            if (rawBlockUpdateCommand == null)
            {
                rawBlockUpdateCommand = new SQLiteCommand("insert into block(offset,length,originaloffset,originallength,page) values (@A,@B,@C,@D,@E);update chunk set length=@B,page=@E,free=0 where offset=@A;", db);
                rawBlockUpdateCommand.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
                rawBlockUpdateCommand.Parameters.Add(new SQLiteParameter("@B", DbType.Int64));
                rawBlockUpdateCommand.Parameters.Add(new SQLiteParameter("@C", DbType.Int64));
                rawBlockUpdateCommand.Parameters.Add(new SQLiteParameter("@D", DbType.Int64));
                rawBlockUpdateCommand.Parameters.Add(new SQLiteParameter("@E", DbType.Int64));
                rawBlockUpdateCommand.Prepare();
            }
            rawBlockUpdateCommand.Parameters[0].Value = b.Offset;
            rawBlockUpdateCommand.Parameters[1].Value = b.Length;
            rawBlockUpdateCommand.Parameters[2].Value = b.OriginalOffset;
            rawBlockUpdateCommand.Parameters[3].Value = b.OriginalLength == 131072 ? null : (object)b.OriginalLength;
            rawBlockUpdateCommand.Parameters[4].Value = page;
            rawBlockUpdateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds a block together with a new used chunk of the same offset and length; Optimize
        /// level 0 uses it for every block on a flushed page.
        /// </summary>
        public void InsertRawBlock(CachedBlock b, long page)
        {
            if (!cache.Invalidated)
                cache.Invalidate();
            if (rawBlockCommand == null)
            {
                rawBlockCommand = new SQLiteCommand("insert into block(offset,length,originaloffset,originallength,page) values (@A,@B,@C,@D,@E);insert into chunk(offset,length,page,free,optimizing) values(@A,@B,@E,0,0);", db);
                rawBlockCommand.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
                rawBlockCommand.Parameters.Add(new SQLiteParameter("@B", DbType.Int64));
                rawBlockCommand.Parameters.Add(new SQLiteParameter("@C", DbType.Int64));
                rawBlockCommand.Parameters.Add(new SQLiteParameter("@D", DbType.Int64));
                rawBlockCommand.Parameters.Add(new SQLiteParameter("@E", DbType.Int64));
                rawBlockCommand.Prepare();
            }
            rawBlockCommand.Parameters[0].Value = b.Offset;
            rawBlockCommand.Parameters[1].Value = b.Length;
            rawBlockCommand.Parameters[2].Value = b.OriginalOffset;
            rawBlockCommand.Parameters[3].Value = b.OriginalLength == 131072 ? null : (object)b.OriginalLength;
            rawBlockCommand.Parameters[4].Value = page;
            rawBlockCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// freechunks is taken as given; Optimize passes 1 when the page has a free tail and 0 when
        /// it is full.
        /// </summary>
        public void InsertRawPage(long offset, long freechunks)
        {
            if (!cache.Invalidated)
                cache.Invalidate();
            if (insertRawPageCommand == null)
            {
                insertRawPageCommand = new SQLiteCommand("insert into page(offset,freechunks) values (@A,@B);", db);
                insertRawPageCommand.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
                insertRawPageCommand.Parameters.Add(new SQLiteParameter("@B", DbType.Int64));
                insertRawPageCommand.Prepare();
                insertRawPageCommand.Prepare();
            }
            insertRawPageCommand.Parameters[0].Value = offset;
            insertRawPageCommand.Parameters[1].Value = freechunks;
            insertRawPageCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds a free chunk not marked optimizing, so it can be picked as a destination or free
        /// space later.
        /// </summary>
        public void InsertRawChunk(long offset, long length, long page)
        {
            if (!cache.Invalidated)
                cache.Invalidate();
            if (insertRawChunkCommand == null)
            {
                insertRawChunkCommand = new SQLiteCommand("insert into chunk(offset,length,page,free,optimizing) values (@A,@B,@C,1,0);", db);
                insertRawChunkCommand.Parameters.Add(new SQLiteParameter("@A", DbType.Int64));
                insertRawChunkCommand.Parameters.Add(new SQLiteParameter("@B", DbType.Int64));
                insertRawChunkCommand.Parameters.Add(new SQLiteParameter("@C", DbType.Int64));
                insertRawChunkCommand.Prepare();
            }
            insertRawChunkCommand.Parameters[0].Value = offset;
            insertRawChunkCommand.Parameters[1].Value = length;
            insertRawChunkCommand.Parameters[2].Value = page;
            insertRawChunkCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Total chunk length divided by used chunk length; the 1.0 forces real division. 1000
        /// bytes of chunks with 800 used gives 1.25, so more free space gives a higher value.
        /// </summary>
        public double GetRatio()
        {
            if (ratioCommand == null)
            {
                ratioCommand = new SQLiteCommand("select sum(length) / (select sum(length)*1.0 from chunk where free=0) from chunk", db);
                ratioCommand.Prepare();
            }
            return (double)ratioCommand.ExecuteScalar();
        }

        bool disposed = false;

        /// <summary>
        /// Can be called more than once. An open transaction is rolled back before the commands and
        /// the connection are disposed.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            if (t != null)
                RollbackTransaction();
            if (findFreeSpace != null)
                findFreeSpace.Dispose();
            if (getnumberofblocks != null)
                getnumberofblocks.Dispose();
            if (insertBlockFullyInChunk != null)
                insertBlockFullyInChunk.Dispose();
            if (insertBlockInPartOfChunk != null)
                insertBlockInPartOfChunk.Dispose();
            if (insertBlockInNewPage != null)
                insertBlockInNewPage.Dispose();
            if (insertBlockInNewPageFull != null)
                insertBlockInNewPageFull.Dispose();
            if (getBlockDetails != null)
                getBlockDetails.Dispose();
            if (deleteWithoutMerging != null)
                deleteWithoutMerging.Dispose();
            if (originalToActualOffset != null)
                originalToActualOffset.Dispose();
            if (adjacentChunks != null)
                adjacentChunks.Dispose();
            if (deleteMergeWithPrevious != null)
                deleteMergeWithPrevious.Dispose();
            if (deleteMergeWithBoth != null)
                deleteMergeWithBoth.Dispose();
            if (deleteMergeWithNext != null)
                deleteMergeWithNext.Dispose();
            if (originallength != null)
                originallength.Dispose();
            if (rawBlockCommand != null)
                rawBlockCommand.Dispose();
            if (rawBlockUpdateCommand != null)
                rawBlockUpdateCommand.Dispose();
            if (decrementFreeChunksInPageCommand != null)
                decrementFreeChunksInPageCommand.Dispose();
            if (insertRawPageCommand != null)
                insertRawPageCommand.Dispose();
            if (insertRawChunkCommand != null)
                insertRawChunkCommand.Dispose();
            if (treatedLengthOfBlock != null)
                treatedLengthOfBlock.Dispose();
            if (ratioCommand != null)
                ratioCommand.Dispose();
            if (nonNullQuery != null)
                nonNullQuery.Dispose();
            if (getlargerorequaloriginaloffsets != null)
                getlargerorequaloriginaloffsets.Dispose();
            if (db != null)
                db.Dispose();
            disposed = true;
        }

        /// <summary>
        /// Returns the original lengths that differ from 131072, the only ones stored as non-NULL.
        /// </summary>
        public long[] GetNonNullLengths()
        {
            if (nonNullQuery == null)
            {
                nonNullQuery = new SQLiteCommand("select originallength from block where originallength is not null", db);
                nonNullQuery.Prepare();
            }
            List<long> lengths = new List<long>();
            using (SQLiteDataReader r = nonNullQuery.ExecuteReader())
                while (r.Read())
                    lengths.Add(r.GetInt64(0));
            return lengths.ToArray();
        }

        /// <summary>
        /// Counts all block rows.
        /// </summary>
        public long GetNumberOfBlocks()
        {
            if (getnumberofblocks == null)
            {
                getnumberofblocks = new SQLiteCommand("select count(*) from block", db);
                getnumberofblocks.Prepare();
            }
            return (long)getnumberofblocks.ExecuteScalar();
        }
    }
}
