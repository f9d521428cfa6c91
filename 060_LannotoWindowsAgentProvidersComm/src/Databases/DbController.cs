/*
 * Opens or creates a SQLite database file, builds its tables from the descriptors for a database
 * type, and keeps name and version metadata as property/value/misc rows in a Generic table.
 * Subclasses call OpenBase first, because it creates the DbConnection that the metadata,
 * transaction and dispose code all use. StartWriteTransaction and CommitWriteTransaction share one
 * DbTrans, and the TransactionOpen flag records whether it is still open. Disposing commits an
 * open transaction before it releases the connection, and log messages go to the console.
 */
using System;
using System.Linq;
using System.IO;
using System.Data.SQLite;
using System.Data.Common;

namespace Lannoto.WindowsAgent.Providers.Common.Databases
{
    public abstract class DbController : IDisposable
    {
        /// <summary>
        /// Set by StartWriteTransaction and cleared by CommitWriteTransaction before it commits, so
        /// a commit that fails is not tried again on dispose.
        /// </summary>
        protected bool TransactionOpen;
        protected string DatabasePath;

        protected DbController(string databasePath)
        {
            this.DatabasePath = databasePath;
            DbLog("ctor Database path: " + databasePath);
        }

        /// <summary>
        /// The transaction begun by StartWriteTransaction; it matters only while TransactionOpen is
        /// true.
        /// </summary>
        protected DbTransaction DbTrans;

        /// <summary>
        /// A non-empty overrideFilePath replaces DatabasePath for this call only; the DatabasePath
        /// field is left unchanged.
        /// </summary>
        protected void OpenBase(bool append, Descriptors.DataBase.DataBaseType dbType, string overrideFilePath = "")
        {
            var dbFilePath = DatabasePath;
            if (!string.IsNullOrEmpty(overrideFilePath))
            {
                dbFilePath = overrideFilePath;
            }

            try
            {
                DbLog("Opening database with append = " + append + "." + (string.IsNullOrEmpty(overrideFilePath) ? "" : " Override file path = " + overrideFilePath));

                bool createdNewFile = false;
                // For a missing file, the directory and an empty file are created and append is
                // forced to false, so the rebuild path below creates Generic and writes the
                // metadata.
                if (!File.Exists(dbFilePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dbFilePath));
                    SQLiteConnection.CreateFile(dbFilePath);

                    append = false;
                    DbLog("Created file");
                    createdNewFile = true;
                }

                DbConnection = new SQLiteConnection(string.Format("Data Source={0};Version=3;", dbFilePath))
                {
                    ParseViaFramework = true
                };
                // The connection is opened here because GetDbMetadata and the table commands below
                // need it open.
                DbConnection.Open();

                int dbVersion = Descriptors.DataBase.GetLatestDatabaseVersion(dbType);

                // if database already existed in older version,
                // force to work in that version
                if (!createdNewFile)
                {
                    // For an existing file, the tables are built for the version stored in
                    // Generic. If that row is missing, GetDbMetadata returns "" and int.Parse
                    // throws, which the catch below wraps.
                    dbVersion = int.Parse(this.GetDbMetadata("Version"));
                }

                foreach (var table in Descriptors.DataBase.TableList(dbType))
                {
                    // recreate table command
                    string[] previousVersionTableDropCommand;
                    // Returns the create commands for this table at dbVersion and, through the out
                    // parameter, the drop commands.
                    var createTableCommands = Descriptors.Table.GetTableCommands(table, dbVersion, out previousVersionTableDropCommand);

                    // if db is, or should be, empty, drop tables
                    // this call is idempotent
                    if (!append)
                    {
                        using (var createTableCommand = new SQLiteCommand(DbConnection))
                        {
                            foreach (string commandText in previousVersionTableDropCommand)
                            {
                                // Empty entries in the command arrays are skipped, so a table can
                                // have no drop step.
                                if (string.IsNullOrEmpty(commandText))
                                    continue;

                                createTableCommand.CommandText = commandText;
                                createTableCommand.ExecuteNonQuery();
                            }
                        }
                    }

                    // create table
                    using (var createTableCommand = new SQLiteCommand(DbConnection))
                    {
                        foreach (var commandText in createTableCommands)
                        {
                            if (string.IsNullOrEmpty(commandText))
                                continue;

                            createTableCommand.CommandText = commandText;
                            createTableCommand.ExecuteNonQuery();
                        }
                    }
                }

                // When appending, Version is overwritten with the latest number for dbType, while
                // the tables above used the dbVersion read from the file. The early return skips
                // the "Exiting method" log.
                if (append)
                {
                    // create Metadata
                    int latestVersionInt = Descriptors.DataBase.GetLatestDatabaseVersion(dbType);
                    AddDbMetadata("Version", latestVersionInt.ToString(), "");
                    return;
                }
                else
                {
                    // When not appending, Generic is dropped and recreated, so all earlier
                    // metadata rows are lost before DatabaseName and Version are written again.
                    using (var command = new SQLiteCommand(DbConnection))
                    {
                        command.CommandText = "DROP TABLE IF EXISTS [Generic]";
                        command.ExecuteNonQuery();

                        command.CommandText = "CREATE TABLE IF NOT EXISTS Generic(property VARCHAR(32), value VARCHAR(32), misc VARCHAR(32))";
                        command.ExecuteNonQuery();

                        command.Dispose();

                        AddDbMetadata("DatabaseName", dbType.ToString(), "");

                        int latestVersionInt = Descriptors.DataBase.GetLatestDatabaseVersion(dbType);
                        AddDbMetadata("Version", latestVersionInt.ToString(), "");

                    }
                }

                DbLog("Exiting method");

            }
            catch (Exception e)
            {
                // Any failure while opening surfaces as one exception naming the file, with the
                // cause kept as its inner exception.
                throw new Exception("Cannot open database: " + dbFilePath, e);
            }
        }


