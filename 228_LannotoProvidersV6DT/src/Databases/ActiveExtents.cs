/*
 * Builds and queries a table of active extents, each a half-open byte range [offset, offset +
 * length) made of BlockSize-aligned blocks, in a SQLite file opened through BaseController. In
 * write mode, callers may first call SetPreviousDatabase, then pass strictly increasing block
 * offsets to AddBlock. Contiguous blocks are coalesced and merged with the previous file's
 * extents, which a reader walks forward in offset order. Each finished extent is inserted inside
 * one lazily started transaction, and CompleteExtents flushes what is pending and commits. In read
 * mode, GetTotalExtentLength sums the lengths, and IsExtentActive answers increasing offset
 * queries by walking the same ordered reader. An exception in any public method marks the instance
 * faulted, and every later public call then throws at entry.
 */
using System;
using System.Data.SQLite;
using System.Linq;

namespace Lannoto.Providers.V6DT.Databases
{
    class ActiveExtents : BaseController
    {
        /// <summary>
        /// Every offset passed to AddBlock or IsExtentActive must be a multiple of this, and each
        /// added block covers BlockSize bytes starting at its offset.
        /// </summary>
        private const long BlockSize = 131072L;

        /// <summary>
        /// Second instance opened on the prior extents file without a reader of its own; its
        /// connection backs this instance's reader, and it is disposed together with this one.
        /// </summary>
        private ActiveExtents previousDatabase;

        private SQLiteCommand readCommand;
        /// <summary>
        /// Walks ActiveExtentEntries ordered by offset: this file's rows in read mode, or
        /// previousDatabase's rows in write mode after SetPreviousDatabase. ReadExtent moves it
        /// forward one row at a time.
        /// </summary>
        private SQLiteDataReader reader;
        private SQLiteCommand insertCommand;

        private bool disposed = false;
        private bool opened = false;
        /// <summary>
        /// Set when a read-mode open completes or a block is added; from then on
        /// SetPreviousDatabase is refused, so it must come right after opening in write mode.
        /// </summary>
        private bool previousDatabaseLock = false;
        private bool completed = false;
        /// <summary>
        /// Set by any exception caught in a public method; every public method checks it first and
        /// throws.
        /// </summary>
        private bool faulted = false;

        // Read
        bool readExtentAvailable = false;
        /// <summary>
        /// Current reader row as a half-open range: start is the stored offset, and end is offset
        /// plus length. These values are meaningful only while readExtentAvailable is true.
        /// </summary>
        long readExtentStartOffset = 0;
        long readExtentEndOffset = 0;

        // Write
        private bool firstBlock = false;
        /// <summary>
        /// Last offset accepted by AddBlock or IsExtentActive; once firstBlock is set, each new
        /// offset must be strictly greater than this.
        /// </summary>
        private long lastOffset = 0;
        /// <summary>
        /// Extent being grown from added blocks and absorbed previous extents. It is inserted only
        /// when a later block can no longer join it, so the final one stays pending until
        /// CompleteExtents pushes a sentinel block past it.
        /// </summary>
        private long cachedExtentStartOffset = 0;
        private long cachedExtentEndOffset = 0;

        public ActiveExtents(string databasePath, Contracts.Interfaces.Logging.ILogProvider logProvider = null) : base(databasePath, logProvider)
        {
        }

        #region Base methods

        /// <summary>
        /// Read mode keeps the existing rows and positions a reader on the first extent. Write mode
        /// starts with an empty table and prepares the insert command.
        /// </summary>
        public void Open(bool readMode)
        {
            this.Open(readMode, readMode);
        }

        /// <summary>
        /// createReader false lets SetPreviousDatabase open the prior file read-only while the
        /// reader is created on the calling instance instead.
        /// </summary>
        private void Open(bool readMode, bool createReader)
        {
            if (faulted)
            {
                throw new Exception("ALTERR_VMWARE_EXTENTS_008");
            }

            try
            {
                if (opened)
                {
                    throw new Exception("ALTERR_VMWARE_EXTENT_001");
                }

                // readMode is passed as OpenBase's append flag, so write mode drops and recreates
                // ActiveExtentEntries, while read mode keeps its rows.
                OpenBase(readMode, Descriptors.DataBase.DataBaseType.ActiveExtentsData);
                opened = true;

                if (readMode)
                {
                    previousDatabaseLock = true;

                    if (createReader)
                    {
                        CreateReader(DbConnection);
                    }
                }
                else
                {
                    // A non-null insertCommand marks write mode: AddBlock and CompleteExtents
                    // require it, and the read methods reject it.
                    insertCommand = new SQLiteCommand("INSERT INTO [" + Descriptors.Table.TableType.ActiveExtentEntries.ToString() + "] (offset, length) VALUES(@A, @B)", this.DbConnection);
                    insertCommand.Parameters.Add(new SQLiteParameter("@A", System.Data.DbType.Int64));
                    insertCommand.Parameters.Add(new SQLiteParameter("@B", System.Data.DbType.Int64));

                    insertCommand.Prepare();
                }
            }
            catch
            {
                faulted = true;
                throw;
            }
        }

