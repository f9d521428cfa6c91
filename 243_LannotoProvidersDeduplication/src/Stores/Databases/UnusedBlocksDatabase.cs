/*
 * Keeps a BlockLifetime table of blocks to be deleted, filled from another lifetime database and
 * read back as kill blocks. AttachAndInsertBlocksToDelete attaches that database, copies inside a
 * transaction every row whose FirstUsed is later than its LastUsed, commits or rolls back, and
 * detaches it again. GetUnusedBlocks then streams all stored rows as KillBlock objects carrying
 * file id, offset and the checksum rebuilt from its two halves.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.Stores.Databases
{
    public class UnusedBlocksDatabase :
        Database
    {
        private const int CurrentVersion = 1;

        public UnusedBlocksDatabase(
            string path,
            ILogProvider logger) :
            base(path, logger)
        {
        }

        public IEnumerable <KillBlock> GetUnusedBlocks()
        {
            // Reads the whole table with no filter or ordering; the file id column is narrowed to
            // int when each KillBlock is built.
            SQLiteCommand cmd = PrepareSql("SELECT PlainChecksum1, PlainChecksum2" +
                                           ", RawDataFileId, RawDataFileOffset " +
                                           "FROM 'BlockLifetime'");

            // The iterator is lazy: the reader opens on the first MoveNext and stays open until
            // enumeration ends or the enumerator is disposed.
            using (var reader = cmd.ExecuteReader(CommandBehavior.SingleResult))
            {
                while (reader.Read())
                {
                    yield return new KillBlock((int)reader.GetInt64(2), reader.GetInt64(3),
                                        LannotoConverter.MergeChecksum(
                                            reader.GetInt64(0), reader.GetInt64(1)));
                }
            }
        }


        public void AttachAndInsertBlocksToDelete(String lifetimePath)
        {
            // A null path is a no-op: nothing is attached and nothing is inserted.
            if (lifetimePath == null)
            {
                return;
            }

            // The database is attached before the transaction begins and detached in the finally
            // block after the commit or rollback, so it is released on both outcomes.
            PrepareSql("ATTACH database @dbPath as LIFETIME",
                       new Database.SqlParameter("@dbPath", DbType.String, lifetimePath))
                .ExecuteNonQuery();

            bool transactionStarted = false;
            bool success = false;
            try
            {
                BeginTransaction();
                transactionStarted = true;

                // Copies only rows whose FirstUsed is later than LastUsed. This is a plain INSERT
                // into a table with no key, so calling it again with the same lifetime file adds
                // the same rows again.
                int updateCount = PrepareSql(
                        "INSERT INTO main.BlockLifetime" +
                        "(PlainChecksum1, PlainChecksum2, RawDataFileId, RawDataFileOffset) " +
                        "SELECT PlainChecksum1, PlainChecksum2, RawDataFileId, RawDataFileOffset " +
                        "FROM LIFETIME.BlockLifetime WHERE FirstUsed > LastUsed")
                    .ExecuteNonQuery();

                Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(),
                    String.Format("{0} blocks inserted in UnusedBlocksDatabase from lifetimedb {1}", updateCount, lifetimePath));

                success = true;

            }
            finally
            {
                // If BeginTransaction throws, neither commit nor rollback runs, but the detach
                // below still does.
                if (transactionStarted)
                {
                    if (success)
                        CommitTransaction(true);
                    else
                        RollbackTransaction();
                }
                PrepareSql("DETACH LIFETIME",
                           new Database.SqlParameter("@dbPath", DbType.String, lifetimePath))
                    .ExecuteNonQuery();
            }
        }


        protected override uint GetSchemaVersion()
        {
            return CurrentVersion;
        }

        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            return new[]
                   {
                       new DatabaseSchemaItem(
                           "BlockLifetime",
                           "BlockLifetime",
                           DatabaseSchemaItemType.Table,
                           "CREATE TABLE BlockLifetime " +
                           "(PlainChecksum1 INTEGER NOT NULL, PlainChecksum2 INTEGER NOT NULL, " +
                           "RawDataFileId INTEGER NOT NULL, RawDataFileOffset INTEGER NOT NULL " +
                           ")")
                   };
        }
    }
}
