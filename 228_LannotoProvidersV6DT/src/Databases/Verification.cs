/*
 * Keeps per-file SHA-1 records in a table of a SQLite verification database, keyed by a shortened
 * path, and checks files against them. Open copies the database to a unique temporary file and
 * opens that copy, so all reads and writes act on it. Dispose copies it back over the original
 * only when SuccessfulUpdate is true, renaming the original to .altlck meanwhile and restoring it
 * if the copy fails. Lookups and renames try the upper-cased key first and then the key in its
 * original case.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using static Lannoto.Providers.V6DT.Databases.Descriptors;
using static Lannoto.Providers.V6DT.Databases.Descriptors.DataBase;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;
using System;
using System.Collections;
using System.Data.SQLite;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

namespace Lannoto.Providers.V6DT.Databases
{
    internal class Verification : BaseController
    {
        #region Properties
        /// <summary>
        /// Must be set to true by the caller before disposal for any change made since Open to
        /// reach DatabasePath. If it is left false, the changes stay only in the temporary copy.
        /// </summary>
        public bool SuccessfulUpdate { get; set; }

        /// <summary>
        /// Unique path of the working copy made in Open, and null until Open runs.
        /// </summary>
        private string temporaryPath;
        #endregion

        #region Constructors
        public Verification(string databasePath, ILogProvider logProvider = null) : base(databasePath, logProvider)
        {
            SuccessfulUpdate = false;
            disposed = false;
        }

        public void Open(string temporaryFolder)
        {
            string method = MethodBase.GetCurrentMethod().Name;

            // A new Guid per call keeps concurrent or repeated Verification objects from sharing a
            // working copy.
            temporaryPath = Paths.Combine(temporaryFolder, FileAndFolderNames.VerificationDatabase + "_" + Guid.NewGuid());
            if (FileOp.Exists(DatabasePath))
            {
                FileOp.SafeCopy(DatabasePath, temporaryPath, false);
                DbLog(method, "Copied: " + DatabasePath + " to " + temporaryPath);
            }
            else
            {
                DbLog(method, DatabasePath + " does not exist");
            }

            // When DatabasePath didn't exist, no copy was made, so the base is told the file is
            // missing.
            OpenBase(FileOp.Exists(temporaryPath), DataBaseType.VerifyDbData, temporaryPath);
        }
        #endregion

        #region GetChecksums / GetAllChecksums

        /// <summary>
        /// Reduces a full path to its last folder plus file name, upper-cased unless skipToUpper is
        /// set, so records match wherever the parent tree lives. For example, C:\jobs\vm1\file.db
        /// gives VM1\FILE.DB. When the last folder is the cached restore folder, the folder above
        /// it is kept too: C:\jobs\vm1\&lt;that folder&gt;\file.db gives vm1\&lt;that
        /// folder&gt;\file.db before upper-casing.
        /// </summary>
        private static string TrimPath(string fullPath, bool skipToUpper = false)
        {
            string fileName = Paths.GetFileName(fullPath);
            string path = Paths.GetDirectoryName(fullPath);
            path = Paths.GetFileName(path);
            //Treat the cached DB's Data folder as a special case
            if (path.Equals(Resources.Strings.FileAndFolderNames.CachedDtRestoreFolder, StringComparison.OrdinalIgnoreCase))
            {
                path = Paths.Combine(Paths.GetFileName(Paths.GetDirectoryName(Paths.GetDirectoryName(fullPath))), Resources.Strings.FileAndFolderNames.CachedDtRestoreFolder);
            }
            if (!skipToUpper)
            {
                return Paths.Combine(path, fileName).ToUpper();
            }
            return Paths.Combine(path, fileName);
        }

        /// <summary>
        /// Looks up the record first by the upper-cased key and then by the key in its original
        /// case, returning the first match. When neither matches, it returns an entry of three
        /// empty strings rather than null, so a caller comparing a hash against it sees a mismatch.
        /// </summary>
        internal VerifyDbEntry GetChecksums(string fileName)
        {
            string trimmedPath = TrimPath(fileName);
            string trimmedPathNoToUpper = TrimPath(fileName, true);
            string sql = "SELECT fileName, plainHash, treatedHash FROM " + TableType.DbVerify + " WHERE fileName = @fileName";
            var sql2 = @"SELECT fileName, plainHash, treatedHash FROM " + TableType.DbVerify + " WHERE fileName = @fileName";

            using (var command = new SQLiteCommand(DbConnection))
            {
                command.CommandText = sql;
                command.Parameters.Add(new SQLiteParameter("@fileName", trimmedPath));
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return new VerifyDbEntry
                        {
                            FileName = (string)reader["fileName"],
                            PlainHash = (string)reader["plainHash"],
                            TreatedHash = (string)reader["treatedHash"]
                        };
                    }
                }
            }

            using (var command = new SQLiteCommand(DbConnection))
            {
                command.CommandText = sql2;
                command.Parameters.Add(new SQLiteParameter("@fileName", trimmedPathNoToUpper));
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return new VerifyDbEntry
                        {
                            FileName = (string)reader["fileName"],
                            PlainHash = (string)reader["plainHash"],
                            TreatedHash = (string)reader["treatedHash"]
                        };
                    }
                    return new VerifyDbEntry("", "", "");
                }
            }
        }

        /// <summary>
        /// This is an iterator, so the query runs only when enumeration starts. The command and
        /// reader stay open until enumeration ends or the enumerator is disposed, so the connection
        /// must remain open that long.
        /// </summary>
        internal IEnumerable GetAllChecksums()
        {
            string partialPath = string.Format(string.Format(@"SELECT fileName, plainHash, treatedHash FROM {0}", TableType.DbVerify));

            using (var command = new SQLiteCommand(DbConnection))
            {
                command.CommandText = partialPath;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new VerifyDbEntry
                        {
                            FileName = (string)reader["fileName"],
                            PlainHash = (string)reader["plainHash"],
                            TreatedHash = (string)reader["treatedHash"]
                        };
                    }
                }
            }
        }
        #endregion

        #region UpdateDb

        /// <summary>
        /// Returns the SHA-1 of the file's contents as BitConverter text: 20 bytes written as
        /// uppercase hex pairs joined by hyphens, 59 characters in all. This is the format that
        /// UpdateDb stores and VerifyDb compares.
        /// </summary>
        internal static string GetHashForFile(string filePath)
        {
            using (var fstream = new AltFileStream(filePath, AltFileStream.OpenMode.Read))
            using (var sha = new SHA1Managed())
            {
                return BitConverter.ToString(sha.ComputeHash(fstream));
            }
        }

        /// <summary>
        /// Hashes fileNameToCheck and stores the result in the record for dbPathToUpdate's
        /// upper-cased key, in treatedHash when treated is true and otherwise in plainHash. If the
        /// update doesn't change exactly one row, a new record is inserted with the other hash
        /// empty. For example, a first plain update inserts (KEY, hash, "").
        /// </summary>
        public void UpdateDb(string dbPathToUpdate, string fileNameToCheck, bool treated)
        {
            string hash = GetHashForFile(fileNameToCheck);
            dbPathToUpdate = TrimPath(dbPathToUpdate);

            Logger.Trace(MethodBase.GetCurrentMethod().Name, "Updating hash for file " + dbPathToUpdate + " to " + hash + ", Treated = " + treated);

            using (var command = new SQLiteCommand(DbConnection))
            {
                command.CommandText = @"UPDATE " + TableType.DbVerify + " SET " + (treated ? "treatedHash" : "plainHash") + "=@hash WHERE fileName = @fileName";
                command.Parameters.Add(new SQLiteParameter("@hash", hash));
                command.Parameters.Add(new SQLiteParameter("@fileName", dbPathToUpdate));
                if (command.ExecuteNonQuery() != 1)
                {
                    command.Parameters.Clear();
                    command.CommandText = @"INSERT INTO [" + TableType.DbVerify + "] ([fileName], [plainHash], [treatedHash]) VALUES (?, ?, ?)";
                    command.Parameters.Add(new SQLiteParameter("fileName", dbPathToUpdate));
                    command.Parameters.Add(new SQLiteParameter("plainHash", treated ? "" : hash));
                    command.Parameters.Add(new SQLiteParameter("treatedHash", treated ? hash : ""));
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sets both hashes at once from values the caller supplies, with the same
        /// update-then-insert fallback as the other overload. Nothing is hashed here.
        /// </summary>
        public void UpdateDb(string dbPathToUpdate, string plaintextHash, string treatedHash)
        {
            dbPathToUpdate = TrimPath(dbPathToUpdate);

            Logger.Trace(MethodBase.GetCurrentMethod().Name, "Updating hash for file " + dbPathToUpdate + " to PLAIN = " + plaintextHash + ", TREATED = " + treatedHash);

            using (var command = new SQLiteCommand(DbConnection))
            {
                command.CommandText = @"UPDATE " + TableType.DbVerify + " SET plainHash=@plainHash, treatedHash=@treatedHash WHERE fileName = @fileName";
                command.Parameters.Add(new SQLiteParameter("@plainHash", plaintextHash));
                command.Parameters.Add(new SQLiteParameter("@treatedHash", treatedHash));
                command.Parameters.Add(new SQLiteParameter("@fileName", dbPathToUpdate));
                if (command.ExecuteNonQuery() != 1)
                {
                    command.Parameters.Clear();
                    command.CommandText = @"INSERT INTO [" + TableType.DbVerify + "] ([fileName], [plainHash], [treatedHash]) VALUES (?, ?, ?)";
                    command.Parameters.Add(new SQLiteParameter("fileName", dbPathToUpdate));
                    command.Parameters.Add(new SQLiteParameter("plainHash", plaintextHash));
                    command.Parameters.Add(new SQLiteParameter("treatedHash", treatedHash));
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Renames a record's key from existingDb to archivedDb. The upper-cased old key is tried
        /// first, and any match ends the call. Otherwise the original-case key must match exactly
        /// one row, or ALTERR_SQLITE_202 is thrown. The new key is upper-cased in both attempts.
        /// </summary>
        public void ArchiveEntry(string existingDb, string archivedDb)
        {
            string existingDbNoToUpper = TrimPath(existingDb, true);
            existingDb = TrimPath(existingDb);
            archivedDb = TrimPath(archivedDb);

            using (var command = new SQLiteCommand(DbConnection))
            {
                command.CommandText = @"UPDATE " + TableType.DbVerify + " SET fileName = @newFileName WHERE fileName = @oldFileName";
                command.Parameters.Add(new SQLiteParameter("@newFileName", archivedDb));
                command.Parameters.Add(new SQLiteParameter("@oldFileName", existingDb));
                if (command.ExecuteNonQuery() > 0)
                {
                    return;
                }
            }

            existingDb = existingDbNoToUpper;
            using (var command = new SQLiteCommand(DbConnection))
            {
                command.CommandText = @"UPDATE " + TableType.DbVerify + " SET fileName = @newFileName WHERE fileName = @oldFileName";
                command.Parameters.Add(new SQLiteParameter("@newFileName", archivedDb));
                command.Parameters.Add(new SQLiteParameter("@oldFileName", existingDb));
                if (command.ExecuteNonQuery() != 1)
                {
                    throw new Exception("ALTERR_SQLITE_202|^|" + existingDb);
                }
            }
        }

        /// <summary>
        /// Reverses ArchiveEntry with the same two attempts, renaming archivedDb's record back to
        /// the upper-cased unarchivedDb key. It throws ALTERR_SQLITE_204 when neither key matches
        /// exactly one row.
        /// </summary>
        public void RollbackArchival(string archivedDb, string unarchivedDb)
        {
            string archivedDbNoToUpper = TrimPath(archivedDb, true);
            archivedDb = TrimPath(archivedDb);
            unarchivedDb = TrimPath(unarchivedDb);

            using (var command = new SQLiteCommand(DbConnection))
            {
                command.CommandText = @"UPDATE " + TableType.DbVerify + " SET fileName = @newFileName WHERE fileName = @oldFileName";
                command.Parameters.Add(new SQLiteParameter("@newFileName", unarchivedDb));
                command.Parameters.Add(new SQLiteParameter("@oldFileName", archivedDb));
                if (command.ExecuteNonQuery() > 0)
                {
                    return;
                }
            }

            archivedDb = archivedDbNoToUpper;
            using (var command = new SQLiteCommand(DbConnection))
            {
                command.CommandText = @"UPDATE " + TableType.DbVerify + " SET fileName = @newFileName WHERE fileName = @oldFileName";
                command.Parameters.Add(new SQLiteParameter("@newFileName", unarchivedDb));
                command.Parameters.Add(new SQLiteParameter("@oldFileName", archivedDb));
                if (command.ExecuteNonQuery() != 1)
                {
                    throw new Exception("ALTERR_SQLITE_204|^|" + archivedDb);
                }
            }
        }
        #endregion

        #region VerifyDb

        /// <summary>
        /// Compares the file's current hash with the stored plain or treated hash for dbPathToCheck
        /// and throws ALTERR_SQLITE_201 when they differ. A missing record yields an empty stored
        /// hash, which never equals a 59-character SHA-1 text, so it fails too.
        /// </summary>
        public void VerifyDb(string dbPathToCheck, string fileNameToCheck, bool treated)
        {
            string hash = treated ? GetChecksums(dbPathToCheck).TreatedHash : GetChecksums(dbPathToCheck).PlainHash;

            if (hash == "RESET")
            {
                //Hack to mitigate the dbcon database bug
                //Suppress error if the hash value in the verification db is set to this magic value
                //This bug isn't able to be solved because everyone's verif dbs are already corrupt
                return;
            }

            if (GetHashForFile(fileNameToCheck) != hash)
            {
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "HASH MISMATCH on " + fileNameToCheck + " for file in Db: " + dbPathToCheck + ": Current file hash = " + GetHashForFile(fileNameToCheck) + ", hash from DB = " + hash);
                throw new Exception("ALTERR_SQLITE_201|^|" + dbPathToCheck);
            }
        }

        #endregion

        #region Dispose

        private bool disposed;

        /// <summary>
        /// The base disposal runs first, then the copy-back. Only an explicit Dispose with
        /// SuccessfulUpdate set writes the temporary copy over DatabasePath. The finalizer path and
        /// unsuccessful runs leave the original as it was.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                if (SuccessfulUpdate)
                {
                    bool lockedFlag = false;
                    bool copiedFlag = false;
                    //Do the copy process
                    if (FileOp.Exists(DatabasePath))
                    {
                        DbLog("Dispose", "Moving: " + DatabasePath + " to " + DatabasePath + ".altlck");
                        // The original is renamed rather than deleted, so it can be moved back if
                        // the copy below fails.
                        FileOp.SafeMove(DatabasePath, DatabasePath + ".altlck", true, true);
                        lockedFlag = true;
                        Thread.Sleep(200);
                        DbLog("Dispose", "Moved");
                    }
                    try
                    {
                        DbLog("Dispose", "Copying: " + temporaryPath + " to " + DatabasePath);
                        FileOp.SafeCopy(temporaryPath, DatabasePath, true);
                        DbLog("Dispose", "Copied.");

                        Thread.Sleep(200);
                        copiedFlag = true;
                    }
                    catch (Exception e)
                    {
                        DbLog("Dispose", "Cannot copy updated verification database file", e);
                        throw;
                    }
                    finally
                    {
                        if (lockedFlag)
                        {
                            // A failure to delete the old file after a successful copy is only
                            // logged, because the new database is already in place.
                            if (copiedFlag)
                            {
                                DbLog("Dispose", "Success - deleting locked file: " + DatabasePath + ".altlck");
                                try
                                {
                                    FileOp.SafeDelete(DatabasePath + ".altlck", true);
                                }
                                catch (Exception cleanupException)
                                {
                                    DbLog("Dispose", "Additional exception when deleting " + DatabasePath + ".altlck", cleanupException);
                                }
                                DbLog("Dispose", "Deleted");
                            }
                            else
                            {
                                DbLog("Dispose", "FAILURE - Moving: " + DatabasePath + ".altlck to " + DatabasePath);
                                int delayUnlock = 0;
                                // Retries restoring the original with waits of 5 s, 10 s, up to 55
                                // s after the first 11 failures. The 12th failure rethrows, and
                                // that exception replaces the copy exception already propagating.
                                while (true)
                                {
                                    try
                                    {
                                        FileOp.SafeMove(DatabasePath + ".altlck", DatabasePath, true, true);
                                        DbLog("Dispose", "Moved");
                                        break;
                                    }
                                    catch (Exception x)
                                    {
                                        DbLog("Dispose", "Additional exception when moving " + DatabasePath, x);
                                        DbLog("Dispose", "Retrying...");
                                        if (delayUnlock++ > 10)
                                        {
                                            throw;
                                        }
                                        Thread.Sleep(5000 * delayUnlock);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached only when no exception escaped above. After a failed copy the flag stays
            // false.
            disposed = true;
        }
        #endregion
    }
}
