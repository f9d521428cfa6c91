/*
 * Abstract base for SQLite-backed controllers that creates or opens a database file, builds the
 * tables listed for a database type, keeps a property/value table of general descriptions, and
 * wraps a single write transaction. OpenBase must run before any other database call, because it
 * is what assigns DbConnection. StartWriteTransaction and CommitWriteTransaction share the DbTrans
 * and TransactionOpen state. Dispose commits any open transaction before closing the connection.
 * Every step is traced through the logger given at construction.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.V6DT.Databases
{
    internal abstract class BaseController : IDisposable
    {
        /// <summary>
        /// The SQLite object that handles connection to the database
        /// </summary>
        protected SQLiteConnection DbConnection;

        /// <summary>
        /// It stores the presence of a database transaction.
        /// </summary>
        protected DbTransaction DbTrans;

        /// <summary>
        /// The log provider
        /// </summary>
        protected ILogProvider Logger;

        /// <summary>
        /// The full database path
        /// </summary>
        protected string DatabasePath;

        /// <summary>
        /// Transaction active flag
        /// </summary>
        protected bool TransactionOpen = false;

        /// <summary>
        /// Disposal flag
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// A null log provider is replaced with a BlankLogProvider, so Logger is set from
        /// construction on.
        /// </summary>
        protected BaseController(string databasePath, ILogProvider logProvider = null)
        {
            DatabasePath = databasePath;
            Logger = logProvider ?? (new BlankLogProvider());
            DbLog("ctor", "Database path: " + databasePath);
        }

        #region Protected methods

        /// <summary>
        /// Opens filePath, or overrideFilePath when that is non-empty, without changing
        /// DatabasePath. When append is false, each table's drop commands run before its create
        /// commands, and GeneralDescriptions is rebuilt.
        /// </summary>
        protected void OpenBase(bool append, Descriptors.DataBase.DataBaseType dbType, string overrideFilePath = "")
        {
            string methodLabel = MethodBase.GetCurrentMethod().Name;
            string filePath = DatabasePath;
            if (!string.IsNullOrEmpty(overrideFilePath))
            {
                filePath = overrideFilePath;
            }

            try
            {
                DbLog(methodLabel, "Opening database with append = " + append.ToString() + "." + (string.IsNullOrEmpty(overrideFilePath) ? "" : " Override file path = " + overrideFilePath));

                // A newly created file has nothing to keep, so append is forced to false. A new
                // file therefore always gets the drop/create pass and fresh descriptions.
                if (!FileOp.Exists(filePath))
                {
                    FolderOp.Create(Paths.GetDirectoryName(filePath));
                    SQLiteConnection.CreateFile(filePath);
                    append = false;
                    DbLog(methodLabel, "Created file");
                }

                DbConnection = new SQLiteConnection(string.Format("Data Source={0};Version=3;", filePath));
                DbConnection.ParseViaFramework = true;
                DbConnection.Open();

                Descriptors.Table.TableType[] temp;
                // For each table, the drop and create commands come from
                // Descriptors.Table.GetTableCommands. The drops run only when not appending. The
                // create commands run in both modes.
                foreach (Descriptors.Table.TableType dbTable in Descriptors.DataBase.TableList(dbType))
                {
                    string[] dropCommands;
                    string[] createCommands = Descriptors.Table.GetTableCommands(dbTable, out dropCommands);
                    if (!append)
                    {
                        using (SQLiteCommand createCmd = new SQLiteCommand(DbConnection))
                        {
                            foreach (string dropCommand in dropCommands)
                            {
                                createCmd.CommandText = dropCommand;
                                createCmd.ExecuteNonQuery();
                            }
                        }
                    }

                    using (var indexCmd = new SQLiteCommand(DbConnection))
                    {
                        foreach (string command in createCommands)
                        {
                            indexCmd.CommandText = command;
                            indexCmd.ExecuteNonQuery();
                        }
                    }
                }

                // In append mode, existing descriptions are kept and the method returns here, so
                // the "Exiting method" trace is not written.
                if (append) return;
                using (var addEntry = new SQLiteCommand(DbConnection))
                {
                    addEntry.CommandText = "DROP TABLE IF EXISTS [GeneralDescriptions]";
                    addEntry.ExecuteNonQuery();

                    addEntry.CommandText = "CREATE TABLE IF NOT EXISTS GeneralDescriptions(property VARCHAR(32), value VARCHAR(32), misc VARCHAR(32))";
                    addEntry.ExecuteNonQuery();

                    addEntry.Dispose();
                    // Records the database type name and a version of "1" as the first rows of the
                    // new description table.
                    AddDescription(Descriptors.DataBase.GeneralDescriptionEntry.DataBaseName, dbType.ToString(), "");
                    AddDescription(Descriptors.DataBase.GeneralDescriptionEntry.Version, "1", "");
                }

                DbLog(methodLabel, "Exiting method");
            }
            catch (Exception e)
            {
                // Any failure is rethrown as a plain Exception whose message is a fixed code and
                // the file path joined by "|^|", with the original exception as InnerException.
                throw new Exception("ALTERR_SQLITE_004|^|" + filePath, e);
            }
        }

        /// <summary>
        /// Builds a type/method label from the runtime type, so subclasses log under their own
        /// name. The exception overload is used only when e is given.
        /// </summary>
        protected void DbLog(string methodName, string message, Exception e = null)
        {
            if (Logger != null)
            {
                string methodLabel = Logger.GetTypeMethodLabel(this.GetType().ToString(), methodName, null);
                if (null == e)
                {
                    Logger.Trace(methodLabel, message);
                }
                else
                {
                    Logger.Trace(methodLabel, message, e);
                }
            }
        }

        /// <summary>
        /// Needs an open DbConnection. TransactionOpen marks that CommitWriteTransaction and
        /// Dispose have a transaction to commit.
        /// </summary>
        protected void StartWriteTransaction()
        {
            DbTrans = DbConnection.BeginTransaction();

            TransactionOpen = true;

            DbLog(MethodBase.GetCurrentMethod().Name, "Started write transaction");
        }

        /// <summary>
        /// Does nothing unless a transaction was started.
        /// </summary>
        protected void CommitWriteTransaction()
        {
            if (TransactionOpen)
            {
                try
                {
                    // The flag is cleared before Commit, so after a failed commit a later call,
                    // including the one from Dispose, will not try to commit again.
                    TransactionOpen = false;

                    DbTrans.Commit();

                    DbLog(MethodBase.GetCurrentMethod().Name, "Committed write transaction");
                }
                catch (Exception e)
                {
                    // A commit failure is logged and then passed on to the caller.
                    DbLog(MethodBase.GetCurrentMethod().Name, "Cannot commit transaction", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Inserts a new row without checking for an existing property, so adding the same property
        /// twice leaves two rows. Values are bound to the positional ? placeholders in the order
        /// the parameters are added.
        /// </summary>
        public void AddDescription(Descriptors.DataBase.GeneralDescriptionEntry property, string value, string misc)
        {
            using (SQLiteCommand addEntry = new SQLiteCommand(DbConnection))
            {

                addEntry.CommandText = "INSERT INTO [GeneralDescriptions] ([property], [value], [misc]) VALUES(?, ?, ?)";
                addEntry.Parameters.Add(new SQLiteParameter("property", property.ToString()));
                addEntry.Parameters.Add(new SQLiteParameter("value", value));
                addEntry.Parameters.Add(new SQLiteParameter("misc", misc));
                addEntry.ExecuteNonQuery();

                addEntry.Dispose();
            }
        }

        /// <summary>
        /// Returns the value of the first row the reader yields for the property. If no row
        /// matches, it returns an empty string. There is no ORDER BY, so with duplicate rows the
        /// choice is left to SQLite.
        /// </summary>
        public string GetDescription(Descriptors.DataBase.GeneralDescriptionEntry property)
        {
            string queryString = "SELECT property, value, misc FROM GeneralDescriptions WHERE property = @property";

            using (SQLiteCommand query = new SQLiteCommand(DbConnection))
            {
                query.CommandText = queryString;
                query.Parameters.Add(new SQLiteParameter("@property", property.ToString()));

                using (SQLiteDataReader reader = query.ExecuteReader())
                {
                    string to_ret = "";
                    if (reader.Read())
                    {
                        to_ret = (string)reader["value"];
                    }
                    return to_ret;
                }
            }
        }

        #endregion

        #region IDisposable support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so the connection and transaction are not touched from the
        /// finalizer thread.
        /// </summary>
        ~BaseController()
        {
            Dispose(false);
        }

        /// <summary>
        /// The "Disposing..." trace is written on every call, including repeated ones, because it
        /// comes before the disposed check.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            DbLog(MethodBase.GetCurrentMethod().Name, "Disposing...");
            if (disposed) return;

            if (disposing)
            {
                try
                {
                    // The finally block disposes the connection even when the commit throws. The
                    // commit exception still reaches the caller, and in that case disposed is not
                    // set.
                    CommitWriteTransaction();
                }
                finally
                {
                    try
                    {
                        DbConnection.Dispose();
                    }
                    catch (Exception e)
                    {
                        // A failure while disposing the connection is only logged, so Dispose does
                        // not throw for it.
                        DbLog(MethodBase.GetCurrentMethod().Name, "Cannot dispose DB connection", e);
                    }
                }
            }

            disposed = true;
            DbLog(MethodBase.GetCurrentMethod().Name, "Disposed");
        }

        #endregion
    }
}
