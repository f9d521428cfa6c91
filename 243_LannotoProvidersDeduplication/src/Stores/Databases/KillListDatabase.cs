using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Lannoto.Providers.Deduplication.Stores.Databases
{
    /// <summary>
    /// Provides database operations for kill list tables
    /// </summary>
    public class KillListDatabase : Database
    {
        /// <summary>
        /// Current schema version that is used for database initialization
        /// </summary>
        private const Int32 CurrentSchemaVersion = 2;

        #region Read Only

        /// <summary>
        /// Current global kill list table sequence number
        /// </summary>
        private Int64 sequenceNumber;

        private Nullable<UInt64> itemsInKillList;

        private readonly Object itemsInKillListLock = new Object();
        #endregion Read Only

        /// <summary>
        /// Initializes a new instance of the <see cref="KillListDatabase"/> class.
        /// </summary>
        /// <param name="path">Database file path</param>
        /// <param name="logger">Log Provider Interface</param>
        public KillListDatabase(String path, ILogProvider logger)
            : base(path, logger)
        {
        }

        /// <summary>
        /// Gets next sequence no
        /// </summary>
        /// <returns>Next sequence no</returns>
        public Int64 GetNextSequenceNo() => this.sequenceNumber;

        /// <summary>
        /// Increments the sequence no in a thread safe way and returns the new value
        /// </summary>
        /// <returns>Incremented sequence no</returns>
        private Int64 IncrementSequenceNo() => Interlocked.Increment(ref this.sequenceNumber);

        /// <summary>
        ///  Gets Items in kill list which are kept as in kill list metric presently
        /// </summary>
        /// <returns>Number of items in the kill list</returns>
        public UInt64 GetItemsInKillList()
        {
            // Passing zero with add forces a recount from the table when the cached counter is
            // empty, and otherwise leaves it unchanged, so callers always get a value.
            lock (this.itemsInKillListLock)
            {
                this.UpdateItemsInKillList(0, true);
                return this.itemsInKillList.Value;
            }
        }

        /// <summary>
        /// Modifying itemsInKillList with numOfItems to be modified
        /// </summary>
        /// <param name="valueToModify"> Value that needs to be updated from or to itemsInKillListList</param>
        /// <param name="addRemove"> In case of add, value is true, in delete case, value is false</param>
        /// <returns>Updated number of items in the kill list</returns>
        private UInt64 UpdateItemsInKillList(UInt64 valueToModify, Boolean addRemove)
        {
            // Callers that already hold this lock re-enter it here; Monitor locks are reentrant on
            // the same thread, so this does not deadlock.
            lock (this.itemsInKillListLock)
            {
                // When the counter is empty it is rebuilt from COUNT(*) and the delta is not
                // applied, because the row change that triggered this call is already in the table
                // and so already in the count.
                if (!this.itemsInKillList.HasValue)
                {
                    {
                        this.PopulateTotalItemsInKillList();

                        // The count query returning nothing leaves the counter empty; the caller
                        // gets an exception rather than a wrong figure.
                        if (!this.itemsInKillList.HasValue)
                        {
                            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Unable to update items in kill list counter as value is null");
                            throw new Exception("ALTERR_KILLLIST_DB_008");
                        }
                    }
                }
                else if (addRemove)
                {
                    // The counter is only kept in memory; it becomes correct again by a recount
                    // after a rollback clears it.
                    this.itemsInKillList = this.itemsInKillList.Value + valueToModify;
                }
                else
                {
                    this.itemsInKillList = this.itemsInKillList.Value - valueToModify;
                }

                return this.itemsInKillList.Value;
            }
        }
        #region Kill List Table

        /// <summary>
        /// Adds a collection of kill blocks to the kill list table. A raw data file
        /// usually deletes all or almost all the its data in bulk, so we don't expect
        /// a huge number of records in this table at the same time.    
        /// </summary>
        /// <param name="col">Collection of <see cref="KillBlock"/> items</param>
        public void Add(IEnumerable<KillBlock> col)
        {
            // Holds the row count of the latest insert only, either 0 or 1; it is reset for each
            // block.
            var itemsAffected = 0;

            /**
             *  As we need to maintain the order of adding the block to table, 
             *  we are reading sequenceNumber even before we start adding the blocks
             */
            var localSequenceNo = this.IncrementSequenceNo();
            // Every block in this call shares the one sequence number taken above, so a whole
            // batch is released together. If the batch is empty, a number is still used up and no
            // row gets it.
            foreach (KillBlock killBlock in col)
            {
                // Each block is checked right before its insert, so an invalid block part way
                // through leaves the earlier blocks of the same call inserted.
                if (killBlock.RawDataFileId <= 0)
                {
                    throw new ArgumentOutOfRangeException("RawDataFileId");
                }

                if (killBlock.RawDataFileOffset < 0)
                {
                    throw new ArgumentOutOfRangeException("RawDataFileOffset");
                }

                // The checksum must be exactly 16 bytes because it is stored as two 64-bit
                // columns.
                if (killBlock.PlaintextChecksum == null || killBlock.PlaintextChecksum.Length != 16)
                {
                    throw new ArgumentException("PlaintextChecksum");
                }

                LannotoTuple<Int64, Int64> splitChecksum = killBlock.PlaintextChecksum.SplitChecksum();

                // The table has a unique constraint on (RdfId, RdfOffset), so INSERT OR IGNORE
                // returns 0 for a block that is already listed, and the existing row keeps its
                // older sequence number.
                itemsAffected =
                    this.PrepareSql(
                        @"INSERT OR IGNORE INTO KillBlock (PlainChecksum1, PlainChecksum2, RdfId, RdfOffset, SequenceNumber) VALUES (@P, @Q, @I, @O, @S)",
                        new Database.SqlParameter("@P", DbType.Int64, splitChecksum.Item1),
                        new Database.SqlParameter("@Q", DbType.Int64, splitChecksum.Item2),
                        new Database.SqlParameter("@I", DbType.Int32, killBlock.RawDataFileId),
                        new Database.SqlParameter("@O", DbType.Int64, killBlock.RawDataFileOffset),
                        new Database.SqlParameter("@S", DbType.Int64, localSequenceNo))
                        .ExecuteNonQuery();

                if (itemsAffected != 0 && itemsAffected != 1)
                {
                    throw new InvalidOperationException(
                        String.Format("INSERT affected {0} rows instead of 0 (block already exists) or 1", itemsAffected));
                }
                // Adds 0 for an ignored duplicate and 1 for a new row, so the counter tracks the
                // real number of rows.
                this.UpdateItemsInKillList(Convert.ToUInt64(itemsAffected), true);
            }
        }

        /// <summary>
        /// Removes kill block from kill list table that has matching rdf id and rdf offset
        /// </summary>
        /// <param name="block"><see cref="KillBlock"/> item to delete</param>
        /// <returns>True if deleted, false when not</returns>
        public Boolean Remove(KillBlock block)
        {
            // Matches on the unique (RdfId, RdfOffset) pair only; the checksum and sequence number
            // of the block passed in are not used.
            var itemsAffected =
                this.PrepareSql(
                    @"DELETE FROM KillBlock WHERE RdfId = @R AND   RdfOffset = @O ",
                        new Database.SqlParameter("@R", DbType.Int64, block.RawDataFileId),
                        new Database.SqlParameter("@O", DbType.Int64, block.RawDataFileOffset))
                .ExecuteNonQuery();

            if (itemsAffected > 1)
            {
                throw new InvalidOperationException(
                    String.Format("Delete affected {0} rows instead of 1 (block exists) or 0 (not exists)", itemsAffected));
            }

            // Subtracts 0 when the block was not listed, so removing a missing block leaves the
            // counter unchanged.
            this.UpdateItemsInKillList(Convert.ToUInt64(itemsAffected), false);

            return (itemsAffected > 0);
        }

        /// <summary>
        /// Deletes a collection of blocks
        /// </summary>
        /// <param name="coll">Collection of <see cref="KillBlock"/></param>
        public void Remove(IEnumerable<KillBlock> coll)
        {
            // Each block is deleted with its own statement, so a failure part way through leaves
            // the earlier blocks deleted.
            foreach (KillBlock killBlock in coll)
            {
                this.Remove(killBlock);
            }
        }

        /// <summary>
        /// Gets a collection of KillBlock objects prepared by ordering them in 
        /// ascending order of the blocks checksums
        /// </summary>
        /// <param name="startIndex">Start index</param>
        /// <param name="startSequenceNo">Kill blocks with sequence numbers greater than
        /// the start sequence number are considered to be returned</param>
        /// <param name="maxSequenceNo">Kill blocks with sequence numbers less than or equal 
        /// to max sequence number are considered to be returned </param>
        /// <param name="batchSize">Kill block collection size</param>
        /// <returns>KillBlock collection</returns>
        public KillBlockCollection GetBlocks(Int64 startIndex, 
                                          Int64 startSequenceNo, 
                                          Int64 maxSequenceNo, 
                                          Int64 batchSize)
        {
            // All four bounds must be zero or more; a batch size of 0 gives an empty collection.
            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (startSequenceNo < 0)
            {
                throw new ArgumentOutOfRangeException("startSequenceNo");
            }

            if (maxSequenceNo < 0)
            {
                throw new ArgumentOutOfRangeException("maxSequenceNo");
            }
            
            if (batchSize < 0)
            {
                throw new ArgumentException("batchSize");
            }

            SQLiteCommand sqlLiteCommand = null;
            // A start sequence of 0 drops the lower bound, so every block up to the max sequence
            // is returned. Blocks always get numbers of 1 or more, so this equals a lower bound of
            // 0.
            if (startSequenceNo == 0)
            {
                // Rows are paged by KillBlockId, which only grows with AUTOINCREMENT. A page
                // therefore stays stable when earlier rows are deleted between calls.
                sqlLiteCommand = 
                    this.PrepareSql(
                        @"SELECT   KillBlockId, PlainChecksum1, PlainChecksum2, RdfId, RdfOffset FROM     KillBlock WHERE    KillBlockId >= @StartIndex AND      SequenceNumber <= @MaxSequenceNo ORDER BY KillBlockId ASC LIMIT @BatchSize",
                        new Database.SqlParameter("@StartIndex", DbType.Int64, startIndex),
                        new Database.SqlParameter("@MaxSequenceNo", DbType.Int64, maxSequenceNo),
                        new Database.SqlParameter("@BatchSize", DbType.Int64, batchSize));
 
            }
            else
            {
                sqlLiteCommand =
                    this.PrepareSql(
                        @"SELECT   KillBlockId, PlainChecksum1, PlainChecksum2, RdfId, RdfOffset FROM     KillBlock WHERE    KillBlockId >= @StartIndex AND      SequenceNumber <= @MaxSequenceNo AND      SequenceNumber > @StartSequenceNo ORDER BY KillBlockId ASC LIMIT @BatchSize",
                        new Database.SqlParameter("@StartIndex", DbType.Int64, startIndex),
                        new Database.SqlParameter("@StartSequenceNo", DbType.Int64, startSequenceNo),
                        new Database.SqlParameter("@MaxSequenceNo", DbType.Int64, maxSequenceNo),
                        new Database.SqlParameter("@BatchSize", DbType.Int64, batchSize));
            }

            List<KillBlock> killBlocks = new List<KillBlock>();

            // If no row is read, this stays -1 and NextStartIndex becomes 0.
            Int64 nextIndex = -1;

            using (SQLiteDataReader sqlLiteDataReader = sqlLiteCommand.ExecuteReader())
            {
                if (sqlLiteDataReader.HasRows)
                {
                    while (sqlLiteDataReader.Read())
                    {
                        // The last row read has the highest id because of the ascending order, so
                        // the next page starts just after it. For example, rows with ids 5, 8 and
                        // 12 give a NextStartIndex of 13.
                        nextIndex = sqlLiteDataReader.GetInt64(0);
                        Int64 plaintextChecksum1 = sqlLiteDataReader.GetInt64(1);
                        Int64 plaintextChecksum2 = sqlLiteDataReader.GetInt64(2);

                        Byte[] checksumByteArray = LannotoConverter.MergeChecksum(
                            plaintextChecksum1,
                            plaintextChecksum2);

                        killBlocks.Add(
                            new KillBlock(
                                 sqlLiteDataReader.GetInt32(3), // RawDataFileId
                                 sqlLiteDataReader.GetInt64(4), // RawDataFileOffset
                                 checksumByteArray));          // Plaintext Checksum
                    }
                }
            }
            // NextStartIndex is 0 when the page is empty, which starts again from the beginning.
            // Callers have to stop on an empty page instead of looping on this value.
            return new KillBlockCollection()
            {
                KillBlocks = killBlocks,
                NextStartIndex = nextIndex + 1
            };
        }
        #endregion Kill List Table

        #region Vm Table

        /// <summary>
        /// Updates sequence number in Vm table
        /// </summary>
        /// <param name="clusterId">Cluster id of the Vm</param>
        /// <param name="vmId">VM id</param>
        /// <param name="seqId">Sequence no to update</param>
        public void UpdateSequenceNumber(String clusterId, String vmId, Int64 seqId)
        {
            // Null, empty and whitespace-only ids are rejected. Ids are stored in lower case and
            // the columns are NOCASE, so the same VM always maps to one row whatever case is
            // passed in.
            if (String.IsNullOrEmpty(clusterId?.Trim()))
            {
                throw new ArgumentException("clusterId");

            }

            if (String.IsNullOrEmpty(vmId?.Trim()))
            {
                throw new ArgumentException("vmId");
            }

            if (seqId < 0)
            {
                throw new ArgumentException("seqId");
            }

            try
            {
                // The unique index on (ClusterId, VmId) makes INSERT OR REPLACE delete the old row
                // and insert a new one. The VM gets a new InternalVmId, and the sequence number
                // can move down as well as up.
                var itemsAffected =
                    this.PrepareSql(
                        @"INSERT OR REPLACE INTO Vm (ClusterId, VmId, SequenceNumber, LastApproveTime) VALUES (@clusterId, @vmId, @sequenceNumber, @lastApproveTime)",
                        new Database.SqlParameter("@clusterId", DbType.String, clusterId.ToLowerInvariant()),
                        new Database.SqlParameter("@vmId", DbType.String, vmId.ToLowerInvariant()),
                        new Database.SqlParameter("@sequenceNumber", DbType.Int64, seqId),
                        new Database.SqlParameter("@lastApproveTime", DbType.Int64, DateTime.UtcNow.Ticks))
                        .ExecuteNonQuery();
                
                if (itemsAffected != 1)
                {
                    throw new InvalidOperationException(
                        String.Format("INSERT into Vm affected {0} rows instead of 1", itemsAffected));
                }
            }
            catch (Exception e)
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to insert/update vms with exception: " + e.Message);
                throw new Exception("ALTERR_KILLLIST_DB_006", e);
            }
        }

        /// <summary>
        /// Gets Vm sequence number for a specific Vm
        /// </summary>
        /// <param name="clusterId">Cluster id of the Vm</param>
        /// <param name="vmId">VM id</param>
        /// <returns>Sequence no if VM is present. Returns 0 if not found</returns>
        public Int64 GetVmSequenceNumber(String clusterId, String vmId)
        {
            if (String.IsNullOrEmpty(clusterId?.Trim()))
            {
                throw new ArgumentException("clusterId");
            }

            if (String.IsNullOrEmpty(vmId?.Trim()))
            {
                throw new ArgumentException("vmId");
            }

            try
            {
                using (SQLiteDataReader sqlLiteDataReader =
                    this.PrepareSql(
                        @"SELECT   SequenceNumber FROM     Vm WHERE    ClusterId = @C AND      VmId = @V ",
                        new Database.SqlParameter("@C", DbType.String, clusterId.ToLowerInvariant()),
                        new Database.SqlParameter("@V", DbType.String, vmId.ToLowerInvariant())
                        ).ExecuteReader())
                {
                    // The unique index allows at most one row, so the first row read is the
                    // answer.
                    if (sqlLiteDataReader.HasRows)
                    {
                        while (sqlLiteDataReader.Read())
                        {
                            return sqlLiteDataReader.GetInt64(0);
                        }
                    }
                }
                // 0 also means "not recorded". A VM that has never confirmed a backup is therefore
                // treated the same as one at sequence 0.
                return 0;
            }
            catch (Exception e)
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to get sequence number for VM " + clusterId + ", " + vmId + ": " + e.Message);
                throw new Exception("ALTERR_KILLLIST_DB_007", e);

            }
        }

        /// <summary>
        /// Gets a collection of active vms. Collection only contains vm's approved within the given time span.
        /// </summary>
        /// <param name="span"><see cref="TimeSpan"/></param>
        /// <returns>Active vm collection. Returns Lannoto tuple with Cluster Id and VmId</returns>
        public IList<LannotoTuple<String, String>> GetActiveVms(TimeSpan span)
        {
            // Example: a span of one hour keeps the VMs whose last update was within the past hour
            // of UTC time. A negative span moves the limit into the future.
            DateTime timeLimit = DateTime.UtcNow.AddTicks(-1 * span.Ticks);

            SQLiteCommand sqlLiteCommand = this.PrepareSql(
                @"SELECT   ClusterId, VmId FROM     Vm WHERE    LastApproveTime >= @timeLimit ",
                new Database.SqlParameter("@timeLimit", DbType.Int64, timeLimit.Ticks)
                );

            List<LannotoTuple<String, String>> vms = new List<LannotoTuple<String, String>>();
            using (SQLiteDataReader sqlLiteDataReader = sqlLiteCommand.ExecuteReader())
            {
                if (sqlLiteDataReader.HasRows)
                {
                    while (sqlLiteDataReader.Read())
                    {
                        vms.Add(new LannotoTuple<String, String>(sqlLiteDataReader.GetString(0), sqlLiteDataReader.GetString(1)));
                    }
                }
            }
            return vms;
        }

        /// <summary>
        /// Gets the minimum sequence number in Vms table 
        /// </summary>
        /// <returns>Vms minimum sequence no</returns>
        private Int64 GetVmsMinimumSequenceNumber()
        {
            try
            {
                SQLiteCommand cmd = this.PrepareSql("SELECT MIN(SequenceNumber) FROM Vm");

                // With no VMs, MIN gives NULL and this returns 0. Every block has a sequence
                // number of 1 or more, so a purge driven by this value then removes nothing.
                Int64 maxSequenceNumber = 0;

                Object value = cmd.ExecuteScalar();
                if (value != null && value != DBNull.Value)
                {
                    maxSequenceNumber = Convert.ToInt64(value);
                }

                return maxSequenceNumber;
            }
            catch (Exception e)
            {
                this.Logger.Trace(this,
                          MethodBase.GetCurrentMethod(),
                          "Failed to get the minimum Vms sequence number with exception: " + e.Message);
                throw new Exception("ALTERR_KILLLIST_DB_005", e);
            }
        }

        /// <summary>
        /// Removes vm having the given clusterId and vmId
        /// </summary>
        /// <param name="clusterId">Cluster Id which needs to be removed</param>
        /// <param name="vmId">Vm Id which needs to be removed</param>
        public void RemoveVm(
                 String clusterId,
                 String vmId)
        {
            if (String.IsNullOrEmpty(clusterId?.Trim()))
            {
                throw new ArgumentException("clusterId");
            }

            if (String.IsNullOrEmpty(vmId?.Trim()))
            {
                throw new ArgumentException("vmId");
            }

            var itemsAffected =
                this.PrepareSql(
                    @"DELETE FROM Vm WHERE ClusterId = @clusterId AND   VmId = @vmId ",
                    new Database.SqlParameter("@clusterId", DbType.String, clusterId.ToLowerInvariant()),
                    new Database.SqlParameter("@vmId", DbType.String, vmId.ToLowerInvariant()))
                .ExecuteNonQuery();

            // The unique index limits a match to one row; removing a VM that is not present is not
            // an error.
            if (itemsAffected > 1)
            {
                throw new InvalidOperationException(
                    String.Format("Delete affected {0} rows instead of 1 (Vm exists) or 0 (not exists)", itemsAffected));
            }
        }
        #endregion Vm Table

        /// <summary>
        /// Method to provide kill blocks
        /// </summary>
        /// <param name="startIndex">Index from which to get the kill blocks</param>
        /// <param name="batchSize">expected kill blocks size</param>
        /// <param name="seqNo">Requested sequence no until which kill blocks need to be deleted and returned</param>
        /// <param name="computedSequenceNo">Outputs the computed sequence no, if seqNo is zero.</param>
        /// <returns>KillBlockCollection</returns>
        public KillBlockCollection DeleteAndGetKillBlocks(Int64 startIndex,
                                                          Int64 batchSize,
                                                          Int64 seqNo,
                                                          out Int64 computedSequenceNo)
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
                // A seqNo of 0 means "purge only what every recorded VM has passed". Example: if
                // the VMs are at 4, 7 and 9, blocks numbered 1 to 4 are eligible.
                Int64 sequenceNumber = (seqNo == 0) ? this.GetVmsMinimumSequenceNumber() : seqNo;
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Removing blocks with sequence No: {0}, StartIndex: {1}, BatchSize {2}",
                                  sequenceNumber, startIndex, batchSize));

                // The start sequence of 0 removes the lower bound, so every block at or below the
                // chosen sequence is fetched from startIndex on, up to batchSize of them.
                KillBlockCollection killBlockCollection = this.GetBlocks(startIndex, 0, sequenceNumber, batchSize);

                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Removing {0} blocks", killBlockCollection.Count));

                // The blocks are deleted before they are returned. If this throws part way
                // through, some rows are already gone and the caller gets only the wrapped
                // exception.
                this.Remove(killBlockCollection.KillBlocks);
                // Only set on success. On failure the method throws, so the out value is never
                // read.
                computedSequenceNo = sequenceNumber;

                return killBlockCollection;
            }
            catch (Exception e)
            {
                this.Logger.Trace(this,
                          MethodBase.GetCurrentMethod(),
                          "Failed to delete and get kill blocks with exception: " + e.Message);

                throw new Exception("ALTERR_KILLLIST_DB_004", e);
            }
        }


        /// <summary>
        /// Deletes all kill block collection for an RDF
        /// </summary>
        /// <param name="rdfId">Rdf Id</param>
        public void DeleteKillBlocksForRdf(Int32 rdfId)
        {
            // The RDF id must be positive, which is the same rule Add enforces.
            if (rdfId <= 0)
            {
                throw new ArgumentOutOfRangeException("rdfId");
            }

            try
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Removing all blocks from kill list for RDF: {0}", rdfId));

                var itemsAffected =
                this.PrepareSql(
                    @"DELETE FROM KillBlock WHERE RdfId = @R ",
                        new Database.SqlParameter("@R", DbType.Int64, rdfId))
                .ExecuteNonQuery();

                // Deletes every block of the RDF whatever its sequence number, including blocks
                // not yet passed by all VMs.
                if (itemsAffected < 0)
                {
                    throw new InvalidOperationException(
                        String.Format("Delete affected a negative number of rows: {0}", itemsAffected));
                }

                this.UpdateItemsInKillList(Convert.ToUInt64(itemsAffected), false);

                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Removed {0} blocks from kill list for RDF: {1}",
                                  itemsAffected, rdfId));
            }
            catch (Exception e)
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Failed to delete blocks for RDF: {0} with exception: {1}",
                                  rdfId, e.Message));

                // The RDF id is added to the error code after a separator so it can be recovered
                // from the message.
                throw new Exception(String.Format("ALTERR_KILLLIST_DB_009|^|{0}", rdfId), e);
            }
        }

        #region Implementation

        /// <inheritdoc/>
        protected override UInt32 GetSchemaVersion()
        {
            return CurrentSchemaVersion;
        }
        /// <summary>
        /// Gets maximum sequence number in kill block blocks list
        /// </summary>
        /// <returns>Kill block blocks list maximum sequence no</returns>
        private Int64 GetMaxKillBlockSequenceNumber()
        {
            try
            {
                // With an empty table MAX gives NULL, which is read as 0.
                SQLiteCommand cmd = this.PrepareSql("SELECT MAX(SequenceNumber) FROM KillBlock");
                Object value = cmd.ExecuteScalar();
                if (value != null && value != DBNull.Value)
                {
                    return Convert.ToInt64(value);
                }

                return 0;
            }
            catch (Exception e)
            {
                this.Logger.Trace(this,
                          MethodBase.GetCurrentMethod(),
                          "Failed to get the sequence number with exception: " + e.Message);
                throw new Exception("ALTERR_KILLLIST_DB_001", e);
            }
        }

        /// <summary>
        /// Gets the maximum sequence number in Vms table 
        /// </summary>
        /// <returns>Vms Maximum sequence no</returns>
        private Int64 GetMaxVmsSequenceNumber()
        {
            try
            {
                SQLiteCommand cmd = this.PrepareSql("SELECT MAX(SequenceNumber) FROM Vm");

                Object value = cmd.ExecuteScalar();
                if (value != null && value != DBNull.Value)
                {
                    return Convert.ToInt64(value);
                }

                return 0;
            }
            catch (Exception e)
            {
                this.Logger.Trace(this,
                          MethodBase.GetCurrentMethod(),
                          "Failed to get the maximum Vms sequence number with exception: " + e.Message);
                throw new Exception("ALTERR_KILLLIST_DB_003", e);
            }
        }

        /// <summary>
        /// Sets the current sequence number to the maximum sequence number found in the database
        /// </summary>
        private void PopulateSequenceNumber()
        {
            Int64 sequenceNoKillBlock = this.GetMaxKillBlockSequenceNumber();
            this.Logger.Trace(this,
                      MethodBase.GetCurrentMethod(),
                      String.Format("Maximum Kill Block Sequence Number: {0}", sequenceNoKillBlock));

            Int64 sequenceNoVms = this.GetMaxVmsSequenceNumber();
            this.Logger.Trace(this,
                      MethodBase.GetCurrentMethod(),
                      String.Format("Maximum Vms Sequence Number: {0}", sequenceNoVms));

            // The starting value is the highest number seen in either table, so the next batch
            // gets a number above anything a VM has already confirmed. Example: a block maximum of
            // 7 and a VM maximum of 9 make the next Add use 10.
            this.sequenceNumber = Math.Max(sequenceNoKillBlock, sequenceNoVms);
            this.Logger.Trace(this,
                      MethodBase.GetCurrentMethod(),
                      String.Format("Initial Sequence Number set to: {0}", this.sequenceNumber));
        }

        /// <summary>
        /// Loads the total items count present in kill list table
        /// </summary>
        private void PopulateTotalItemsInKillList()
        {
            try
            {
                // COUNT(*) always returns a row. The null branch below only covers a provider that
                // returns nothing.
                SQLiteCommand cmd = this.PrepareSql("SELECT Count(*) FROM KillBlock");
                Object value = cmd.ExecuteScalar();
                // The query runs outside the lock and only the assignment is guarded. A caller
                // already holding the lock keeps it through the query anyway.
                lock (this.itemsInKillListLock)
                {
                    if (value != null && value != DBNull.Value)
                    {
                        this.itemsInKillList = Convert.ToUInt64(value);
                    }
                    else
                    {
                        this.itemsInKillList = null;
                    }
                }
            }
            catch (Exception e)
            {
                this.Logger.Trace(this,
                          MethodBase.GetCurrentMethod(),
                          "Failed to get the count of items in kill list with exception: " + e.Message);
                throw new Exception("ALTERR_KILLLIST_DB_002", e);
            }
        }

        #region Overrides of Database

        /// <inheritdoc/>
        protected override void PostRollbackTransaction()
        {
            // A rollback undoes row changes the counter has already applied. Clearing it makes the
            // next read recount from the table.
            lock (this.itemsInKillListLock)
            {
                this.itemsInKillList = null;
            }

            base.PostRollbackTransaction();
        }

        /// <inheritdoc/>
        protected override void PostOpenInitialization()
        {
            // Only the sequence number is loaded here. The item counter is loaded lazily on first
            // use.
            this.PopulateSequenceNumber();
        }

        /// <inheritdoc/>
        protected override void UpgradeSchema(UInt32 previousVersion)
        {
            // Each step raises previousVersion by one, so steps can be chained. Any value that
            // does not end at 2 is rejected below, including 0 and versions newer than this code.
            if (previousVersion == 1)
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Upgrading database from version 1 to 2.");

                /* Dropping the index on KillBlock.SequenceNumber because it is no longer needed */
                this.PrepareSql(
                    @"Drop INDEX IDX_KillBlock_SequenceNumber"
                 ).ExecuteNonQuery();

                previousVersion ++;
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Database version now is {0}.", previousVersion));
            }

            // Reaching here with 2 means the schema is current, either already or after the steps
            // above.
            if (previousVersion != 2)
            {
                throw new NotSupportedException(
                    String.Format("Upgrade from version {0} is not supported yet.", previousVersion));
            }
        }

        /// <inheritdoc/>
        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            // The unique (RdfId, RdfOffset) constraint makes a block listable only once. The
            // unique (ClusterId, VmId) index is what lets UpdateSequenceNumber work as an upsert.
            return new[]
            {
                new DatabaseSchemaItem(
                    "KillBlock",
                    "KillBlock",
                    DatabaseSchemaItemType.Table,
                    "CREATE TABLE KillBlock (" +
                    " KillBlockId INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT," +
                    " PlainChecksum1 INTEGER NOT NULL," +
                    " PlainChecksum2 INTEGER NOT NULL," +
                    " RdfId INTEGER NOT NULL," +
                    " RdfOffset INTEGER NOT NULL," +
                    " SequenceNumber INTEGER NOT NULL," +
                    " CONSTRAINT RdfId_RdfOffset UNIQUE (RdfId, RdfOffset))"
                    ),
                new DatabaseSchemaItem(
                    "Vm",
                    "Vm",
                    DatabaseSchemaItemType.Table,
                    "CREATE TABLE Vm (" +
                    " InternalVmId INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT," +
                    " ClusterId TEXT NOT NULL COLLATE NOCASE," +
                    "VmId TEXT NOT NULL COLLATE NOCASE," +
                    "SequenceNumber INTEGER NOT NULL," +
                    " LastApproveTime INTEGER NOT NULL)"),
                new DatabaseSchemaItem(
                    "IDX_Vm_SequenceNumber",
                    "Vm",
                    DatabaseSchemaItemType.Index,
                    "CREATE INDEX IDX_Vm_SequenceNumber ON Vm (SequenceNumber)"),
                new DatabaseSchemaItem(
                    "IDX_Vm_LastApproveTime",
                    "Vm",
                    DatabaseSchemaItemType.Index,
                    "CREATE INDEX IDX_Vm_LastApproveTime ON Vm (LastApproveTime)"),
                new DatabaseSchemaItem(
                    "IDX_Vm_ClusterId_VmId",
                    "Vm",
                    DatabaseSchemaItemType.Index,
                    "CREATE UNIQUE INDEX IDX_Vm_ClusterId_VmId ON Vm (ClusterId, VmId)")
            };
        }
        #endregion
        #endregion Implementation
    }
}
