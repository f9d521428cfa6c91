/*
 * Stores and reads delta records in an SQLite database, each row pairing an original offset and
 * length with a treated offset and length. Open must run first so the base controller has a
 * connection. Write and both Update overloads start a write transaction when none is open, while
 * reads go straight through the shared connection. A separate tail table holds the extra entry
 * written by WriteTail and read by GetTailEntry. Rows can be read lazily in table or offset order,
 * through a cursor kept across GetNextEntry calls, or singly by offset or highest rowid, and a
 * missing row comes back as an entry filled with -1.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Reflection;
using static Lannoto.Providers.V6DT.Databases.Descriptors.DataBase;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;

namespace Lannoto.Providers.V6DT.Databases
{
    internal class Delta
        : BaseController
    {
        /// <summary>
        /// Command and reader kept alive between GetNextEntry calls; created on the first call and
        /// released by EndGetAllEntries.
        /// </summary>
        SQLiteCommand seqCommand;
        SQLiteDataReader seqReader;

        /// <summary>
        /// True while seqReader is open; GetNextEntry uses it to decide whether to start the query,
        /// and Dispose to decide whether the cursor must be closed.
        /// </summary>
        bool getAllEntriesActive = false;
        /// <summary>
        /// Makes the cleanup in Dispose run only once for this class.
        /// </summary>
        bool disposed = false;

        public Delta(
            string databasePath,
            ILogProvider logProvider = null)
            : base(databasePath, logProvider)
        {
        }

        /// <summary>
        /// Opens the base controller's connection as a delta-data database, passing append through
        /// unchanged.
        /// </summary>
        public void Open(bool append)
        {
            OpenBase(
                append,
                DataBaseType.DeltaData,
                "");
        }

        /// <summary>
        /// Inserts one row into the DeltaEntry table, opening a write transaction first if none is
        /// open, so a run of Write calls shares one transaction. The values are bound in the same
        /// order as the column list, and rowid is assigned by SQLite.
        /// </summary>
        public void Write(
            long origOffset,
            long treatedOffset,
            int origLength,
            int treatedLength)
        {
            if (!TransactionOpen)
                StartWriteTransaction();

            using (SQLiteCommand cmd = new SQLiteCommand(base.DbConnection))
            {
                cmd.CommandText = $"INSERT INTO [{TableType.DeltaEntry.ToString()}] " +
                    $"([origOffset], [treatedOffset], [origLength], [treatedLength]) " +
                    $"VALUES(?, ?, ?, ?)";
                cmd.Parameters.Add(new SQLiteParameter("origOffset", origOffset));
                cmd.Parameters.Add(new SQLiteParameter("treatedOffset", treatedOffset));
                cmd.Parameters.Add(new SQLiteParameter("origLength", origLength));
                cmd.Parameters.Add(new SQLiteParameter("treatedLength", treatedLength));
                cmd.ExecuteNonQuery();
            }
        }

        public void WriteTail(
            long origOffset,
            long treatedOffset,
            int origLength,
            int treatedLength)
        {
            // Logs the entry, then inserts into the tail table, whose name is the DeltaEntry table
            // name with TailData appended. Unlike Write it does not start a transaction, so it
            // runs in whatever transaction state the connection already has.
            DbLog(MethodBase.GetCurrentMethod().Name, $"Writing tail entry: OrigOffset/Length = {origOffset.ToString()}/{origLength.ToString()}. Treated Offset/Length = {treatedOffset.ToString()}/{treatedLength.ToString()}", null);

            using (SQLiteCommand cmd = new SQLiteCommand(DbConnection))
            {
                cmd.CommandText = $"INSERT INTO [{TableType.DeltaEntry.ToString()}TailData] " +
                    $"([origOffset], [treatedOffset], [origLength], [treatedLength]) " +
                    $"VALUES(?, ?, ?, ?)";
                cmd.Parameters.Add(new SQLiteParameter("origOffset", origOffset));
                cmd.Parameters.Add(new SQLiteParameter("treatedOffset", treatedOffset));
                cmd.Parameters.Add(new SQLiteParameter("origLength", origLength));
                cmd.Parameters.Add(new SQLiteParameter("treatedLength", treatedLength));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the first row of the tail table; an empty table yields an entry built from five -1
        /// values instead of an exception, and the result is logged either way.
        /// </summary>
        public DeltaEntry GetTailEntry()
        {
            string sqlText =
                $"SELECT origOffset, treatedOffset, origLength, treatedLength " +
                $"FROM {TableType.DeltaEntry.ToString()}TailData";
            using (SQLiteCommand cmd = new SQLiteCommand(DbConnection))
            {
                cmd.CommandText = sqlText;
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    // The unboxing casts need the reader to return exactly long and int for these
                    // columns; any other stored type throws InvalidCastException.
                    DeltaEntry entry = reader.Read() ? new DeltaEntry(
                        (long)reader["origOffset"],
                        (long)reader["treatedOffset"],
                        (int)reader["origLength"],
                        (int)reader["treatedLength"]) : new DeltaEntry(-1, -1, -1, -1, -1);
                    DbLog(MethodBase.GetCurrentMethod().Name, $"Getting tail entry: OrigOffset/Length = {entry.OrigOffset.ToString()}/{entry.OrigLength.ToString()}. Treated Offset/Length = {entry.TreatedOffset.ToString()}/{entry.TreatedLength.ToString()}", null);
                    return entry;
                }
            }
        }

        /// <summary>
        /// Sets the original length of the row whose origOffset equals offset and zeroes its
        /// treated fields; offset 4096 with length 512 leaves that row as 4096/512 with treated
        /// 0/0. Exactly one row must change, so no match or two rows sharing the offset both throw
        /// ALTERR_SQLITE_006.
        /// </summary>
        public void Update(
            long offset,
            int length)
        {
            if (!TransactionOpen)
                StartWriteTransaction();

            using (SQLiteCommand cmd = new SQLiteCommand(base.DbConnection))
            {
                cmd.CommandText = string.Format(
                    @"UPDATE {0} " +
                    @"SET origLength = {1}, treatedOffset = 0, treatedLength = 0 " +
                    @"WHERE origOffset = {2}",
                    TableType.DeltaEntry.ToString(),
                    length,
                    offset);
                if (cmd.ExecuteNonQuery() != 1)
                    throw new Exception("ALTERR_SQLITE_006");
            }
        }

        /// <summary>
        /// Copies the entry's treated offset and length onto the row with the same rowid, leaving
        /// the original offset and length untouched. Any affected-row count other than one throws
        /// ALTERR_SQLITE_005; DeltaMerge uses this to carry treated values across databases.
        /// </summary>
        public void Update(
            DeltaEntry entry)
        {
            if (!TransactionOpen)
                StartWriteTransaction();
            
            using (SQLiteCommand cmd = new SQLiteCommand(base.DbConnection))
            {
                cmd.CommandText = string.Format(
                    @"UPDATE {0} " +
                    @"SET treatedOffset = {1}, treatedLength = {2} " +
                    @"WHERE rowid = {3}",
                    TableType.DeltaEntry.ToString(),
                    entry.TreatedOffset,
                    entry.TreatedLength,
                    entry.Rowid);
                if (cmd.ExecuteNonQuery() != 1)
                    throw new Exception("ALTERR_SQLITE_005");
            }
        }

        /// <summary>
        /// The first call runs the query and keeps command and reader in fields; every call then
        /// advances one row and returns it. After the last row each further call returns an entry
        /// of four -1 values, and the reader stays open until Dispose closes it.
        /// </summary>
        public IEnumerable GetNextEntry()
        {
            if (!getAllEntriesActive)
            {
                string sqlText =
                    $"SELECT rowid, origOffset, treatedOffset, origLength, treatedLength " +
                    $"FROM {TableType.DeltaEntry.ToString()}";
                seqCommand = new SQLiteCommand(DbConnection) { CommandText = sqlText };
                seqReader = seqCommand.ExecuteReader();
                getAllEntriesActive = true;
                DbLog(MethodBase.GetCurrentMethod().Name, $"Started GetAllEntries", null);
            }

            if (!seqReader.Read())
                return new DeltaEntry(-1, -1, -1, -1);
            
            return new DeltaEntry()
            {
                Rowid = (long)seqReader["rowid"],
                OrigOffset = (long)seqReader["origOffset"],
                OrigLength = (int)seqReader["origLength"],
                TreatedOffset = (long)seqReader["treatedOffset"],
                TreatedLength = (int)seqReader["treatedLength"],
            };
        }

        /// <summary>
        /// Closes the reader before disposing its command and clears the flag, so a later
        /// GetNextEntry would start a fresh query.
        /// </summary>
        void EndGetAllEntries()
        {
            getAllEntriesActive = false;
            seqReader.Close();
            seqCommand.Dispose();
            DbLog(MethodBase.GetCurrentMethod().Name, $"Ending GetAllEntries", null);
        }

        /// <summary>
        /// Lazy iterator over every DeltaEntry row; with no ORDER BY, SQLite guarantees no
        /// particular order. Command and reader stay open while the caller iterates and are
        /// released by the using blocks when the loop completes or is left early.
        /// </summary>
        public IEnumerable<DeltaEntry> LoopDelta()
        {
            string sqlText =
                $"SELECT rowid, origOffset, treatedOffset, origLength, treatedLength " +
                $"FROM {TableType.DeltaEntry.ToString()}";
            using (SQLiteCommand command = new SQLiteCommand(DbConnection))
            {
                command.CommandText = sqlText;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new DeltaEntry(
                            (long)reader["rowid"],
                            (long)reader["origOffset"],
                            (long)reader["treatedOffset"],
                            (int)reader["origLength"],
                            (int)reader["treatedLength"]);
                    }
                }
            }
        }

        /// <summary>
        /// Same as LoopDelta but sorted by origOffset ascending, so rows inserted at 8192, 0 and
        /// 4096 come out as 0, 4096, 8192.
        /// </summary>
        public IEnumerable<DeltaEntry> LoopDeltaReorder()
        {
            string sqlText =
                $"SELECT rowid, origOffset, treatedOffset, origLength, treatedLength " +
                $"FROM {TableType.DeltaEntry.ToString()} " +
                $"ORDER BY origOffset ASC";
            using (SQLiteCommand command = new SQLiteCommand(DbConnection))
            {
                command.CommandText = sqlText;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new DeltaEntry(
                            (long)reader["rowid"],
                            (long)reader["origOffset"],
                            (long)reader["treatedOffset"],
                            (int)reader["origLength"],
                            (int)reader["treatedLength"]);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the row with the largest rowid, which need not be the largest offset; an empty
        /// table yields the four -1 sentinel, and the result is logged.
        /// </summary>
        public DeltaEntry GetLastRowEntry()
        {
            string sqlText =
                $"SELECT rowid, origOffset, origLength, treatedOffset, treatedLength " +
                $"FROM {TableType.DeltaEntry.ToString()} ORDER BY rowid DESC LIMIT 1";
            using (SQLiteCommand cmd = new SQLiteCommand(DbConnection))
            {
                cmd.CommandText = sqlText;
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    DeltaEntry entry = reader.Read() ? new DeltaEntry()
                    {
                        Rowid = (long)reader["rowid"],
                        OrigOffset = (long)reader["origOffset"],
                        OrigLength = (int)reader["origLength"],
                        TreatedOffset = (long)reader["treatedOffset"],
                        TreatedLength = (int)reader["treatedLength"],
                    } : new DeltaEntry(-1, -1, -1, -1);
                    DbLog(MethodBase.GetCurrentMethod().Name, $"Getting Last Row Entry: RowId = {entry.Rowid.ToString()}. OrigOffset/Length = {entry.OrigOffset.ToString()}/{entry.OrigLength.ToString()}. Treated Offset/Length = {entry.TreatedOffset.ToString()}/{entry.TreatedLength.ToString()}", null);
                    return entry;
                }
            }
        }

        /// <summary>
        /// Matches origOffset exactly, so an offset lying inside an entry's range but not at its
        /// start finds nothing and yields the -1 sentinel. If several rows share the offset, the
        /// first one the reader returns is used.
        /// </summary>
        public DeltaEntry GetEntryForOffset(long offset)
        {
            string sqlText = string.Format(
                $@"SELECT rowid, origOffset, origLength, treatedOffset, treatedLength " +
                $@"FROM {TableType.DeltaEntry.ToString()} WHERE origOffset = {{0}}",
                offset);
            using (SQLiteCommand cmd = new SQLiteCommand(DbConnection))
            {
                cmd.CommandText = sqlText;
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    return reader.Read() ? new DeltaEntry()
                    {
                        Rowid = (long)reader["rowid"],
                        OrigOffset = (long)reader["origOffset"],
                        OrigLength = (int)reader["origLength"],
                        TreatedOffset = (long)reader["treatedOffset"],
                        TreatedLength = (int)reader["treatedLength"],
                    } : new DeltaEntry(-1, -1, -1, -1);
                }
            }
        }

        /// <summary>
        /// Highest rowid in the table, or -1 when the table is empty.
        /// </summary>
        public long GetLastRowId()
        {
            string sqlText =
                $"SELECT rowid " +
                $"FROM {TableType.DeltaEntry.ToString()} ORDER BY rowid DESC LIMIT 1";
            using (SQLiteCommand cmd = new SQLiteCommand(DbConnection))
            {
                cmd.CommandText = sqlText;
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    return reader.Read() ? (long)reader["rowid"] : -1;
                }
            }
        }

        /// <summary>
        /// Deletes every entry whose original offset is at or beyond startOffset and returns the
        /// number of rows removed; with entries at 0, 4096 and 8192, a start of 4096 removes two
        /// and keeps the one at 0. Rows in the tail table are not touched.
        /// </summary>
        public int DeleteFromOffset(long startOffset)
        {
            DbLog(MethodBase.GetCurrentMethod().Name, $"Deleting from offset: {startOffset.ToString()}", null);

            using (SQLiteCommand cmd = new SQLiteCommand(DbConnection))
            {
                cmd.CommandText = string.Format(
                    @"DELETE FROM [{0}] WHERE origOffset >= {1}",
                    TableType.DeltaEntry.ToString(),
                    startOffset);
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Closes an open GetNextEntry cursor before the base class releases the connection, so the
        /// reader is not left on a disposed connection. The flag makes this part run once, while
        /// base.Dispose is called every time.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (getAllEntriesActive)
                    EndGetAllEntries();

                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
