using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Reflection;
using Lannoto.Base.Utilities.Hashes;
using Lannoto.Contracts.Interfaces.Logging;
using static Lannoto.Providers.V6DT.Databases.Descriptors.DataBase;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;

namespace Lannoto.Providers.V6DT.Databases
{
    //####################################################################
    //######## signatureDB table is located here now!
    //####################################################################
    /// <summary>
    /// Provides functions for writing and reading signatures from the data base specified by the path.
    /// There is no memory handling going on here, and the underlying DB is opened during the construction
    /// of an instance, and closed during class destruction.
    /// 
    /// Don't call the destructor manually. It should close the database connection when out of scope or
    /// when the application instance closes.
    /// </summary>
    internal class Signature : BaseController
    {
        //loop with instance individual id
        private SQLiteCommand seqCommand;
        /// <summary>
        /// seqCommand is shared by the conversion writer, GetNextHash and VerifyNextHash, and each
        /// of them replaces it. Only one of these may be in use per instance at a time.
        /// </summary>
        private SQLiteDataReader seqReader;
        /// <summary>
        /// A single MD5 instance is reused for every block. MD5 objects are not thread-safe, so one
        /// Signature must not hash on several threads at once.
        /// </summary>
        private readonly System.Security.Cryptography.MD5 md5Hasher;

        //start offset for every call of processBlock
        private long offset;

        /// <summary>
        /// True while a sequential read opened by GetNextHash or VerifyNextHash is running. Both
        /// use the same reader, so calls to either advance one shared cursor.
        /// </summary>
        private bool getAllHashesActive;
        private bool disposed;


        /// <summary>
        /// Constructor. Sets the 'databasePath' property, and opens a connection to the SQLite DB specified by the path.
        /// </summary>
        /// <param name="databasePath">Path to DB</param>
        /// <param name="logProvider">Optional log provider</param>
        public Signature(string databasePath, ILogProvider logProvider = null)
            : base(databasePath, logProvider)
        {

            md5Hasher = System.Security.Cryptography.MD5.Create();
            // This is the file position of the next ProcessBlock call. ProcessBlock advances it,
            // and DeleteFromOffset moves it back to the cut.
            offset = 0L;
        }


        /// <summary>
        /// Open a signature database.
        /// </summary>
        /// <param name="append">Indicate whether to wipe out any existing content (if true, no content will be deleted, otherwise everything will be wiped out)</param>
        public void Open(bool append)
        {
            OpenBase(append, DataBaseType.SignatureFile);
        }


