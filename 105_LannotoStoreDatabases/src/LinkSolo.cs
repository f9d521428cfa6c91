/*
 * Records, for one backup version stored in a per-plugin database, which data blocks it links
 * (shares) and which it unlinks, along with key-value metadata such as the entity identifier, the
 * UTC and local version times, the previous version and a monitor state. Each block is keyed by
 * its plaintext checksum, split into two 64-bit integers, plus its serialized address. The block
 * lives in LinkedBlocks or UnLinkedBlocks, and reads rebuild BlockInfo objects with a
 * PPFBlockLocation stamped with this database's PPFId. That id must be supplied to the
 * two-argument constructor before the database is created. On open it is checked against, or
 * adopted from, the value stored in the key-value table, so PPFId can only be read once one of
 * those has happened.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Text;

using Lannoto.Store.Databases.Blocks;

using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Common.DataTransfer.Core;

using Lannoto.Common.Utils;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Utils;
using Lannoto.Store.Contracts.HealthMonitor;

namespace Lannoto.Store.Databases
{
    /// <summary>
    /// LinkSolo database for Plugin backup folder
    /// </summary>
    public class LinkSolo : Database
    {
        /// <summary>
        /// Private key and table names; the table names must match the CREATE TABLE statements in
        /// GetSchemaItems.
        /// </summary>
        private const string KeyEntityInfo = "BackupEntityIdentifier";
        private const string LinkedTable = "LinkedBlocks";
        private const string UnLinkedTable = "UnLinkedBlocks";

        /// <summary>
        /// Public keys into the base key-value table, readable by code that inspects these entries
        /// directly.
        /// </summary>
        public const string KeyPrevVersionUtc = "PrevVersionUTC";
        public const string KeyVersionUtc = "VersionUTC";
        public const string KeyVersionLocal = "VersionLocal";
        public const string KeyTimeZone = "TimeZone";
        public const string KeyPPFId = "PPFId";
        public const string KeyUnlinkAllEntityBlocks = "UnlinkAllEntityBlocks";
        public const string KeyPPFMonitorState = "PPFMonitorState";

        /// <summary>
        /// Null when built with the registration-only constructor, until PostOpenInitialization
        /// copies in the stored value.
        /// </summary>
        private int? _ppfId;

        /// <summary>
        /// Constructor for registration only
        /// </summary>
        public LinkSolo(string path)
            : base(path)
        {
        }
        public LinkSolo(string path, int ppfId)
            : base(path)
        {
            _ppfId = ppfId;
        }

        /// <summary>
        /// change that -value when schema changes, used for migrating/error handling
        /// </summary>
        /// <returns></returns>
        protected override uint GetSchemaVersion()
        {
            // Bumped whenever the table definitions in GetSchemaItems change.
            return 2;
        }

        /// <summary>
        /// Set BackupEntityIdentifier
        /// </summary>
        /// <param name="backupEntityIdentifier"></param>
        public void SetBackupEntityInfoKvp(string backupEntityIdentifier)
        {
            this.SetStringToKvp(KeyEntityInfo, backupEntityIdentifier);
        }

        /// <summary>
        /// Get BackupEntityIdentifier
        /// </summary>
        /// <returns></returns>
        public string GetBackupEntityInfoKvp()
        {
            return this[KeyEntityInfo];
        }

        /// <summary>
        /// Get the version from a linksolo
        /// </summary>
        /// <returns></returns>
        public DateTime? GetBackupVersion()
        {
            return GetDateFormKvp(KeyVersionUtc);
        }

        /// <summary>
        /// Set the version and the local version of the linksolo
        /// </summary>
        /// <param name="version">The version of the linksolo is always kept in UTC</param>
        public void SetBackupVersion(DateTime version)
        {
            SetDateToKvp(KeyVersionUtc, version);

            // For TimeUtils.MinValueUtc only the UTC key is written, so any earlier local-time and
            // time-zone entries stay as they were.
            if (version != TimeUtils.MinValueUtc)
            {
                var localTime = version.ToLocalTime();
                // The K specifier appends the local offset, for example "+02:00", so the stored
                // text keeps both the wall-clock time and its offset from UTC.
                this[KeyVersionLocal] = localTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK");

                // check whether version time is during DST and get timezone accordingly
                var tz = TimeZoneInfo.Local;
                // The name is chosen from the version's own local time rather than the current
                // time, so a summer version gets the daylight name even if it is written in
                // winter.
                this[KeyTimeZone] = tz.IsDaylightSavingTime(localTime) ? tz.DaylightName : tz.StandardName;
            }
        }

        /// <summary>
        /// Set the version and the previous linksolo version
        /// </summary>
        /// <param name="version"></param>
        /// <param name="prevVersion"></param>
        public void SetBackupVersion(DateTime version, DateTime? prevVersion)
        {
            // Writes the UTC, local and time-zone entries first; the previous-version key is
            // written independently, so a null prevVersion goes straight to SetDateToKvp.
            this.SetBackupVersion(version);
            this.PrevVersionUtc = prevVersion;
        }

        /// <summary>
        /// The version (UTC) of the previous link solo
        /// </summary>
        public DateTime? PrevVersionUtc
        {
            get { return GetDateFormKvp(KeyPrevVersionUtc); }
            set { SetDateToKvp(KeyPrevVersionUtc, value); }
        }

        /// <summary>
        /// Whether this backup contains all blocks
        /// </summary>
        public bool UnlinkAllEntityBlocks
        {
            get
            {
                var value = this[KeyUnlinkAllEntityBlocks];
                // A missing key reads as false; Boolean.Parse accepts the "True"/"False" text
                // written by the setter, ignoring case, and throws FormatException on anything
                // else.
                return (value != null) && Boolean.Parse(value);
            }
            set { this[KeyUnlinkAllEntityBlocks] = value.ToString(); }
        }

        public PPFMonitorState? PPFMonitorState
        {
            get
            {
                var value = this[KeyPPFMonitorState];
                if (value != null)
                {
                    // Stored as the enum member name from ToString; a missing key reads as null,
                    // and unknown text makes Enum.Parse throw.
                    return (PPFMonitorState)Enum.Parse(typeof(PPFMonitorState), value);
                }
                return null;
            }
            // Setting null passes a null value to the indexer instead of a name.
            set { this[KeyPPFMonitorState] = value?.ToString(); }
        }



        /// <summary>
        /// Link (mark as shared) a block to this link solo. Idempotent.
        /// </summary>
        /// <param name="block">The block to reference</param>
        public void LinkBlock(BlockInfo block)
        {
            // The cast throws InvalidCastException if the block's location is not a
            // PPFBlockLocation.
            var location = ((PPFBlockLocation)block.SharedBlock.Location);
            var unpackedChecksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);
            // The primary key spans both checksum halves and the address, so INSERT OR IGNORE
            // makes a repeated call a no-op. The same checksum at a different address adds a
            // second row.
            this.PrepareSql("INSERT OR IGNORE INTO LinkedBlocks (PlaintextChecksum1, PlaintextChecksum2, Address) VALUES (@P1, @P2, @A)",
                new SQLiteParameter("@P1", DbType.Int64) { Value = unpackedChecksum.Item1 },
                new SQLiteParameter("@P2", DbType.Int64) { Value = unpackedChecksum.Item2 },
                new SQLiteParameter("@A", DbType.Binary) { Value = BlockAddressSerializer.Serialize(location.Address) }
                ).ExecuteNonQuery();
        }
        /// <summary>
        /// Unlink (mark as not shared) a block from this link solo. Idempotent.
        /// </summary>
        /// <param name="block">The block to reference</param>
        public void UnlinkBlock(BlockInfo block)
        {
            var location = ((PPFBlockLocation)block.SharedBlock.Location);
            var unpackedChecksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);
            // Same shape as LinkBlock, but against UnLinkedBlocks; a row that already exists is
            // ignored.
            this.PrepareSql("INSERT OR IGNORE INTO UnLinkedBlocks (PlaintextChecksum1, PlaintextChecksum2, Address) VALUES (@P1, @P2, @A)",
                new SQLiteParameter("@P1", DbType.Int64) { Value = unpackedChecksum.Item1 },
                new SQLiteParameter("@P2", DbType.Int64) { Value = unpackedChecksum.Item2 },
                new SQLiteParameter("@A", DbType.Binary) { Value = BlockAddressSerializer.Serialize(location.Address) }
                ).ExecuteNonQuery();
        }

        /// <summary>
        /// Unlink (mark as not shared) blocks from this link solo.
        /// </summary>
        /// <param name="blocks">The blocks to reference</param>
        public void UnlinkBlocks(IEnumerable<BlockInfo> blocks)
        {
            // All blocks go into one INSERT with a multi-row VALUES list, each row getting its own
            // numbered parameters.
            StringBuilder insertUnlinkedBlocks = new StringBuilder();
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            int count = 0;

            try
            {
                // Enumeration runs inside the try, so failures from the source sequence or the
                // location cast are also wrapped in StoreDatabaseException.
                foreach (var block in blocks)
                {
                    var location = ((PPFBlockLocation)block.SharedBlock.Location);
                    var unpackedChecksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);

                    SQLiteParameter sqlParam1 = new SQLiteParameter(string.Format("@P{0}", count), DbType.Int64) { Value = unpackedChecksum.Item1 };
                    SQLiteParameter sqlParam2 = new SQLiteParameter(string.Format("@Q{0}", count), DbType.Int64) { Value = unpackedChecksum.Item2 };
                    SQLiteParameter sqlParam3 = new SQLiteParameter(string.Format("@A{0}", count), DbType.Binary) { Value = BlockAddressSerializer.Serialize(location.Address) };

                    // After the first block, each tuple is preceded by a separator. Two blocks
                    // give "(@P0, @Q0, @A0),\r\n(@P1, @Q1, @A1)" with six parameters.
                    if (parameters.Count > 0)
                    {
                        insertUnlinkedBlocks.Append(",\r\n");
                    }

                    insertUnlinkedBlocks.Append("(" + sqlParam1.ParameterName + ", " + sqlParam2.ParameterName + ", " + sqlParam3.ParameterName + ")");
                    parameters.Add(sqlParam1);
                    parameters.Add(sqlParam2);
                    parameters.Add(sqlParam3);

                    count++;
                }

                // An empty sequence sends no SQL to the database.
                if (count > 0)
                {
                    // Plain INSERT, not INSERT OR IGNORE: a row whose key already exists, even a
                    // duplicate within this same batch, makes SQLite fail the statement. The error
                    // surfaces through the catch below.
                    int affectedRows = this.PrepareSql("INSERT INTO UnLinkedBlocks (PlaintextChecksum1, PlaintextChecksum2, Address) VALUES " + insertUnlinkedBlocks, parameters).ExecuteNonQuery();
                    // affectedRows is logged next to count so a mismatch shows up in the trace.
                    Tracer.Info($"Affected {affectedRows} and had {count} rows to insert", this, "UnlinkBlocks");
                }

            }
            catch (Exception ex)
            {
                Tracer.Fatal("Failed to insert unlink block", ex, "UnlinkBlocks");
                throw new StoreDatabaseException("FailedToInsertUnlinkBlocks", ex);
            }
        }
        
        /// <summary>
        /// Get the linked block from a check sum
        /// </summary>
        /// <param name="plaintextChecksum">Checksum of blocks to get</param>
        /// <returns>block as BlockInfo</returns>
        public BlockInfo GetLinkedBlock(byte[] plaintextChecksum)
        {
            try
            {
                // The checksum is split the same way as on insert, so lookups match rows written
                // by LinkBlock.
                var unpackedChecksum = Converter.SplitChecksum(plaintextChecksum);
                using (var reader = this.PrepareSql("SELECT Address FROM LinkedBlocks WHERE PlaintextChecksum1 = @P1 AND PlaintextChecksum2 = @P2",
                    new SQLiteParameter("@P1", DbType.Int64) { Value = unpackedChecksum.Item1 },
                    new SQLiteParameter("@P2", DbType.Int64) { Value = unpackedChecksum.Item2 }
                    ).ExecuteReader())
                {
                    // Only the first matching row is used; when several addresses share the
                    // checksum, the query sets no order for which one is returned.
                    if (reader.Read())
                    {
                        return new BlockInfo
                        {
                            SharedBlock =
                            {
                                PlaintextChecksum = plaintextChecksum,
                                Location = new PPFBlockLocation
                                {
                                    PPFId = this.PPFId,
                                    PlaintextChecksum = plaintextChecksum,
                                    Address = BlockAddressSerializer.Deserialize(reader.GetFieldValue<byte[]>(0))
                                }
                            }
                        };
                    }

                    // A missing row is reported by this exception. The catch below wraps it again,
                    // so callers see an outer StoreDatabaseException whose inner exception is this
                    // one.
                    throw new StoreDatabaseException("ErrorReadingLinkSoloBlock");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing PPFId, ends up as StoreDatabaseException with
                // the original as its inner exception.
                throw new StoreDatabaseException("ErrorReadingLinkSoloBlock", ex);
            }
        }
        /// <summary>
        /// Get the unlinked block from a check sum
        /// </summary>
        /// <param name="plaintextChecksum">Checksum of blocks to get</param>
        /// <returns>block as BlockInfo</returns>
        public BlockInfo GetUnLinkedBlock(byte[] plaintextChecksum)
        {
            try
            {
                var unpackedChecksum = Converter.SplitChecksum(plaintextChecksum);
                using (var reader = this.PrepareSql("SELECT Address FROM UnLinkedBlocks WHERE PlaintextChecksum1 = @P1 AND PlaintextChecksum2 = @P2",
                    new SQLiteParameter("@P1", DbType.Int64) { Value = unpackedChecksum.Item1 },
                    new SQLiteParameter("@P2", DbType.Int64) { Value = unpackedChecksum.Item2 }
                    ).ExecuteReader())
                {
                    // Mirrors GetLinkedBlock against UnLinkedBlocks, with the same first-row and
                    // not-found behaviour.
                    if (reader.Read())
                    {
                        return new BlockInfo
                        {
                            SharedBlock =
                            {
                                PlaintextChecksum = plaintextChecksum,
                                Location = new PPFBlockLocation
                                {
                                    PPFId = this.PPFId,
                                    PlaintextChecksum = plaintextChecksum,
                                    Address = BlockAddressSerializer.Deserialize(reader.GetFieldValue<byte[]>(0))
                                }
                            }
                        };
                    }

                    throw new StoreDatabaseException("ErrorReadingLinkSoloBlock");
                }
            }
            catch (Exception ex)
            {
                throw new StoreDatabaseException("ErrorReadingLinkSoloBlock", ex);
            }
        }

        /// <summary>
        /// The table name is concatenated into the SQL; here it is only called with the two table
        /// constants.
        /// </summary>
        protected IEnumerable<BlockInfo> GetAllBlocks(string tablename)
        {
            string sql = "SELECT PlaintextChecksum1, PlaintextChecksum2, Address FROM " + tablename + " ";
            SQLiteCommand cmd = this.PrepareSql(sql);
            // As an iterator, nothing runs until enumeration starts, and the reader stays open
            // until the caller finishes enumerating or disposes the enumerator.
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The stored halves are merged back into the byte checksum, reversing the
                    // split done on insert.
                    byte[] checksum = Converter.MergeChecksum(reader.GetInt64(0), reader.GetInt64(1));
                    yield return new BlockInfo
                    {
                        SharedBlock =
                        {
                            PlaintextChecksum = checksum,
                            Location = new PPFBlockLocation
                            {
                                PPFId = this.PPFId,
                                PlaintextChecksum = checksum,
                                Address = BlockAddressSerializer.Deserialize(reader.GetFieldValue<byte[]>(2))
                            }
                        }
                    };
                }
            }
        }


        /// <summary>
        /// Get all linked blocks
        /// </summary>
        /// <returns>Enumeration of checksums</returns>
        public IEnumerable<BlockInfo> GetAllLinkedBlocks()
        {
            return GetAllBlocks(LinkedTable);
        }
        /// <summary>
        /// Get all unlinked blocks
        /// </summary>
        /// <returns>Enumeration of checksums</returns>
        public IEnumerable<BlockInfo> GetAllUnLinkedBlocks()
        {
            return GetAllBlocks(UnLinkedTable);
        }

        /// <summary>
        /// Throws InvalidOperationException while _ppfId is null, that is, before
        /// PostOpenInitialization when built with the one-argument constructor.
        /// </summary>
        public int PPFId => _ppfId.Value;

        /// <summary>
        /// Schema items
        /// </summary>
        /// <returns></returns>
        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            // The composite primary key on both tables is what makes the INSERT OR IGNORE calls
            // idempotent.
            return new[]
            {
                new DatabaseSchemaItem(LinkedTable, LinkedTable, DatabaseSchemaItemType.Table,
                    "CREATE TABLE LinkedBlocks (PlaintextChecksum1 INTEGER NOT NULL, PlaintextChecksum2 INTEGER NOT NULL, Address VARBINARY NOT NULL, PRIMARY KEY (PlaintextChecksum1, PlaintextChecksum2, Address))"),
                new DatabaseSchemaItem(UnLinkedTable, UnLinkedTable, DatabaseSchemaItemType.Table,
                    "CREATE TABLE UnLinkedBlocks (PlaintextChecksum1 INTEGER NOT NULL, PlaintextChecksum2 INTEGER NOT NULL, Address VARBINARY NOT NULL, PRIMARY KEY (PlaintextChecksum1, PlaintextChecksum2, Address))")
            };
        }

        protected override void PostCreateInitialization()
        {
            base.PostCreateInitialization();
            // Needs the two-argument constructor; with the registration-only one, _ppfId.Value
            // throws and creation fails.
            this[KeyPPFId] = _ppfId.Value.ToString();
        }

        protected override void PostOpenInitialization()
        {
            base.PostOpenInitialization();
            // Int32.Parse throws if the PPFId entry is missing or not a number.
            int kvpPPFId = Int32.Parse(this[KeyPPFId]);
            // A database opened with an explicit id must hold the same id; with no id given, the
            // stored value is accepted as is.
            if (_ppfId != null && kvpPPFId != _ppfId.Value)
            {
                throw new InvalidOperationException($"Mismatch between PPFId stored locally and in the KVP table. Local value: {_ppfId.Value}, in KVP: {kvpPPFId}");
            }

            // From here on PPFId returns the stored value, which is the one stamped into every
            // PPFBlockLocation built by the read methods.
            _ppfId = kvpPPFId;
        }
    }
}
