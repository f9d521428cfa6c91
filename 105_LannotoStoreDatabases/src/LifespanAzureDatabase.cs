/*
 * Cloud variant of the lifespan store: a block has no container or file address here, so the table
 * is keyed by the checksum pair alone and holds at most one row per checksum. Blocks read back get
 * a CloudBlockLocation carrying the checksum merged from the two stored halves, which also serves
 * as their plaintext checksum. Lookup and delete go by checksum only. GetFirstUsedIfExists is not
 * supported and throws.
 */
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Store.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace Lannoto.Store.Databases
{
    // on azure, there is no container id
    // contains checksums of files written to Backup ID at azure
    public class LifespanAzureDatabase : BaseLifespanDatabase
    {
        public LifespanAzureDatabase(string path) : base(path)
        {
        }

        /// <summary>
        /// The location must be a CloudBlockLocation, or the cast throws. Because the checksum pair
        /// is the primary key, this removes at most one row.
        /// </summary>
        protected override void DeleteBlock(BlockInfo block)
        {
            var checksum = Converter.SplitChecksum(((CloudBlockLocation)block.SharedBlock.Location).PlaintextChecksum);
            PrepareSql("DELETE FROM Lifespan WHERE PlaintextChecksum1 = @PTC1 AND PlaintextChecksum2 = @PTC2",
                new SqlParameter("@PTC1", DbType.Int64, checksum.Item1),
                new SqlParameter("@PTC2", DbType.Int64, checksum.Item2)
                ).ExecuteNonQuery();
        }

        /// <summary>
        /// Returns null when no row matches. Any exception, including one from splitting a
        /// malformed checksum, is rethrown wrapped in a StoreDatabaseException with the code
        /// "ErrorReadingLifespanBlock".
        /// </summary>
        public override BlockInfo GetBlock(byte[] plaintextChecksum)
        {
            try
            {
                var checksum = Converter.SplitChecksum(plaintextChecksum);
                using (var reader = PrepareSql("SELECT PlaintextChecksum1, PlaintextChecksum2, LastUsed, FirstUsed FROM Lifespan WHERE PlaintextChecksum1 = @P1 AND PlaintextChecksum2 = @P2",
                    new SqlParameter("@P1", DbType.Int64, checksum.Item1),
                    new SqlParameter("@P2", DbType.Int64, checksum.Item2)
                    ).ExecuteReader())
                {
                    // The primary key allows at most one match, so a single Read is enough.
                    if (reader.Read())
                    {
                        // we know that PlaintextChecksums are same as long as then can be only in one container
                        var mergedChecksum = Converter.MergeChecksum(reader.GetInt64(0), reader.GetInt64(1));
                        // PlaintextChecksum is the caller's array, while the location gets a
                        // checksum rebuilt from the stored halves.
                        return new BlockInfo()
                        {
                            SharedBlock = new BlockShared()
                            {
                                PlaintextChecksum = plaintextChecksum,
                                Location = new CloudBlockLocation() { PlaintextChecksum = mergedChecksum },
                                FirstUsed = reader.GetInt64(3)
                            },
                            LastUsed = reader.GetInt64(2),
                        };
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                throw new StoreDatabaseException("ErrorReadingLifespanBlock", e);
            }
        }

        /// <summary>
        /// Iterator: the query runs only when enumeration starts, and the reader stays open until
        /// the enumeration ends or is disposed. orderByClause is appended verbatim with nothing
        /// between, so it has to start with a space.
        /// </summary>
        public override IEnumerable<BlockInfo> GetAllBlocks(string orderByClause = null)
        {
            string query = "SELECT PlaintextChecksum1, PlaintextChecksum2, RawDataFileId, RawDataFileOffset, FirstUsed, LastUsed FROM Lifespan";
            if (orderByClause != null)
            {
                query = query + orderByClause;
            }
            var command = PrepareSql(query);
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // we know that PlaintextChecksums are same as long as then can be only in one container
                    var mergedChecksum = Converter.MergeChecksum(reader.GetInt64(0), reader.GetInt64(1));
                    // RawDataFileId and RawDataFileOffset are selected but never read. FirstUsed
                    // and LastUsed come from ordinals 4 and 5.
                    yield return new BlockInfo()
                    {
                        SharedBlock = new BlockShared()
                        {
                            PlaintextChecksum = mergedChecksum,
                            Location = new CloudBlockLocation() { PlaintextChecksum = mergedChecksum },
                            FirstUsed = reader.GetInt64(4)
                        },
                        LastUsed = reader.GetInt64(5),
                    };
                }
            }
        }

        public override long GetFirstUsedIfExists(BlockInfo block)
        {
            // Every call throws, so callers of the base contract must not use this on the cloud
            // store.
            throw new NotSupportedException();
        }

        protected override uint GetSchemaVersion()
        {
            return 1;
        }

        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            // FirstUsed defaults to 0 when an insert leaves it out.
            return new DatabaseSchemaItem[]
            {
                new DatabaseSchemaItem(LifespanTable, LifespanTable, DatabaseSchemaItemType.Table,
                    "CREATE TABLE Lifespan (" +
                    "PlaintextChecksum1 INTEGER NOT NULL, " +
                    "PlaintextChecksum2 INTEGER NOT NULL, " +
                    "RawDataFileId INTEGER NOT NULL, " +
                    "RawDataFileOffset INTEGER NOT NULL, " +
                    "FirstUsed INTEGER NOT NULL DEFAULT 0, " +
                    "LastUsed INTEGER NOT NULL, " +
                    "PRIMARY KEY (PlaintextChecksum1, PlaintextChecksum2))"),
                 }    ;
        }
    }
}
