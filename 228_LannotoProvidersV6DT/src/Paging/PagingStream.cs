using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.V6DT.Paging
{
    /// <summary>
    /// This stream simulates a large byte array by storing data in a SQLite file and a data file
    /// </summary>
    public sealed class PagingStream : AltFileStream
    {
        /// <summary>
        /// Process-wide counters shared by every instance and updated without locking; they are
        /// only advanced by FlushNormalCache.
        /// </summary>
        public static long BLOCKS_WRITTEN = 0,
            FLUSHES = 0,
            DATA_WRITTEN_IN_CACHE_MODE = 0;
        public static double AVERAGE_BLOCK_SIZE = 0;
        private readonly PagingDbOperations db;
        private readonly PagingStreamConfiguration config;

        // the largest page offset written. This is a cache that saves us a db call
        private long largestPageOffset;

        private readonly string dbPath;
        public const int ChecksumBytes = 20,
                         FirstBlockAddress = 8192; // first 8 kb of the FIRST page are used for checksums and original file length

        /// <summary>
        /// While true, Read, Write and Seek go straight to the underlying file even with paging on;
        /// Optimize sets it around the database compaction call.
        /// </summary>
        private bool passthrough; // this will be true when the stream is used for copying (should use Read & Write)

        // first backup mode cache
        private long fbmCurrentCachedPage;
        /// <summary>
        /// Expected original offset of the next block in first backup mode; it advances by 128 KB
        /// per accepted block, so every block but the last must cover exactly 128 KB of the
        /// original file.
        /// </summary>
        private long fbmNextOriginalOffset;
        private readonly byte[] fbmCache;
        private int fbmCacheRemaining;
        private readonly List<CachedBlock> fbmBlocks;

        /// <summary>
        /// offset of the end of the last inserted cached block
        /// </summary>
        private long fbmLastOriginalOffset;

        /// <summary>
        /// original offset at the moment of the latest flush, that one can use in case we need to restart
        /// </summary>
        private long fbmFlushOriginalOffset;

        private readonly ILogProvider logger;

        /// <summary>
        /// Mirror of the file position, kept so every move can be done as a relative seek from the
        /// current position; it must be updated after each base Seek, Read and Write or later
        /// offsets will be wrong.
        /// </summary>
        private long position; // emulates the current position of the stream
        private bool cacheEnabled = true;
        private readonly int cacheThreshold;
        /// <summary>
        /// oldOriginalLength is -1 when no change is pending; otherwise it holds the length to
        /// restore on RevertWrite.
        /// </summary>
        private long originalLength = -1, oldOriginalLength = -1;
        private bool disposed;
        private readonly List<CachedBlock> normalCachedBlocks = new List<CachedBlock>(16); // typically there should be between 7 and 16 blocks in the cache
        /// <summary>
        /// All three are -1 after BeginTransaction, so the first cached write always overflows the
        /// chunk and loads a new one.
        /// </summary>
        private long normalChunkOffset = -1, normalChunkPage = -1, normalChunkRemaining = -1; // -1 indicates not caching
        private byte[] normalChunkCache;
        private bool normalNewPage = true;
        private int normalChunkPosition;

        public PagingStream(PagingStreamConfiguration config, CacheConfiguration cacheConfig, string path,
                            ILogProvider logger, StreamOptions streamOptions = null, bool updateFileLength = false)
            : base(path,
                   config.ReadOnly
                       ? OpenMode.OpenExisting
                       : OpenMode.CreateIfMissingAndPreserveExisting,
                   logger,
                   config.ReadOnly
                       ? new StreamOptions() // do not allow ReadOnly and retries to co-exist because retries are writes
                       : streamOptions)
        {
            this.logger = logger;

            CTrace("Opening file:          " + path);
            CTrace("\t- DBPath:            " + config.DBFilename);
            CTrace("\t- FirstBackupMode:   " + config.FirstBackupMode);
            CTrace("\t- Page size:         " + config.PageSize);
            CTrace("\t- Preallocate pages: " + config.PreallocatePages);
            CTrace("\t- Read only:         " + config.ReadOnly);
            CTrace("\t- Use Paging:        " + config.UsePaging);
            CTrace("\t- WriteThrough:      " + (streamOptions != null
                                                    ? streamOptions.WriteThrough
                                                    : false));
            CTrace("\t- Retries:           " + (streamOptions != null
                                                    ? streamOptions.NetworkWriteRetries
                                                    : false));
            CTrace("\t- Periodical Flush:  " + (streamOptions != null
                                                    ? streamOptions.PeriodicalFlushOnNewFile
                                                    : false));
            CTrace("\t- Rollback:          " + config.Rollback);
            CTrace("Reading checksum from paging file");

            position = 0;

            if (string.IsNullOrEmpty(config.DBFilename))
                throw new Exception("ALTERR_PAGINGSTREAM_DATABASEPATHEMPTY_001");
            dbPath = config.DBFilename;

            cacheThreshold = config.CacheThreshold;

            this.config = config;

            // A file shorter than 48 bytes cannot hold the 8-byte length stored at offset 40, so
            // it is treated as empty.
            if (base.Length < 3 * 16)
            {
                originalLength = 0;
                CTrace("Original length = 0 (Length < 48)");
            }
            else
            {
                if (!updateFileLength)
                {
                    // The original length sits in bytes 40 to 47 of the file header.
                    base.Seek(40, SeekOrigin.Begin);
                    var bytes = new byte[8];
                    base.Read(bytes, 0, 8);
                    position = 48;
                    originalLength = BitConverter.ToInt64(bytes, 0);
                    // Position is set to 48 because the seek to 40 and the 8-byte read leave the
                    // file there.
                    position = 48;
                    if (originalLength < 0)
                        throw new Exception("Original length was less than 0");
                    CTrace("Original length = " + originalLength);
                }
            }

            CTrace("Blanking paging stream checksum (unused)");

            if (!config.ReadOnly)
            {
                CTrace("Seeking");
                base.Seek(0, SeekOrigin.Begin);

                CTrace("Wrting new checksums");
                // Zeroes the first 40 header bytes, leaving the stored length at 40 untouched;
                // position must match the 40 bytes just written.
                base.Write(new byte[40], 0, 40);
                position = 40;

                CTrace("Flushing");
                FileOp.Flush(GetStreamHandle());
                CTrace("Flushed");
            }

            CTrace("Checksum blanked");

            db = new PagingDbOperations(cacheConfig, dbPath, config.ReadOnly,
                                        this.config.FirstBackupMode, true);

            // With updateFileLength the header length is not read and the length comes from the
            // database instead.
            if (updateFileLength)
                originalLength = db.GetOriginalLength();

            largestPageOffset = db.GetLargestPageOffset();
            CTrace("Calculated largest page offset as: " + largestPageOffset);

            if (config.FirstBackupMode)
            {
                CTrace("First backup mode");
                fbmNextOriginalOffset = 0;
                // One page-sized buffer collects consecutive blocks so each full page is written
                // with a single file write.
                fbmCache = new byte[config.PageSize];
                fbmCacheRemaining = (int)config.PageSize;
                fbmBlocks = new List<CachedBlock>();

                // page offsets start from FirstBlockAddress, 8192
                fbmCurrentCachedPage = FirstBlockAddress;
            }
            CTrace("Exiting constructor");
        }

        private void CTrace(string message)
        {
            if (logger != null)
                logger.Trace(GetType().ToString(), "PAGESTREAM: " + message);
        }

        private void CTrace(string message, Exception ex)
        {
            if (logger != null)
                logger.Trace(GetType().ToString(), "PAGESTREAM: " + message, ex);
        }


        public void SetOriginalLength(long originalLength)
        {
            if (config.ReadOnly)
                throw new Exception("File was opened in read only mode");

            if (originalLength < 0)
                throw new ArgumentOutOfRangeException("original length cannot be a negative value");
            // Only the first change in a transaction is remembered, so RevertWrite always restores
            // the length from before the transaction.
            if (oldOriginalLength == -1)
                oldOriginalLength = this.originalLength;
            this.originalLength = originalLength;
            CTrace("Setting original length to: " + originalLength);
        }

        /// <summary>
        /// This constructor is just for the paging BackupProcess to call the base constructor normally
        /// </summary>
        public PagingStream(
            string fileName,
            FileMode fileMode,
            FileAccess fileAccess,
            FileShare fileShare,
            int bufferSize)
            : base(fileName,
                       fileMode,
                       fileAccess,
                       fileShare,
                       bufferSize)
        {
            // Paging is off here, so only the plain stream behaviour is used and the database is
            // never created.
            config = new PagingStreamConfiguration
            {
                PageSize = 2 * 1024 * 1024,
                PreallocatePages = false,
                UsePaging = false
            };
        }


        /// <summary>
        /// Writes a block of up to 128 kb to disk.
        /// </summary>
        public void WriteBlock(byte[] data, long originalOffset, long originalLength)
        {
            logger?.TraceDebug("PAGSTREAM: Writing Block: original offset " + originalOffset + ", original length " + originalLength);
            if (ResumeRequired())
                return;

            if (config.ReadOnly)
                throw new InvalidOperationException("Write attempt while in read only mode");

            // A block must end at or before the original length, so SetOriginalLength has to be
            // called before writing past it.
            if (originalOffset + originalLength > this.originalLength)
                throw new Exception("Block extends beyond the original length");

            if (data.Length == 0)
                return;

            if (config.UsePaging)
            {
                if (!config.FirstBackupMode)
                {
                    // to prevent blocks from being split into different pages, they need to be <= page size
                    if (data.Length > config.PageSize)
                        throw new Exception("Block is larger than the page size");

                    if (data.Length == 0)
                        throw new Exception("Block must be at least 1 byte in size");

                    if (cacheEnabled)
                        WriteBlockWithCache(data, originalOffset, originalLength);
                    else
                        WriteBlockWithoutCache(data, originalOffset, originalLength);

                    return;
                }

                // In first backup mode blocks must arrive in strictly increasing 128 KB steps
                // starting at 0; anything else throws.
                if (originalOffset == fbmNextOriginalOffset)
                    fbmNextOriginalOffset += (128 * 1024);
                else
                    throw new Exception("Blocks must be inserted sequentially when in First Backup Mode - received: " +
                                        originalOffset.ToString(CultureInfo.InvariantCulture) + ", expected: " +
                                        fbmNextOriginalOffset.ToString(CultureInfo.InvariantCulture));

                // if the block doesn't fit in the current page write the page and continue
                if (data.Length > fbmCacheRemaining)
                    WriteCachedPage();

                // Free space is always at the end of the cache buffer; for example 2 MB page with
                // 512 KB remaining puts the block at 1.5 MB into the page.
                var cacheOffset = config.PageSize - fbmCacheRemaining;
                Buffer.BlockCopy(data, 0, fbmCache, (int)cacheOffset, data.Length);

                fbmBlocks.Add(new CachedBlock(cacheOffset + fbmCurrentCachedPage, data.Length, originalOffset,
                                              originalLength, normalChunkPage));

                fbmCacheRemaining -= data.Length;
                fbmLastOriginalOffset = originalOffset + originalLength;
            }
            else // paging disabled, so use this stream as normal
                throw new InvalidOperationException("Cannot use WriteBlock if UsePaging is false");
        }


        private void WriteBlockWithCache(byte[] data, long originalOffset, long originalLength)
        {
            // Also true when nothing is cached yet, since normalChunkRemaining is -1 after
            // BeginTransaction.
            if (data.Length > normalChunkRemaining)
            {
                FlushNormalCache();

                // A false result means the cache was switched off for the rest of the transaction,
                // so this and later blocks take the uncached path.
                if (!LoadNextCache(data.Length))
                {
                    WriteBlockWithoutCache(data, originalOffset, originalLength);
                    return;
                }
            }

            Buffer.BlockCopy(data, 0, normalChunkCache, normalChunkPosition, data.Length);
            normalCachedBlocks.Add(new CachedBlock(normalChunkOffset + normalChunkPosition, data.Length, originalOffset, originalLength, normalChunkPage));

            normalChunkPosition += data.Length;
            normalChunkRemaining -= data.Length;
        }


        private void FlushNormalCache()
        {
            if (normalCachedBlocks.Count > 0)
            {
                FLUSHES++;
                BLOCKS_WRITTEN += normalCachedBlocks.Count;
                DATA_WRITTEN_IN_CACHE_MODE += normalChunkPosition;

                // The whole chunk buffer is written, including its unused tail, so the file always
                // covers the full chunk.
                var offset = normalChunkOffset - position;
                base.Seek(offset, SeekOrigin.Current);
                base.Write(normalChunkCache, 0, normalChunkCache.Length);
                position += offset + normalChunkCache.Length;

                // new page chunk
                if (normalNewPage == true)
                {
                    // The page is recorded with a flag of 1 when it still has free space after
                    // this flush, and 0 when it is full.
                    db.InsertRawPage(normalChunkPage, normalChunkRemaining > 0 ? 1 : 0);
                    largestPageOffset = normalChunkPage;
                }
                else // read page chunk that has now been fully written
                    if (normalChunkRemaining == 0)
                    db.DecrementFreechunksInPage(normalChunkPage);

                foreach (var b in normalCachedBlocks)
                {
                    // The first block of a reused chunk takes over the row of the free chunk it
                    // replaces, so it is an update rather than an insert.
                    if (normalNewPage == false && b.Offset == normalChunkOffset) // the first block in a recycled page, has to update an existing row
                        db.InsertRawBlockUpdate(b, normalChunkPage);
                    else
                        db.InsertRawBlock(b, normalChunkPage);
                }
                normalCachedBlocks.Clear();

                // Unused space left at the end of the chunk is recorded as a new free chunk.
                if (normalChunkRemaining > 0)
                    db.InsertRawChunk(normalChunkOffset + normalChunkPosition, normalChunkRemaining, normalChunkPage);
            }
        }

        /// <summary>
        /// Returns false if not caching after this
        /// </summary>
        private bool LoadNextCache(int size)
        {
            long chunkFileOffset,
                 chunkRemaining,
                 chunkPageOffset;

            // find a page with enough space
            db.FindFreeSpace(size, out chunkFileOffset, out chunkRemaining, out chunkPageOffset);

            // Once free space falls below the threshold, caching is disabled until the next
            // BeginTransaction and pending cached blocks are flushed first.
            if (cacheThreshold > 0 && chunkRemaining < cacheThreshold) // there's not enough free space but cache threshold > 0
            {
                cacheEnabled = false;
                FlushNormalCache();
                db.SetCache(false);
                return false;
            }

            // With no free chunk big enough, a new page is allocated after the largest page, or at
            // 8192 when no page exists yet.
            if (chunkFileOffset == -1 || chunkRemaining < size)
            {
                normalChunkCache = new byte[config.PageSize];
                normalChunkOffset = normalChunkPage = largestPageOffset == -1
                             ? FirstBlockAddress
                             : (largestPageOffset + config.PageSize);

                normalChunkPosition = 0;
                normalChunkRemaining = config.PageSize;
                normalNewPage = true;
            }
            else
            {
                // A reused free chunk is cached with a buffer sized to the chunk, so flushing
                // never writes past its end.
                normalChunkCache = new byte[chunkRemaining];
                normalChunkOffset = chunkFileOffset;

                // the caller needs to know the page, either to insert a new page or update the count of free chunks for that page
                normalChunkPage = chunkPageOffset;

                normalChunkPosition = 0;
                normalChunkRemaining = chunkRemaining;
                normalNewPage = false;
            }

            return true;
        }

        public void WriteBlockWithoutCache(byte[] data, long originalOffset, long originalLength)
        {
            long chunkFileOffset,
                 chunkRemaining,
                 chunkPageOffset;

            // find a page with enough space
            db.FindFreeSpace(data.Length, out chunkFileOffset, out chunkRemaining, out chunkPageOffset);

            // if there's a free chunk with enough space use it
            if (chunkFileOffset != -1)
            {
                // writes the block starting at the chunk offset
                var offset = chunkFileOffset - position;
                base.Seek(offset, SeekOrigin.Current);
                base.Write(data, 0, data.Length);
                position += offset + data.Length;

                // store a block that completely fills a chunk
                if (chunkRemaining == data.Length)
                    db.InsertBlockFullyInChunk(chunkFileOffset, data.Length, originalOffset, chunkPageOffset,
                                               originalLength);
                else
                    db.InsertBlockInPartOfChunk(chunkFileOffset, data.Length, originalOffset, originalLength,
                                                chunkPageOffset, chunkRemaining - data.Length);
                return;
            }

            // no free chunks; insert it in a new page at the end
            long newPageFileOffset;

            // This also advances largestPageOffset so the next new page lands after this one.
            if (largestPageOffset != -1)
                newPageFileOffset = largestPageOffset += config.PageSize;
            else // first page is used for checksums and file size
                newPageFileOffset = largestPageOffset = FirstBlockAddress;

            var newPageDatafileOffset = newPageFileOffset;

            var diff = newPageDatafileOffset - position; // seek to the end of the paging file before writing
            base.Seek(diff, SeekOrigin.Current);
            base.Write(data, 0, data.Length);
            position += diff + data.Length;

            // Without preallocation the page past the block is not written, so the file can be
            // shorter than the page count suggests.
            if (config.PreallocatePages)
            {
                var padding = new byte[config.PageSize - data.Length];
                base.Write(padding, 0, padding.Length);
                position += padding.Length;
            }

            db.InsertBlockInNewPage(newPageDatafileOffset, data.Length, originalOffset, originalLength, config.PageSize);
        }


        /// <summary>
        /// Restarts first backup mode at the last flushed point; the offset must equal the one
        /// recorded by the last Flush or it throws.
        /// </summary>
        public void Retry(long originalOffset)
        {
            // it's easier to discard any buffered data (max buffer size 127kb)
            // because the page and offset will have changed and we'd need additional bookkeeping
            // the additional bookkeeping would also almost certainly involve duplicating some of the bookkeeping
            // in this class that we have already done
            if (fbmFlushOriginalOffset != originalOffset)
                throw new Exception("ALTERR_PAGING_555" + "|^|" + originalOffset + "|^|" + fbmFlushOriginalOffset);

            // Position here is the base stream's real position, which resynchronises the mirrored
            // position before the next relative seek.
            position = Position; // this forces the next Seek call to seek from the end of the file
            // Writing resumes at the page after the last flushed data, and unflushed cached blocks
            // are thrown away.
            fbmCurrentCachedPage = FlushPosition;
            fbmNextOriginalOffset = originalOffset;
            fbmCacheRemaining = (int)config.PageSize;
            fbmBlocks.Clear();
            db.Resume(FlushPosition);
            db.InvalidateCache();
        }


        // if there is still cached data which has not been committed
        private void WriteCachedPage()
        {
            // Does nothing when the cache is empty, so it can be called repeatedly, such as from
            // EndTransaction and then Dispose.
            if (fbmCacheRemaining < config.PageSize)
            {
                var offset = fbmCurrentCachedPage - position;
                base.Seek(offset, SeekOrigin.Current);
                base.Write(fbmCache, 0, fbmCache.Length);
                position += offset + fbmCache.Length;

                db.InsertRawPage(fbmCurrentCachedPage, fbmCacheRemaining > 0 ? 1 : 0);
                foreach (var b in fbmBlocks)
                    db.InsertRawBlock(b, fbmCurrentCachedPage);
                // The unused tail of the last page is recorded as a free chunk, for example
                // remaining 300 KB of a 2 MB page at 2 MB - 300 KB.
                if (fbmCacheRemaining > 0)
                    db.InsertRawChunk(fbmCurrentCachedPage + config.PageSize - fbmCacheRemaining, fbmCacheRemaining, fbmCurrentCachedPage);

                largestPageOffset = fbmCurrentCachedPage;
                fbmCurrentCachedPage += config.PageSize;

                fbmCacheRemaining = (int)config.PageSize;
                fbmBlocks.Clear();
            }
        }


        /// <summary>
        /// Reads a block of data
        /// </summary>
        public byte[] ReadBlock(long originalOffset)
        {
            if (config.UsePaging == true)
            {
                long blockDatafileOffset,
                     blockSize;

                db.GetBlockDetails(originalOffset, out blockDatafileOffset, out blockSize);

                // if a block is present return it
                if (blockDatafileOffset != -1)
                {
                    var bytes = new byte[blockSize];
                    var diff = blockDatafileOffset - position;
                    base.Seek(diff, SeekOrigin.Current);
                    position += diff + base.Read(bytes, 0, (int)bytes.Length);
                    return bytes;
                }

                // if it's at the end of the original file return the difference between this and the first block
                if (originalOffset < originalLength)
                {
                    var diff = originalLength - originalOffset;

                    if (diff > 128 * 1024)
                        diff = 128 * 1024;

                    return BitConverter.GetBytes((int)diff);
                }

                throw new Exception("Block does not exist: " + originalOffset.ToString(CultureInfo.InvariantCulture));
            }
            throw new InvalidOperationException("Cannot use ReadBlock if UsePaging is false");
        }


        /// <summary>
        /// Before this method is invoked, it is the responsibility of the caller to ensure
        /// you are inside of a transaction, events in any other order can corrupt the database.
        /// </summary>
        /// <param name="originalOffset"></param>
        /// <param name="failIfNonExistent"></param>
        public void DeleteBlock(long originalOffset, bool failIfNonExistent = false)
        {
            if (config.ReadOnly)
                throw new InvalidOperationException("File opened in read only mode");

            if (config.UsePaging == true)
            {
                long adjacentPreviousSize,
                     adjacentPreviousDfOffset,
                     blockSize,
                     blockDfOffset,
                     adjacentNextDfOffset,
                     adjacentNextSize;
                bool blockHasNext,
                     blockHasPrevious;

                long oldAdjacentPreviousDfOffset;
                // The chunk offsets describe the free space just before and after the block, which
                // decides which merge the delete performs.
                db.GetAdjacentChunksForBlock(originalOffset, out oldAdjacentPreviousDfOffset, out adjacentPreviousDfOffset,
                                             out adjacentPreviousSize, out blockHasPrevious,
                                             out blockDfOffset, out blockSize, out adjacentNextDfOffset,
                                             out adjacentNextSize, out blockHasNext);

                if (blockDfOffset == -1)
                {
                    if (failIfNonExistent)
                        throw new Exception("Cannot delete an inexistent block");

                    return;
                }

                // The four cases merge the freed block with neither, the previous, both or the
                // next free neighbour, so free space never holds two adjacent chunks.
                if (!blockHasPrevious && !blockHasNext)
                {
                    db.DeleteWithoutMerging(blockDfOffset, oldAdjacentPreviousDfOffset);
                    return;
                }

                if (blockHasPrevious && !blockHasNext)
                {
                    db.DeleteMergeWithPrevious(blockDfOffset, adjacentPreviousSize + blockSize, adjacentPreviousDfOffset);
                    return;
                }

                if (blockHasPrevious)
                {
                    db.DeleteMergeWithBoth(blockDfOffset, blockSize + adjacentNextSize + adjacentPreviousSize,
                                           adjacentPreviousDfOffset, adjacentNextDfOffset, oldAdjacentPreviousDfOffset);
                    return;
                }

                db.DeleteMergeWithNext(blockDfOffset, adjacentNextSize + blockSize, adjacentNextDfOffset);
            }
            else // paging disabled, so use this stream as normal
                throw new InvalidOperationException("Cannot use DeleteBlock if UsePaging is false");
        }


        public void DeleteBlocksPastEndOfFile(long originalFileLength)
        {
            if (config.ReadOnly)
                throw new InvalidOperationException("File opened in read only mode");

            if (config.UsePaging == false)
                throw new InvalidOperationException("Cannot use DeleteBlocksPastEndOfFile if UsePaging is false");

            // Each delete merges free space separately, so the caller must hold a transaction as
            // DeleteBlock requires.
            foreach (var b in db.GetLargerOrEqualOriginalOffsets(originalFileLength))
                DeleteBlock(b);
        }


        /// <summary>
        /// Represents the length of the original file
        /// </summary>
        public override long Length
        {
            get
            {
                if (!config.UsePaging)
                    return base.Length;
                // With paging on this is the length of the original file, not of the data file.
                return originalLength;
            }
        }

        /// <summary>
        /// The length of the data file actually being written.
        /// </summary>
        public long TreatedLength { get { return base.Length; } }

        /// <summary>
        /// Represents the length of first backup 
        /// </summary>
        public long FirstBackupLength
        {
            get
            {
                if (!config.FirstBackupMode)
                    throw new Exception("Tried to access FirstBackupLength when not in FirstBackupMode");
                // if the cache is full we need to add the current cached page to the cache length
                // because the position won't be decremented for a full page
                if (fbmCacheRemaining == config.PageSize)
                    return fbmCurrentCachedPage;
                return fbmCurrentCachedPage + config.PageSize;
            }
        }


        public void BeginTransaction()
        {
            if (config.ReadOnly)
                throw new InvalidOperationException("File opened in read only mode");

            db.BeginTransaction();
            oldOriginalLength = -1;
            db.SetCache(true);
            cacheEnabled = true;

            // Resets the chunk cache state to -1 so the first cached write in the transaction
            // loads a fresh chunk.
            normalChunkOffset = normalChunkPage = normalChunkRemaining = -1;
            normalChunkCache = null;
            normalNewPage = false;
            normalChunkPosition = 0;
        }

        public void EndTransaction(bool skipUpdateFileLength = false)
        {
            if (config.ReadOnly)
                throw new InvalidOperationException("File opened in read only mode");

            // Cached data must reach the file and database before the commit, or committed rows
            // would point at unwritten data.
            if (config.FirstBackupMode)
                WriteCachedPage();
            else if (cacheEnabled)
                FlushNormalCache();

            db.CommitTransaction();
            // The header length is written after the commit, so a crash before it leaves the old
            // length on disk.
            if (!skipUpdateFileLength)
                UpdateFileLength();
            Flush();
        }

        private void UpdateFileLength()
        {
            // The length is written back at header offset 40, the same place the constructor reads
            // it.
            var offset = 40 - position;
            base.Seek(offset, SeekOrigin.Current);
            base.Write(BitConverter.GetBytes(originalLength), 0, 8);
            position += offset + 8;

            oldOriginalLength = -1;
        }

        public void RevertWrite()
        {
            if (config.ReadOnly)
                throw new InvalidOperationException("File opened in read only mode");

            // Only the database, the in-memory length and pending cached blocks are rolled back;
            // data already written to the file stays.
            db.RollbackTransaction();
            normalCachedBlocks.Clear();

            if (oldOriginalLength != -1)
            {
                originalLength = oldOriginalLength;
                oldOriginalLength = -1;
            }
        }

        /// <summary>
        /// Reads a block of data from a normal stream (excluding the pagedb)
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (passthrough || !config.UsePaging)
                return base.Read(buffer, offset, count);

            throw new InvalidOperationException("Cannot use Read if UsePaging is true");
        }

        /// <summary>
        /// Writes a block of data from a normal stream in pass through mode (ignoring the pagedb)
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (passthrough || !config.UsePaging)
                base.Write(buffer, offset, count);
            else throw new InvalidOperationException("Cannot use Write if UsePaging is true");
        }


        /// <summary>
        /// Sets the current position in the virtual stream, returns -1 if Paging is not set to false.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            if (passthrough || !config.UsePaging)
                return base.Seek(offset, origin);

            // With paging on, seeking is not supported and -1 is returned instead of throwing.
            return -1;
        }


        public override bool CanRead { get { return !config.UsePaging; } }
        public override bool CanWrite { get { return !config.UsePaging; } }
        public override bool CanSeek { get { return !config.UsePaging; } }
        public override bool CanTimeout { get { return false; } }


        public override void Flush()
        {
            FileOp.Flush(GetStreamHandle());
            if (!config.FirstBackupMode)
                return;
            // The resume point advances only when data is flushed, so Retry can only restart from
            // a flushed offset.
            fbmFlushOriginalOffset = fbmLastOriginalOffset;
        }


        public override long ResumeOffset()
        {
            if (!config.FirstBackupMode)
                return base.ResumeOffset();
            return fbmFlushOriginalOffset;
        }

        #region Optimizing FB

        public void BeginOptimize()
        {
            db.CreateOptimizeIndexes();
        }


        public void EndOptimize()
        {
            db.DropOptimizeIndexes();
        }


        public int Optimize(int pages, int level)
        {
            if (config.ReadOnly)
                throw new InvalidOperationException("File opened in read only mode");

            // Passthrough lets the database's compaction read and write this stream directly while
            // paging is on.
            passthrough = true;
            int hole;
            largestPageOffset = db.Optimize(this, largestPageOffset, (int)config.PageSize, pages, level, out hole);
            passthrough = false;
            return hole;
        }

        #endregion

        public static long GetOriginalFileLengthFromDataFile(string pathToDataFile)
        {
            long endPos;
            byte[] buffer;
            using (AltFileStream stream = new AltFileStream(pathToDataFile, OpenMode.OpenExisting, null, null))
            {
                // A file under 48 bytes has no stored length at offset 40, so this throws instead
                // of returning 0 like the constructor.
                if (stream.Length < 3 * 16)
                    throw new Exception("File was not long enough to contain a file size: length detected = " + stream.Length);

                stream.Seek(40, SeekOrigin.Begin);
                buffer = new byte[8];
                stream.Read(buffer, 0, 8);
                endPos = BitConverter.ToInt64(buffer, 0);
            }
            return endPos;
        }

        /// <summary>
        /// Closes the paging database and the data file
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposed)
                return;

            try
            {
                if (disposing)
                {
                    // Cleaning up as DB
                    if (config.UsePaging)
                    {
                        CTrace("closing file as a paging stream");

                        // Without EndTransaction, Dispose still writes the last cached page and
                        // the header length, but no commit is made here.
                        if (!config.ReadOnly)
                        {
                            // if there is still cached data which has not been committed (ie. EndTransaction was not called)
                            if (config.FirstBackupMode)
                            {
                                CTrace("Writing final cached page");
                                WriteCachedPage();
                            }
                            // Add the original file length to front of the data file if the file is not in readonly mode
                            UpdateFileLength();
                        }

                        if (db != null)
                        {
                            CTrace("closing database");
                            db.Dispose();
                        }
                    }
                    else // Cleaning up as DF only
                    {
                        CTrace("Closing file as a normal stream");
                        Flush();
                    }
                }
            }
            finally
            {
                {
                    // db.Dispose can run twice when paging is on, once in the try block and again
                    // here.
                    if (config.UsePaging && db != null)
                    {
                        CTrace("closing database");
                        db.Dispose();
                    }
                    base.Dispose(disposing);
                    CTrace("file closed");
                }
                disposed = true;
            }
        }

        public double GetRatio()
        {
            return db.GetRatio();
        }

        public long GetWaste()
        {
            return db.GetWaste();
        }

        public long GetTreatedLengthOfBlock(long originalOffset)
        {
            if (!config.UsePaging)
                return -1;

            return db.GetTreatedLengthOfBlock(originalOffset);
        }

        public long[] GetNonNullLengths()
        {
            if (!config.UsePaging)
                return null;

            return db.GetNonNullLengths();
        }

        public long GetOriginalLength()
        {
            if (!config.UsePaging)
                return -1;

            var l = GetNonNullLengths();

            if (l == null)
                throw new Exception("GetNonNullLengths returned null");

            // All blocks except the last must be exactly 128 KB, so at most one shorter block may
            // exist; for example 10 blocks with one of 50000 bytes gives 9*131072+50000.
            if (l.Length > 1)
                throw new Exception("More than one block smaller than 128k was found");

            return ((db.GetNumberOfBlocks() - l.Length) * 128 * 1024) + l.Sum();
        }
    }
}