        /// <summary>
        /// Drop the offset index from the database.
        /// </summary>
        public void DropIndexes()
        {
            // Errors such as a missing index are swallowed, so this can run on a database that has
            // no index.
            try
            {
                using (SQLiteCommand command = new SQLiteCommand("drop index offset_index", DbConnection))
                {
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
                // ignored
            }
        }


        /// <summary>
        /// Create remaining indexes after data conversion.
        /// </summary>
        public void CreateIndexes()
        {
            try
            {
                // Creation errors, for example an index that already exists, are ignored.
                using (SQLiteCommand command = new SQLiteCommand("create index offset_index on HashEntryMd51(offset)", DbConnection))
                {
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
                // ignored
            }
        }


        /// <summary>
        /// Optimized method of writing signature entries during a schema conversion. This pre-compiles
        /// one of the SQlite commands submitted to the database saving IPC resource cost.
        /// 
        ///  NOTE: BECAUSE OF THE PREPARED COMMAND, THIS METHOD WILL ONLY WORK DURING A SINGLE CONVERSION RUN, WITHOUT CALLING INTERMEDIATE OPERATIONS!
        /// </summary>
        /// <param name="plainHash">plain hash</param>
        /// <param name="treatedHash">treated hash</param>
        /// <param name="offset">offset of signature block</param>
        /// <param name="length">length of signature block</param>
        public void ConversionWriteSignatureEntry(string plainHash, string treatedHash, long offset, int length)
        {
            // The transaction and the prepared insert are created together, on the first call made
            // while no transaction is open. This requires that no other write opened the
            // transaction first; otherwise this method never prepares seqCommand.
            if (!TransactionOpen)
            {
                StartWriteTransaction();
                seqCommand = new SQLiteCommand(DbConnection);
                seqCommand.CommandText = "INSERT INTO [" + Descriptors.Table.TableType.HashEntryMd51 + "] ([plainHash], [treatedHash],"
                                    +
                                    " [offset], [length], [inactive]) VALUES(?, ?, ?, ?, ?)";
                seqCommand.Parameters.Add(new SQLiteParameter("plainHash"));
                seqCommand.Parameters.Add(new SQLiteParameter("treatedHash"));
                seqCommand.Parameters.Add(new SQLiteParameter("offset"));
                seqCommand.Parameters.Add(new SQLiteParameter("length"));
                seqCommand.Parameters.Add(new SQLiteParameter("inactive"));
                // Prepared once, so each row only rebinds five values. The ? placeholders bind by
                // position in Parameters, not by name.
                seqCommand.Prepare();
            }

            seqCommand.Parameters[0].Value = plainHash;
            seqCommand.Parameters[1].Value = treatedHash;
            seqCommand.Parameters[2].Value = offset;
            seqCommand.Parameters[3].Value = length;
            seqCommand.Parameters[4].Value = false;
            seqCommand.ExecuteNonQuery();
        }


        /// <summary>
        /// Indicate process conversion is finished. Causes any pending data to be flushed to the database.
        /// </summary>
        public void ConversionCompleted()
        {
            // Only the prepared insert is disposed here. A later conversion run on this instance
            // rebuilds it only if no transaction is open at that point.
            seqCommand?.Dispose();
        }

        /// <summary>
        /// Write single signature entry into signature database (for decryption purposes on a new instance)
        /// </summary>
        /// <param name="entry">signature entry</param>
        public void Write(HashEntryMd51 entry)
        {
            // Opens a write transaction on first use and leaves it open for the writes that
            // follow.
            if (!TransactionOpen)
                StartWriteTransaction();

            //there is no commandCreated bool, because the INSERT doesn't need parameter binding

            using (SQLiteCommand command = new SQLiteCommand(DbConnection))
            {
                // A fresh command is built for every row. Bulk copies use the prepared command in
                // ConversionWriteSignatureEntry instead.
                command.CommandText = "INSERT INTO [" + Descriptors.Table.TableType.HashEntryMd51 + "] ([plainHash], [treatedHash],"
                                    +
                                    " [offset], [length], [inactive]) VALUES(?, ?, ?, ?, ?)";
                command.Parameters.Add(new SQLiteParameter("plainHash", entry.PlainHash));
                command.Parameters.Add(new SQLiteParameter("treatedHash", entry.TreatedHash));
                command.Parameters.Add(new SQLiteParameter("offset", entry.Offset));
                command.Parameters.Add(new SQLiteParameter("length", entry.Length));
                command.Parameters.Add(new SQLiteParameter("inactive", false));
                command.ExecuteNonQuery();
            }
        } //public void Write


        /// <summary>
        /// Retrieve all hashes in database with one call each. Returns a hash with plainHash ""
        /// when no entries remain.
        /// </summary>
        /// <returns>HashEntryMd51 entry</returns>
        public HashEntryMd51 GetNextHash()
        {
            // The first call opens a reader over the whole table; later calls continue from it.
            // There is no ORDER BY, so callers depend on the table's scan order. Callers detect
            // the end by an empty PlainHash. After the end, the flag stays set, so further calls
            // keep returning the empty entry until disposal.
            if (!getAllHashesActive)
            {
                string query = "SELECT * FROM " + Descriptors.Table.TableType.HashEntryMd51;
                seqCommand = new SQLiteCommand(DbConnection) { CommandText = query };
                seqReader = seqCommand.ExecuteReader();
                getAllHashesActive = true;
            }

            //return empty hashEntry if all rows have been read!
            if (!seqReader.Read())
                return new HashEntryMd51("", "", -1L, -1, 0L);

            //return next hash
            return new HashEntryMd51
            {
                PlainHash = (string)seqReader["plainHash"],
                TreatedHash = (string)seqReader["treatedHash"],
                Offset = (long)seqReader["offset"],
                Length = (int)seqReader["length"]
            };
        } //end of public hashEntryMd51 getNextHash()


        /// <summary>
        /// Stop any current read iterations.
        /// </summary>
        private void EndGetAllHashes()
        {
            getAllHashesActive = false;
            seqReader.Close();
            seqCommand.Dispose();
        } //end of private void endGetAllHashes()


        /// <summary>
        /// Return hash with specific offset.
        /// </summary>
        /// <param name="offsetToGet"></param>
        /// <returns></returns>
        public HashEntryMd51 GetHashForOffSet(long offsetToGet)
        {
            // Only the first matching row is read. When no row has this offset, the result has
            // empty hashes and offset -1.
            var sqlQuery = "SELECT plainHash, treatedHash, offset, length FROM " + Descriptors.Table.TableType.HashEntryMd51 + " WHERE offset = @offset";

            using (var sqliteCmd = new SQLiteCommand(DbConnection))
            {
                sqliteCmd.CommandText = (sqlQuery);
                sqliteCmd.Parameters.AddWithValue("@offset", offsetToGet);
                using (SQLiteDataReader sqliteReader = sqliteCmd.ExecuteReader())
                {

                    //next row available?
                    if (!sqliteReader.Read())
                    {
                        //return empty values if there is nothing to read!
                        return new HashEntryMd51("", "", -1L, -1, 0L);
                    }
                    //write values to hashEntry structure
                    HashEntryMd51 hashEntry = new HashEntryMd51();
                    hashEntry.PlainHash = (string)sqliteReader["plainHash"];
                    hashEntry.TreatedHash = (string)sqliteReader["treatedHash"];
                    hashEntry.Offset = (long)sqliteReader["offset"];
                    hashEntry.Length = (int)sqliteReader["length"];
                    return hashEntry;

                } //using (SQLiteDataReader sqliteReader = sqliteCmd.ExecuteReader())
            } //using (var sqliteCmd = new SQLiteCommand(dbContract))
        } //public hashEntryMd51 getHashForOffSet(long offsetToGet)


        /// <summary>
        /// Get the verification hashes alone for an offset.
        /// </summary>
        /// <param name="offsetToGet">Block offset.</param>
        /// <param name="plainHash">Plain hash output parameter.</param>
        /// <param name="treatedHash">Treated hash output parameter.</param>
        public void GetVerificationHashesForOffSet(long offsetToGet, out string plainHash, out string treatedHash)
        {
            // Both outputs stay empty when no row has this offset, so a missing block looks the
            // same as stored empty hashes.
            plainHash = "";
            treatedHash = "";

            var sqlQuery = "SELECT plainHash, treatedHash FROM " + Descriptors.Table.TableType.HashEntryMd51 + " WHERE offset = @offset";

            using (var sqliteCmd = new SQLiteCommand(DbConnection))
            {
                sqliteCmd.CommandText = (sqlQuery);
                sqliteCmd.Parameters.AddWithValue("@offset", offsetToGet);
                using (var sqliteReader = sqliteCmd.ExecuteReader())
                {

                    //next row available?
                    if (sqliteReader.Read())
                    {
                        treatedHash = (string)sqliteReader["treatedHash"];
                        plainHash = (string)sqliteReader["plainHash"];
                    }
                } //using (SQLiteDataReader sqliteReader = sqliteCmd.ExecuteReader())
            } //using (var sqliteCmd = new SQLiteCommand(dbContract))
        } //public void GetVerificationHashesForOffSet(long offsetToGet, ...)


        /// <summary>
        /// Retrieve the last entry written to the signature database. Used to retrieve file size.
        /// </summary>
        /// <returns></returns>
        public HashEntryMd51 GetLastEntry()
        {
            // ORDER BY rowid DESC picks the latest inserted row, not the row with the highest
            // offset. That row's offset plus length gives the covered size; for example, offset
            // 393216 with length 65536 gives 458752 bytes.
            string query = "SELECT rowid, plainHash, treatedHash, offset, length FROM " + Descriptors.Table.TableType.HashEntryMd51 + " ORDER BY rowid DESC LIMIT 1";
            using (var sqliteCmd = new SQLiteCommand(DbConnection))
            {
                sqliteCmd.CommandText = (query);
                using (var sqliteReader = sqliteCmd.ExecuteReader())
                {

                    //next row available?
                    if (!sqliteReader.Read())
                    {
                        //return empty values if there is nothing to read!
                        return new HashEntryMd51("", "", -1L, -1, 0L);
                    }
                    //write values to hashEntry structure
                    HashEntryMd51 hashEntry = new HashEntryMd51();
                    hashEntry.Rowid = (long)sqliteReader["rowid"];
                    hashEntry.PlainHash = (string)sqliteReader["plainHash"];
                    hashEntry.TreatedHash = (string)sqliteReader["treatedHash"];
                    hashEntry.Offset = (long)sqliteReader["offset"];
                    hashEntry.Length = (int)sqliteReader["length"];
                    return hashEntry;

                } //using (SQLiteDataReader sqliteReader = sqliteCmd.ExecuteReader())
            } //using (var sqliteCmd = new SQLiteCommand(dbContract))
        } //public HashEntryMd51 getLastEntry()


        /// <summary>
        /// Delete all entries with an offset greater or equal to the value of the startOffset parameter.
        /// </summary>
        /// <param name="startOffset">Lower bound of offsets to erase.</param>
        public int DeleteFromOffset(long startOffset)
        {
            DbLog(MethodBase.GetCurrentMethod().Name, "Deleting from offset: " + startOffset, null);
            // Moves the ProcessBlock position back to the cut, so hashing resumes at the first
            // deleted offset. For example, after DeleteFromOffset(262144) the next block is stored
            // at 262144. Returns the number of rows removed.
            offset = startOffset;
            using (SQLiteCommand cmd = new SQLiteCommand(DbConnection))
            {
                cmd.CommandText = "DELETE FROM [" + Descriptors.Table.TableType.HashEntryMd51 + "] WHERE offset >= @startOffset";
                cmd.Parameters.AddWithValue("@startOffset", startOffset);
                return cmd.ExecuteNonQuery();
            }
        } //public void deleteFromOffset(long startOffset)


        /// <summary>
        /// Delete all entries with a row id greater or equal to the value of the startRowid parameter.
        /// </summary>
        /// <param name="startRowid">Lower bound of rowid's to erase.</param>
        public int DeleteFromRowid(long startRowid)
        {
            // Unlike DeleteFromOffset, this leaves the ProcessBlock position unchanged.
            DbLog(MethodBase.GetCurrentMethod().Name, "Deleting from rowId: " + startRowid, null);
            using (SQLiteCommand cmd = new SQLiteCommand(DbConnection))
            {
                cmd.CommandText = "DELETE FROM [" + Descriptors.Table.TableType.HashEntryMd51 + "] WHERE rowid >= @startRowid";
                cmd.Parameters.AddWithValue("@startRowid", startRowid);
                return cmd.ExecuteNonQuery();
            }
        } //public void deleteFromRowid(long startRowid)




        /// <summary>
        /// Sequential loop for all hashEntry tuples, starting with the tuple that has its 'rowid'
        /// field set to 0. (loop in the order the entries were inserted)
        /// Usage: foreach (HashEntryMd51 loop in signatureDB_instance.LoopAllHashes()) {...}
        /// </summary>
        public IEnumerable<HashEntryMd51> LoopAllHashes()
        {
            // The command and reader stay open while the caller iterates. They close when the
            // foreach ends or its enumerator is disposed. There is no ORDER BY, so rows come in
            // the table's scan order.
            string query = "SELECT rowid, plainHash, treatedHash, offset, length FROM " + Descriptors.Table.TableType.HashEntryMd51;
            using (var command = new SQLiteCommand(DbConnection))
            {
                command.CommandText = query;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new HashEntryMd51((string)reader["plainHash"], (string)reader["treatedHash"],
                            (long)reader["offset"], (int)reader["length"], (long)reader["rowid"]);
                    } //while(reader.Read())
                } //using (SQLiteDataReader reader = command.ExecuteReader())
            } //using (var command = new SQLiteCommand(dbContract))
        } //public IEnumerable LoopAllHashes()