        /// <summary>
        /// Runs the ordered query on the given connection and loads the first row, so
        /// readExtentAvailable is already false when the table is empty.
        /// </summary>
        private void CreateReader(SQLiteConnection conn)
        {
            readCommand = new SQLiteCommand("select offset, length from [" + Descriptors.Table.TableType.ActiveExtentEntries.ToString() + "] order by offset", conn);
            reader = readCommand.ExecuteReader();

            ReadExtent();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Valid only in write mode before the first AddBlock. The prior file is opened in append
        /// mode so its rows survive, and its extents then join the union that AddBlock writes into
        /// this file.
        /// </summary>
        public void SetPreviousDatabase(string path)
        {
            if (faulted)
            {
                throw new Exception("ALTERR_VMWARE_EXTENTS_108");
            }

            try
            {
                if (!opened)
                {
                    throw new Exception("ALTERR_VMWARE_EXTENT_004");
                }

                if (previousDatabaseLock)
                {
                    throw new Exception("ALTERR_VMWARE_EXTENT_003");
                }

                previousDatabase = new ActiveExtents(path, this.Logger);
                previousDatabase.Open(true, false);
                CreateReader(previousDatabase.DbConnection);
            }
            catch
            {
                faulted = true;
                throw;
            }
        }

        /// <summary>
        /// Keeps the table equal to the union of added blocks and previous extents in a single
        /// forward pass. Previous extents lying wholly before a block are copied unchanged,
        /// touching or overlapping ones merge into the cached extent, and the cache is inserted
        /// once a gap appears. Example with no previous file: blocks 0, 131072 and 524288 grow the
        /// cache to [0, 262144); that range is inserted when 524288 arrives, leaving [524288,
        /// 655360) cached.
        /// </summary>
        public void AddBlock(long offset)
        {
            if (faulted)
            {
                throw new Exception("ALTERR_VMWARE_EXTENTS_208");
            }

            try
            {
                if (!opened)
                {
                    throw new Exception("ALTERR_VMWARE_EXTENT_104");
                }
                if (insertCommand == null)
                {
                    throw new Exception("ALTERR_VMWARE_EXTENT_002");
                }
                if (completed)
                {
                    throw new Exception("ALTERR_VMWARE_EXTENT_005");
                }
                if (offset < 0)
                {
                    throw new ArgumentOutOfRangeException("offset");
                }
                if (offset % (BlockSize) != 0)
                {
                    throw new Exception("ALTERR_VMWARE_EXTENT_006");
                }

                previousDatabaseLock = true;

                if (readExtentAvailable)
                {
                    if (firstBlock)
                    {
                        if (offset <= lastOffset)
                        {
                            throw new Exception("ALTERR_VMWARE_EXTENT_117|^|" + offset.ToString() + "|^|" + lastOffset.ToString());
                        }
                        lastOffset = offset;

                        // The cache has not yet reached the current previous extent, which is
                        // still pending.
                        if (cachedExtentEndOffset < readExtentStartOffset)
                        {
                            // The block extends the cache, and if the cache now touches the
                            // pending previous extent, that extent is absorbed without advancing
                            // the reader. The next call therefore takes the branch below, which
                            // treats the current extent as already cached. Offsets below
                            // cachedExtentEndOffset already lie inside the cache and change
                            // nothing.
                            if (offset == cachedExtentEndOffset)
                            {
                                cachedExtentEndOffset += BlockSize;
                                if (cachedExtentEndOffset == readExtentStartOffset)
                                {
                                    cachedExtentEndOffset = readExtentEndOffset;
                                }
                            }
                            else if (offset > cachedExtentEndOffset)
                            {
                                // A gap: the cache is final. The helper then copies the previous
                                // extents that lie before the block and seeds the next cache.
                                InsertExtent(cachedExtentStartOffset, cachedExtentEndOffset);
                                CaseCachedExtentExcludesPreviousExtent(offset);
                            }
                        }
                        else
                        {
                            // Here the current previous extent is already inside the cache, so
                            // extending past it or flushing must first move the reader beyond it.
                            if (offset == cachedExtentEndOffset)
                            {
                                cachedExtentEndOffset += BlockSize;
                                ReadExtent();
                                if (readExtentAvailable && cachedExtentEndOffset == readExtentStartOffset)
                                {
                                    cachedExtentEndOffset = readExtentEndOffset;
                                }
                            }
                            else if (offset > cachedExtentEndOffset)
                            {
                                InsertExtent(cachedExtentStartOffset, cachedExtentEndOffset);
                                // Moves past the previous extent that the flushed cache contained;
                                // if none remain, the block simply starts a new cache.
                                ReadExtent();
                                if (readExtentAvailable)
                                {
                                    CaseCachedExtentExcludesPreviousExtent(offset);
                                }
                                else
                                {
                                    cachedExtentStartOffset = offset;
                                    cachedExtentEndOffset = offset + BlockSize;
                                }

                            }
                        }
                    }
                    else
                    {
                        // First block while previous extents are pending: extents before it are
                        // copied, and the cache is seeded according to where the block falls
                        // relative to the next extent.
                        firstBlock = true;
                        lastOffset = offset;

                        CaseCachedExtentExcludesPreviousExtent(offset);
                    }
                }
                else
                {
                    // No previous extents remain, so only contiguous blocks are coalesced.
                    if (firstBlock)
                    {
                        if (offset <= lastOffset)
                        {
                            throw new Exception("ALTERR_VMWARE_EXTENT_107|^|" + offset.ToString() + "|^|" + lastOffset.ToString());
                        }

                        if (offset == cachedExtentEndOffset)
                        {
                            cachedExtentEndOffset += BlockSize;
                        }
                        else
                        {
                            InsertExtent(cachedExtentStartOffset, cachedExtentEndOffset);
                            cachedExtentStartOffset = offset;
                            cachedExtentEndOffset = cachedExtentStartOffset + BlockSize;
                        }

                        lastOffset = offset;
                    }
                    else
                    {
                        firstBlock = true;
                        lastOffset = offset;
                        cachedExtentStartOffset = offset;
                        cachedExtentEndOffset = cachedExtentStartOffset + BlockSize;
                    }
                }
            }
            catch
            {
                faulted = true;
                throw;
            }
        }

        /// <summary>
        /// Adds a sentinel block at (long.MaxValue / BlockSize - 1) * BlockSize, above any real
        /// offset, so the pending cache and all remaining previous extents are inserted; the
        /// sentinel's own cache is never inserted. The top multiple is used minus one block so that
        /// offset + BlockSize cannot overflow. The top multiple is 2^63 - 131072, and adding 131072
        /// to it would exceed long.MaxValue. The write transaction is then committed, and later
        /// AddBlock calls fail.
        /// </summary>
        public void CompleteExtents()
        {
            if (faulted)
            {
                throw new Exception("ALTERR_VMWARE_EXTENTS_308");
            }

            try
            {
                if (!opened)
                {
                    throw new Exception("ALTERR_VMWARE_EXTENT_204");
                }
                if (insertCommand == null)
                {
                    throw new Exception("ALTERR_VMWARE_EXTENT_102");
                }
                if (completed)
                {
                    throw new Exception("ALTERR_VMWARE_EXTENT_105");
                }
                else
                {
                    AddBlock((long.MaxValue / BlockSize - 1) * BlockSize);
                    completed = true;

                    CommitWriteTransaction();
                }
            }
            catch
            {
                faulted = true;
                throw;
            }
        }

        /// <summary>
        /// Read mode only. SQL sum over an empty table yields NULL, which the long? conversion
        /// turns into 0.
        /// </summary>
        public long GetTotalExtentLength()
        {
            if (faulted)
            {
                throw new Exception("ALTERR_VMWARE_EXTENTS_408");
            }

            try
            {
                if (!opened)
                {
                    throw new Exception("ALTERR_VMWARE_EXTENT_304");
                }
                if (insertCommand != null)
                {
                    throw new Exception("ALTERR_VMWARE_EXTENT_009");
                }

                using (var command = new SQLiteCommand("select sum(length) from [" + Descriptors.Table.TableType.ActiveExtentEntries.ToString() + "]", this.DbConnection))
                {
                    var result = command.ExecuteScalar();
                    return (result as long?) ?? 0;
                }
            }
            catch
            {
                faulted = true;
                throw;
            }
        }

        /// <summary>
        /// Read mode only. Offsets must be aligned and queried in strictly increasing order,
        /// because the reader only moves forward. The method skips extents ending at or before
        /// offset, then reports whether the current extent starts at or before it. Example with
        /// extents [0, 262144) and [524288, 655360): 131072 gives true, 262144 skips the first
        /// extent and gives false, and 524288 gives true.
        /// </summary>
        public bool IsExtentActive(long offset)
        {
            if (faulted)
            {
                throw new Exception("ALTERR_VMWARE_EXTENTS_508");
            }

            try
            {
                if (!opened)
                {
                    throw new Exception("ALTERR_VMWARE_EXTENT_404");
                }
                if (insertCommand != null)
                {
                    throw new Exception("ALTERR_VMWARE_EXTENT_409");
                }
                if (offset % (BlockSize) != 0)
                {
                    throw new Exception("ALTERR_VMWARE_EXTENT_606");
                }

                if (firstBlock)
                {
                    if (offset <= lastOffset)
                    {
                        throw new Exception("ALTERR_VMWARE_EXTENT_127|^|" + offset.ToString() + "|^|" + lastOffset.ToString());
                    }
                }
                else
                {
                    firstBlock = true;
                }
                lastOffset = offset;

                while (readExtentAvailable && readExtentStartOffset < offset && readExtentEndOffset <= offset)
                {
                    ReadExtent();
                }

                return readExtentAvailable && offset >= readExtentStartOffset;
            }
            catch
            {
                faulted = true;
                throw;
            }
        }


        #endregion

        #region Support methods

        /// <summary>
        /// Loads the next row as [offset, offset + length), or clears readExtentAvailable at the
        /// end while leaving the old start and end in place.
        /// </summary>
        private void ReadExtent()
        {
            if (reader.Read())
            {
                readExtentAvailable = true;

                readExtentStartOffset = reader.GetInt64(0);
                readExtentEndOffset = readExtentStartOffset + reader.GetInt64(1);
            }
            else
            {
                readExtentAvailable = false;
            }
        }

        /// <summary>
        /// Stores the range as offset and length. The first insert begins a write transaction, so
        /// all rows go into one transaction, committed by CompleteExtents or on dispose.
        /// </summary>
        private void InsertExtent(long startOffset, long endOffset)
        {
            if (!TransactionOpen)
            {
                StartWriteTransaction();
            }

            insertCommand.Parameters[0].Value = startOffset;
            insertCommand.Parameters[1].Value = endOffset - startOffset;
            insertCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Expects readExtentAvailable to be true on entry. It first copies, unchanged, each
        /// previous extent ending before offset, then seeds the cache from the block and the next
        /// extent. A block separated by a gap gets its own cache. A block right before the extent
        /// joins it, and a block inside the extent takes the extent. A block at the extent's end
        /// extends it and also absorbs a following extent that starts there. Example: previous
        /// extent [262144, 393216) and block 131072 give cache [131072, 393216).
        /// </summary>
        private void CaseCachedExtentExcludesPreviousExtent(long offset)
        {
            // Extents ending exactly at offset are not copied here, because the block extends them
            // in the last case below.
            if (readExtentStartOffset < offset && readExtentEndOffset < offset)
            {
                do
                {
                    InsertExtent(readExtentStartOffset, readExtentEndOffset);
                    this.ReadExtent();
                }
                while (readExtentAvailable && readExtentStartOffset < offset && readExtentEndOffset < offset);
            }

            if (readExtentAvailable)
            {
                if (offset < readExtentStartOffset - BlockSize)
                {
                    cachedExtentStartOffset = offset;
                    cachedExtentEndOffset = cachedExtentStartOffset + BlockSize;
                }
                else if (offset == readExtentStartOffset - BlockSize)
                {
                    cachedExtentStartOffset = offset;
                    cachedExtentEndOffset = readExtentEndOffset;
                }
                else if (offset < readExtentEndOffset)
                {
                    cachedExtentStartOffset = readExtentStartOffset;
                    cachedExtentEndOffset = readExtentEndOffset;
                }
                else if (offset == readExtentEndOffset)
                {
                    cachedExtentStartOffset = readExtentStartOffset;
                    cachedExtentEndOffset = offset + BlockSize;
                    ReadExtent();
                    if (readExtentAvailable && readExtentStartOffset == cachedExtentEndOffset)
                    {
                        cachedExtentEndOffset = readExtentEndOffset;
                    }
                }
            }
            else
            {
                cachedExtentStartOffset = offset;
                cachedExtentEndOffset = offset + BlockSize;
            }
        }

        #endregion


        #region Dispose

        /// <summary>
        /// Releases the commands, the reader and the previous database, then lets BaseController
        /// commit any open transaction and close the connection.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (readCommand != null)
                {
                    readCommand.Dispose();
                }
                if (reader != null)
                {
                    reader.Dispose();
                }
                if (insertCommand != null)
                {
                    insertCommand.Dispose();
                }
                if (previousDatabase != null)
                {
                    previousDatabase.Dispose();
                }
                disposed = true;
            }

            base.Dispose(disposing);
        }

        #endregion
    }
}