        protected void DbLog(string message, Exception e = null)
        {
            if (e == null)
            {
                Console.WriteLine(message);
            }
            else
            {
                Console.WriteLine($"{message}, Exception: {e}");
            }
        }

        /// <summary>
        /// Joins each parameter's ToString() with ", " and keeps the trailing separator. For
        /// example ("Db", "Open", {1, "a"}) gives "Db.Open(1, a, )" and a null array gives
        /// "Db.Open()". A null element makes ToString throw, and the catch then returns
        /// "(unknown-parameters)".
        /// </summary>
        public string GetTypeMethodLabel(string typeName, string methodName, object[] parameters = null)
        {
            try
            {
                var parametersStr = "";
                if (parameters != null)
                {
                    parametersStr = parameters
                        .Aggregate(parametersStr,
                        (current, param) => (current + param.ToString() + ", "));
                }
                return typeName + "." + methodName + "(" + parametersStr + ")";
            }
            catch
            {
                return typeName + "." + methodName + "(unknown-parameters)";
            }
        }

        /// <summary>
        /// Overwrites DbTrans with a new transaction; DbConnection must already be open.
        /// </summary>
        protected void StartWriteTransaction()
        {
            DbTrans = DbConnection.BeginTransaction();
            TransactionOpen = true;
            DbLog("Started write transaction");
        }

        /// <summary>
        /// Does nothing when no transaction is open. Commit errors are logged and swallowed, so
        /// callers are not told when a commit fails.
        /// </summary>
        protected void CommitWriteTransaction()
        {
            if (!TransactionOpen)
                return;

            try
            {
                TransactionOpen = false;

                DbTrans.Commit();
                DbLog("Committed write transaction");
            }
            catch (Exception e)
            {
                DbLog("Cannot commit transaction", e);
            }
        }

        /// <summary>
        /// Deleting before inserting leaves at most one row per property. The ? placeholders are
        /// positional, so parameters bind in the order they are added, not by their names.
        /// </summary>
        public void AddDbMetadata(string property, string value, string misc = "")
        {
            using (var command = new SQLiteCommand(DbConnection))
            {
                command.CommandText = "DELETE FROM [Generic] where property = ?";
                command.Parameters.Add(new SQLiteParameter("property", property));
                command.ExecuteNonQuery();
                command.Dispose();
            }

            using (var command = new SQLiteCommand(DbConnection))
            {
                command.CommandText = "INSERT INTO [Generic] ([property], [value], [misc]) VALUES(?, ?, ?)";

                command.Parameters.Add(new SQLiteParameter("property", property));
                command.Parameters.Add(new SQLiteParameter("value", value));
                command.Parameters.Add(new SQLiteParameter("misc", misc));
                command.ExecuteNonQuery();
                command.Dispose();
            }
        }

        /// <summary>
        /// Returns "" both when no row matches and when the value is NULL, so callers cannot tell
        /// these cases apart. When several rows match, only the first row read is used.
        /// </summary>
        public string GetDbMetadata(string property)
        {
            var command = "SELECT property, value, misc FROM Generic WHERE property = ?";

            using (SQLiteCommand cmd = new SQLiteCommand(DbConnection))
            {
                cmd.CommandText = command;
                cmd.Parameters.Add(new SQLiteParameter("property", property));

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return "";
                    }

                    object value;
                    value = reader["value"];

                    if (value == null || value == DBNull.Value)
                    {
                        return "";
                    }

                    return (string)value;
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Set once disposal has run, so later calls to Dispose return early (after logging
        /// "Disposing...").
        /// </summary>
        private bool disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so it neither commits nor disposes the connection; it only
        /// marks the object disposed.
        /// </summary>
        ~DbController()
        {
            Dispose(false);
        }

        /// <summary>
        /// Managed cleanup commits first and then disposes the connection. Errors from disposing
        /// are logged and not rethrown.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            DbLog("Disposing...");
            if (disposed)
                return;

            if (disposing)
            {
                CommitWriteTransaction();
                try
                {
                    DbConnection.Dispose();
                }
                catch (Exception e)
                {
                    DbLog("Hidden exception - Cannot dispose DB connection", e);
                }
            }

            disposed = true;
            DbLog("Disposed");
        }

        #endregion

        /// <summary>
        /// Null until OpenBase assigns it, so every method that uses it depends on OpenBase having
        /// run first.
        /// </summary>
        protected SQLiteConnection DbConnection;
    }
}
