/*
 * Runs SQLite's built-in integrity check against one database file and turns every problem it
 * reports into an exception. The constructor stores the path and a logger, and each call to
 * SqliteVerification opens and disposes its own connection.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Lannoto.Providers.V6DT.Databases
{
    internal class IntegrityChecker
    {
        ILogProvider logger;
        readonly string databasePath;

        public IntegrityChecker(string databasePath, ILogProvider logProvider = null)
        {
            this.databasePath = databasePath;
            // A null logProvider is replaced by a BlankLogProvider, so the logger field is never
            // null.
            this.logger = logProvider ?? new BlankLogProvider();
        }

        public void SqliteVerification()
        {
            // The path is inserted as is: for example, C:\db\a.db gives "Data
            // Source=C:\db\a.db;Version=3;".
            string connectionString = string.Format(@"Data Source={0};Version=3;", databasePath);

            using (SQLiteConnection dbConn = new SQLiteConnection(connectionString))
            {
                // This makes System.Data.SQLite parse the connection string with the framework's
                // standard connection-string parser.
                dbConn.ParseViaFramework = true;
                dbConn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(dbConn))
                {
                    cmd.CommandText = "PRAGMA integrity_check";
                    // The result rows of the check are read; any row other than "ok" is reported
                    // to the caller as an exception, as are errors from opening the file or running the statement.
                    List<string> problems = new List<string>();
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL cell becomes an empty string, which does not match "ok", so
                            // it is kept as a problem.
                            string row = reader.IsDBNull(0) ? string.Empty : reader.GetValue(0).ToString();
                            if (!string.Equals(row, "ok", System.StringComparison.OrdinalIgnoreCase))
                                problems.Add(row);
                        }
                    }
                    // For example, two failing rows "a" and "b" give a Corrupt error with the
                    // message "a; b".
                    if (problems.Count > 0)
                        throw new SQLiteException(SQLiteErrorCode.Corrupt, string.Join("; ", problems));
                }
            }
        }
    }
}
