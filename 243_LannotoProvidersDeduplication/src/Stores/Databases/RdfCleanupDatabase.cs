/*
 * Collects kill blocks in a SQLite table named CleanupBlock and hands them back in id-ordered
 * batches that are deleted as they are read. Add validates each block, splits its 16-byte checksum
 * into two Int64 columns and inserts it with INSERT OR IGNORE, so a repeated RdfOffset leaves the
 * existing row in place. GetAndRemoveBlocks reads one batch through GetBlocks, deletes the same
 * blocks by offset through RemoveBlocks and returns the batch with the index at which to continue.
 * RemoveAllBlocks empties the table, and the schema methods give the Database base class the table
 * definition.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Reflection;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.Stores.Databases
{
    public class RdfCleanupDatabase :
        Database
    {
        public RdfCleanupDatabase(
            string path,
            ILogProvider logger
            ) :
            base(
                path,
                logger
                )
        {
        }



        /// <summary>
        ///     Insert kill blocks in the database.
        /// </summary>
        /// <param name="col">collection of kill blocks to insert</param>
        public void Add(
            IEnumerable <KillBlock> col
            )
        {
            // Counts every block that gets through the insert, including those ignored as
            // duplicates, so the traced total is the number of blocks handled rather than the
            // number of new rows.
            long blocksAdded = 0;

            foreach (KillBlock b in col)
            {
                // RawDataFileId must be positive, but it is only checked here; the table stores
                // the offset and the checksum, not the file id.
                if (b.RawDataFileId <= 0)
                {
                    throw new ArgumentOutOfRangeException("RawDataFileId");
                }

                if (b.RawDataFileOffset < 0)
                {
                    throw new ArgumentOutOfRangeException("RawDataFileOffset");
                }

                // Exactly 16 bytes are required because SplitChecksum turns the checksum into the
                // two Int64 columns; any other length throws before anything is written for this
                // block.
                if (b.PlaintextChecksum == null ||
                    b.PlaintextChecksum.Length != 16)
                {
                    throw new ArgumentException("PlaintextChecksum");
                }

                LannotoTuple <long, long> checksumParts =
                    LannotoConverter.SplitChecksum(b.PlaintextChecksum);

                // INSERT OR IGNORE together with the unique RdfOffset constraint means a block at
                // an offset already present keeps the existing row and reports 0 rows; InsertTime
                // is stored as UTC ticks.
                SQLiteCommand cmd = PrepareSql(
                           "INSERT OR IGNORE INTO CleanupBlock (" +
                           "PlainChecksum1, PlainChecksum2, " +
                           "RdfOffset, InsertTime" +
                           ") VALUES (@P, @Q, @O, @T)",
                           new SqlParameter(
                               "@P", DbType.Int64,
                               checksumParts.Item1
                               ),
                           new SqlParameter(
                               "@Q", DbType.Int64,
                               checksumParts.Item2
                               ),
                           new SqlParameter(
                               "@O", DbType.Int64,
                               b.RawDataFileOffset
                               ),
                           new SqlParameter(
                               "@T", DbType.Int64,
                               DateTime.UtcNow.Ticks
                               )
                           );

                int inserted = cmd.ExecuteNonQuery();
                // 0 means the offset was already stored and 1 means a new row; any other count
                // stops the loop at this block.
                if (inserted != 0 && inserted != 1)
                {
                    throw new InvalidOperationException(
                        string.Format(
                            "INSERT affected {0} rows instead of 0 (block already exists) " +
                            "or 1",
                            inserted
                            ));
                }

                blocksAdded++;
            }

            Logger.Trace(
                this,
                MethodBase.GetCurrentMethod(),
                string.Format("Added {0} blocks", blocksAdded)
                );
        }



        /// <summary>
        ///     Get a batch of kill blocks starting from the index specified.
        /// </summary>
        /// <param name="startIndex">index to start from</param>
        /// <param name="batchSize">the number of kill blocks to get</param>
        private KillBlockCollection GetBlocks(
            long startIndex,
            long batchSize
            )
        {
            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (batchSize < 0)
            {
                throw new ArgumentException("batchSize");
            }

            List <KillBlock> killBlockList = new List <KillBlock>();
            // Stays -1 when the query returns no rows, which makes NextStartIndex 0.
            long lastIndex = -1;

            // Rows come back in KillBlockId order starting at startIndex; with ids 5, 6 and 9 and
            // batchSize 3 the batch holds those three blocks and NextStartIndex is 10, which the
            // caller passes back to continue after the last row returned.
            SQLiteCommand cmd = PrepareSql(
                       @"SELECT
                               KillBlockId, PlainChecksum1, PlainChecksum2, RdfOffset
                           FROM
                               CleanupBlock
                           WHERE
                               KillBlockId >= @S
                           ORDER BY
                               KillBlockId ASC
                           LIMIT @L",
                       new SqlParameter(
                           "@S", DbType.Int64,
                           startIndex
                           ),
                       new SqlParameter(
                           "@L", DbType.Int64,
                           batchSize
                           )
                       );

            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        lastIndex = reader.GetInt64(0);
                        long checksum1 = reader.GetInt64(1);
                        long checksum2 = reader.GetInt64(2);
                        // The table has no file id column, so each block gets the literal 1 as its
                        // RawDataFileId; the checksum is rebuilt from its two stored halves.
                        killBlockList.Add(new KillBlock(
                                              1,
                                              reader.GetInt64(3),
                                              LannotoConverter.MergeChecksum(checksum1, checksum2)
                                              ));
                    }
                }
            }

            return new KillBlockCollection
                   {
                       KillBlocks = killBlockList,
                       NextStartIndex = lastIndex + 1
                   };
        }



        /// <summary>
        ///     Delete kill blocks from the database.
        /// </summary>
        /// <param name="blocks">blocks to delete</param>
        public void RemoveBlocks(
            IEnumerable <KillBlock> blocks
            )
        {
            foreach (KillBlock b in blocks)
            {
                // Rows are matched only by RdfOffset, not by id or checksum; an offset that is not
                // in the table deletes nothing and is not treated as an error.
                SQLiteCommand cmd = PrepareSql(
                           "DELETE FROM CleanupBlock " +
                           "Where   RdfOffset = @O ",
                           new SqlParameter(
                               "@O", DbType.Int64,
                               b.RawDataFileOffset
                               )
                           );

                int deleted = cmd.ExecuteNonQuery();
                // RdfOffset is unique in the schema, so a delete should touch at most one row; a
                // larger count throws and the remaining blocks are not processed.
                if (deleted > 1)
                {
                    throw new InvalidOperationException(
                        string.Format(
                            "Delete affected {0} rows instead of " +
                            "1 (block exists) or 0 (not exists)",
                            deleted
                            ));
                }
            }
        }



        /// <summary>
        /// Arguments are checked before the try block, so bad arguments surface as argument
        /// exceptions instead of being wrapped with the error code below. A batchSize of 0 returns
        /// an empty batch with NextStartIndex 0.
        /// </summary>
        public KillBlockCollection GetAndRemoveBlocks(
            long startIndex,
            long batchSize
            )
        {
            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (batchSize < 0)
            {
                throw new ArgumentException("batchSize");
            }

            try
            {
                KillBlockCollection blocks = GetBlocks(startIndex, batchSize);

                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                             string.Format("Got {0} blocks to remove",
                                           blocks.Count));

                // Deletes exactly the blocks just read, by their offsets, so the returned batch is
                // no longer in the table once this call succeeds.
                RemoveBlocks(blocks.KillBlocks);

                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                             "Blocks removed");

                return blocks;
            }
            catch (Exception ex)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                             "Failed to delete and remove kill blocks with exception: " +
                             ex.Message);

                // Any failure in reading or deleting is traced and rethrown as a plain Exception
                // whose message is this code, with the original exception as the inner exception.
                throw new Exception("ALTERR_RDFCLEANUP_DB_001", ex);
            }
        }



        /// <summary>
        ///     Deletes all the blocks in the CleanupBlock from this database.
        /// </summary>
        public void RemoveAllBlocks()
        {
            try
            {
                // Without a WHERE clause this empties the table; because KillBlockId uses
                // AUTOINCREMENT, ids assigned later keep rising instead of starting again at 1.
                int removedCount = PrepareSql("DELETE FROM CleanupBlock ").ExecuteNonQuery();

                if (removedCount < 0)
                {
                    throw new InvalidOperationException(
                        string.Format(
                            "Delete affected a negative number of rows {0}",
                            removedCount
                            ));
                }

                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                             string.Format("Removed {0} blocks from RDF Cleanup Db",
                                           removedCount));
            }
            catch (Exception ex)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(),
                             "Failed to delete all blocks: " +
                             ex.Message);

                throw new Exception("ALTERR_RDFCLEANUP_DB_002", ex);
            }
        }



        protected override uint GetSchemaVersion()
        {
            return 1;
        }



        /// <summary>
        /// The UNIQUE constraint on RdfOffset is what makes Add ignore repeated offsets and lets
        /// RemoveBlocks expect at most one deleted row; the checksum is kept as two INTEGER halves.
        /// </summary>
        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            return new[]
                   {
                       new DatabaseSchemaItem(
                           "CleanupBlock",
                           "CleanupBlock",
                           DatabaseSchemaItemType.Table,
                           "CREATE TABLE CleanupBlock (" +
                           "KillBlockId INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, " +
                           "PlainChecksum1 INTEGER NOT NULL, " +
                           "PlainChecksum2 INTEGER NOT NULL, " +
                           "RdfOffset INTEGER NOT NULL, " +
                           "InsertTime INTEGER NOT NULL, " +
                           "CONSTRAINT RdfId_RdfOffset UNIQUE (RdfOffset)" +
                           ")"
                           )
                   };
        }
    }
}