        /// <summary>
        /// Wrapper for SQLite update functionality. The method updates the hash values for a single entry in the db.
        /// </summary>
        /// <param name="entry">hash entry</param>
        public void UpdateEntry(HashEntryMd51 entry)
        {
            if (!TransactionOpen)
            {
                StartWriteTransaction();
            }

            using (SQLiteCommand cmd = new SQLiteCommand(DbConnection))
            {
                // Rows are matched by offset, so exactly one row must hold this offset. No match,
                // or several, throws ALTERR_SQLITE_105 while the write transaction is still open.
                // Null hashes are stored as empty strings.
                cmd.CommandText = "UPDATE " + Descriptors.Table.TableType.HashEntryMd51 + " SET plainHash = @plainHash, treatedHash = @treatedHash, length = @length WHERE offset = @offset";
                cmd.Parameters.AddWithValue("@plainHash", entry.PlainHash ?? "");
                cmd.Parameters.AddWithValue("@treatedHash", entry.TreatedHash ?? "");
                cmd.Parameters.AddWithValue("@length", entry.Length);
                cmd.Parameters.AddWithValue("@offset", entry.Offset);
                if (cmd.ExecuteNonQuery() != 1)
                    throw new Exception("ALTERR_SQLITE_105");
            }
        } //public void UpdateEntry(hashEntryMd51 entry)


