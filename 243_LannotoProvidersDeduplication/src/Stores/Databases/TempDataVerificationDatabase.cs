/*
 * Keeps a SQLite store of block checksums for one raw data file, identified by the id given at
 * construction. MergeLifetimeBlocks attaches a second database file and copies that file's rows
 * from its BlockLifetime table into the local RdfBlock table, optionally filtered by last use and
 * offset, then detaches it. GetAllBlocks streams the stored rows back in offset order as
 * BlockBlack objects. The schema version and single table definition are reported to the Database
 * base class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Reflection;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.Stores.Databases
{
    public class TempDataVerificationDatabase :
        Database
    {
        /// <summary>
        /// Filters the lifetime rows during a merge and is stamped on every block returned by
        /// GetAllBlocks.
        /// </summary>
        private readonly int rdfId;


        public TempDataVerificationDatabase(
            string path,
            int rdfId,
            ILogProvider logger
        ) :
            base(
               path,
               logger
           )
        {
            this.rdfId = rdfId;
        }
        
        
        public int MergeLifetimeBlocks(string lifetimeDbPath, DateTime cutoff, long rdfOffset=0)
        {
            // DateTime.MinValue means no cutoff, so it skips the UTC check; other values are
            // compared as ticks against LastUsed.
            if (cutoff.Kind != DateTimeKind.Utc && cutoff != DateTime.MinValue)
            {
                throw new ArgumentException("Cutoff expected to be UTC", nameof(cutoff));
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Attaching {lifetimeDbPath} to {Path}");
            // The path is bound as a parameter; the Lifetime alias stays attached until the
            // finally block detaches it.
            PrepareSql(
                "ATTACH DATABASE @D AS Lifetime",
                new SqlParameter("@D", DbType.String, lifetimeDbPath)).ExecuteNonQuery();
            // Set to false when the merge throws, so the finally block knows which exception
            // should surface.
            bool result = true;

            try
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Merging lifetime starting at RDF offset {rdfOffset}");
                // INSERT OR IGNORE with the three-column primary key skips rows already present,
                // so re-merging adds nothing and the returned count covers only newly inserted
                // rows.
                string sql = "INSERT OR IGNORE INTO RdfBlock (RdfOffset, PlainChecksum1, PlainChecksum2) SELECT RawDataFileOffset, PlainChecksum1, PlainChecksum2 FROM BlockLifetime WHERE RawDataFileId = @R";
                if (cutoff > DateTime.MinValue)
                {
                    sql += " AND LastUsed >= @C";
                }

                // An offset of 0 adds no filter; for example rdfOffset 0 with cutoff MinValue
                // copies every row for this file.
                if (rdfOffset > 0)
                {
                    sql += " AND RawDataFileOffset >= @O";
                }

                // All three parameters are bound even when their clauses were not appended.
                int merged = PrepareSql(sql,
                    new SqlParameter("@R", DbType.Int32, rdfId),
                    new SqlParameter("@C", DbType.Int64, cutoff.Ticks), 
                    new SqlParameter("@O", DbType.Int64, rdfOffset)).ExecuteNonQuery();
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Merged {merged} rows");
                return merged;
            }
            catch
            {
                result = false;
                throw;
            }
            finally
            {
                try
                {
                    PrepareSql("DETACH DATABASE Lifetime").ExecuteNonQuery();
                }
                catch (Exception detachException)
                {
                    // After a successful merge a detach failure is rethrown; after a failed merge
                    // it is only logged, so the original exception propagates instead.
                    if (result)
                    {
                        throw;
                    }

                    Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to detach database", detachException);
                }
            }
        }


        public IEnumerable<BlockBlack> GetAllBlocks(long startRdfOffset = 0)
        {
            // The method is an iterator, so this query runs only when enumeration starts, and the
            // reader stays open until enumeration finishes or is disposed.
            SQLiteCommand cmd = PrepareSql(
                       @"SELECT RdfOffset, PlainChecksum1, PlainChecksum2 FROM RdfBlock WHERE RdfOffset >= @O ORDER BY RdfOffset",
                       new SqlParameter(
                           "@O", DbType.Int64,
                           startRdfOffset
                           )
                       );

            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    BlockBlack b = new BlockBlack
                                   {
                                       RawDataFileId = rdfId,
                                       RawDataFileOffset = reader.GetInt64(0),
                                       PlaintextChecksum = LannotoConverter.MergeChecksum(
                                           reader.GetInt64(1),
                                           reader.GetInt64(2)
                                           )
                                   };
                    yield return b;
                }
            }
        }


        protected override uint GetSchemaVersion()
        {
            return 2;
        }



        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            // Because the key spans offset and both checksums, one offset can hold several rows
            // with different checksums.
            return new[]
                   {
                       new DatabaseSchemaItem(
                           "RdfBlock",
                           "RdfBlock",
                           DatabaseSchemaItemType.Table,
                           @"CREATE TABLE RdfBlock (
                                 RdfOffset INTEGER NOT NULL,
                                 PlainChecksum1 INTEGER NOT NULL,
                                 PlainChecksum2 INTEGER NOT NULL,
                                 PRIMARY KEY (RdfOffset, PlainChecksum1, PlainChecksum2)
                             )"
                       )
                   };
        }
    }
}