        /// <summary>
        /// Update the treated hash only for the specified database row.
        /// </summary>
        /// <param name="entry"></param>
        public void UpdateTreatedHash(HashEntryMd51 entry)
        {
            if (!TransactionOpen)
            {
                StartWriteTransaction();
            }

            using (SQLiteCommand cmd = new SQLiteCommand(DbConnection))
            {
                // Rows are matched by rowid, so the entry must come from LoopAllHashes or
                // GetLastEntry, which fill Rowid. GetNextHash and GetHashForOffSet do not set it.
                // Any count other than one row throws ALTERR_SQLITE_106.
                cmd.CommandText =
                    "UPDATE " + Descriptors.Table.TableType.HashEntryMd51 + " SET treatedHash = @treatedHash WHERE rowid = @rowid";
                cmd.Parameters.AddWithValue("@treatedHash", entry.TreatedHash ?? "");
                cmd.Parameters.AddWithValue("@rowid", entry.Rowid);
                if (cmd.ExecuteNonQuery() != 1)
                    throw new Exception("ALTERR_SQLITE_106");
            }
        }


        /// <summary>
        /// Wrapper for MD5 hashing. Receives a byte buffer (with size presumably equal to the buffer in the
        /// original binary file at the time of treatment). Loops through the buffer in blocks of 128kB, calculates
        /// md5 hash for each, and invokes the write() method on the respective class instance to store it in the
        /// database.
        /// </summary>
        /// <param name="buffer">Content buffer specifying the entire contents of a source partition or delta file, respectively.</param>
        /// <param name="plainText">States whether the checksum is to be written to the plain text row of the restore file database (null if verification)</param>
        /// <param name="inactiveBlock">Set to true for inactive block inclusion in verification hashing.</param>
        public IEnumerable<HashEntryMd51> ProcessBlock(byte[] buffer, bool plainText, bool inactiveBlock)
        {
            //calculate md5 hash for the buffer passed, in blocks of 128kB
            int internalOffset = 0;
            //make sure buffer doesn't overrun (typically, not in every case) ...
            while (internalOffset < buffer.Length)
            {
                //Max.Value.. for not overflowing off the buffer length
                int length = inactiveBlock ? BitConverter.ToInt32(buffer, 0) : Math.Min(buffer.Length - internalOffset, 0x20000);

                // This is a lazy iterator: nothing is hashed or written until the result is
                // enumerated. offset advances only after the caller has enumerated every entry.
                // Example: 300000 bytes at offset 0 give blocks of 131072, 131072 and 37856 bytes
                // at 0, 131072 and 262144, and offset then becomes 300000. For an inactive block,
                // the first four bytes of buffer give the length of a zero area. A length of at
                // least buffer.Length writes a single entry.
                string localHash = null;
                if (inactiveBlock) //case where we try to hash block for the entire inactive area in a verification job
                {
                    // A full 0x20000-byte zero area uses the stored constant. Any other length
                    // allocates and hashes a zeroed array of that size.
                    if (length == 0x20000)
                    {
                        //hash of 131072 bytes of 0x00
                        localHash = "0x0DFBE8AA4C20B52E1B8BF3CB6CBDF193";
                    }
                    else
                    {
                        byte[] temp = new byte[length];
                        localHash = Checksums.HexStr(md5Hasher.ComputeHash(temp, 0, length));
                    }
                }
                else
                    localHash = Checksums.HexStr(md5Hasher.ComputeHash(buffer, internalOffset, length));

                // The treated hash stays empty unless the data is plain. UpdateTreatedHash can set
                // it later by rowid.
                var hashEntry = new HashEntryMd51(localHash, plainText ? localHash : "", offset + internalOffset, (int)length);

                //write hashEntry object to signature.db
                Write(hashEntry);

                //move logical pointer inside the buffer
                internalOffset += length;

                //loop control
                yield return hashEntry;
            } //while (bufferOffset < buffer.Length)

            //move logical pointer inside the file (offset = entire byte position INSIDE the file - 128kB segment offsets have been used up to here)
            if (inactiveBlock)
                offset += BitConverter.ToInt32(buffer, 0);
            else
                offset += buffer.Length;
        } //public void processBlock(byte[] buffer)


        /// <summary>
        /// Overload for processing blocks that have no iterator return value.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="fileIsTreated"></param>
        /// <param name="treatedChecksum">True if only the treated seed is to be calculated (as done when de-treating source stream data via apply functions.</param>
        public void ProcessSingleBlock(byte[] buffer, bool fileIsTreated, bool treatedChecksum = false, long singleOffset = 0L)
        {
            // The whole buffer becomes one entry: it is not split into 128 KiB blocks and offset
            // is not moved. The caller supplies the position in singleOffset. With
            // treatedChecksum, only the treated hash is set. Otherwise the plain hash is always
            // set, and the treated hash copies it only when the file is not treated.
            string localHash = Checksums.HexStr(md5Hasher.ComputeHash(buffer, 0, buffer.Length));
            HashEntryMd51 hashEntry = treatedChecksum
                ? new HashEntryMd51("", localHash, singleOffset, buffer.Length)
                : new HashEntryMd51(localHash, fileIsTreated ? "" : localHash, singleOffset, buffer.Length);

            //write hashEntry object to signature.db
            Write(hashEntry);
        } //public void ProcessSingleBlock(byte[] buffer, bool fileIsTreated)


        /// <summary>
        /// Implements the verification logic steps for treated/plain data. Internally loops through all
        /// stored hashes, and compares them to the value in _buffer_. Throws an exception if a mismatch
        /// has been found.
        /// </summary>
        /// <param name="buffer">Buffer to compare hash with</param>
        /// <param name="plainText">States whether the buffer is plain or treated data.</param>
        public void VerifyNextHash(byte[] buffer, bool plainText)
        {
            // This uses the same sequential reader as GetNextHash, so the two must not be mixed on
            // one instance. Each buffer is compared with the next stored row, so buffers must come
            // in the same sizes and order as when they were hashed. A buffer after the last row
            // throws ALTERR_VERIFICATION_002; stopping before the last row is not detected here.
            if (!getAllHashesActive)
            {
                string query = "SELECT * FROM " + Descriptors.Table.TableType.HashEntryMd51;
                seqCommand = new SQLiteCommand(DbConnection) { CommandText = query };
                seqReader = seqCommand.ExecuteReader();
                getAllHashesActive = true;
            }

            //throw if all rows have been read!
            if (!seqReader.Read())
                throw new Exception("ALTERR_VERIFICATION_002");

            //fetch next hash from db
            HashEntryMd51 sourceHashEntry = new HashEntryMd51
            {
                PlainHash = (string)seqReader["plainHash"],
                TreatedHash = (string)seqReader["treatedHash"],
                Offset = (long)seqReader["offset"],
                Length = (int)seqReader["length"]
            };

            //calculate hash of the buffer passed
            string localHash = Checksums.HexStr(md5Hasher.ComputeHash(buffer, 0, buffer.Length));

            //check whether hashes are equal
            if (localHash != (plainText ? sourceHashEntry.PlainHash : sourceHashEntry.TreatedHash))
                throw new Exception("ALTERR_VERIFICATION_001" + "|^|" + plainText + "|^|" + sourceHashEntry.PlainHash + "|^|" + sourceHashEntry.TreatedHash + "|^|" + localHash);
        } //public void verifyNextHash(byte[] buffer, bool plainText)


        /// <summary>
        /// Closes an open sequential reader before calling the base Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (getAllHashesActive)
                    EndGetAllHashes();
                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
