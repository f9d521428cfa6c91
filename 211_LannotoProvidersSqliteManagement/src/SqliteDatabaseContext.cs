/*
 * Gives SQLite access in which each context holds a process-wide reader-writer lock for its data
 * source from construction until Dispose. Read-only contexts share a read lock, and read/write
 * contexts take the write lock alone and open a transaction. Every execute helper attaches the
 * current transaction, if there is one, so all work joins it until Commit or Rollback clears it.
 * Dispose releases the transaction, the connection and then the lock. Because ReaderWriterLockSlim
 * is thread-affine, Dispose must run on the thread that built the context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.SqliteManagement.Extensions;
using Lannoto.Providers.SqliteManagement.Helpers;

namespace Lannoto.Providers.SqliteManagement
{
    public class SqliteDatabaseContext : IDatabaseContext
    {
        /// <summary>
        /// One lock per data source, shared by every context in the process; OrdinalIgnoreCase
        /// makes "A.db" and "a.db" share one lock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ReaderWriterLockSlim> databaseReaderWriterLocks =
            new ConcurrentDictionary<string, ReaderWriterLockSlim>(StringComparer.OrdinalIgnoreCase);
        private readonly ConnectionStringDetails connectionStringDetails;
        private readonly string connectionString;
        /// <summary>
        /// Null for read-only contexts and after Commit or Rollback; commands then run without a
        /// transaction.
        /// </summary>
        private SQLiteTransaction transaction;
        private SQLiteConnection connection;
        private readonly bool readonlyMode;
        /// <summary>
        /// Cleared once the lock is released, or by the finalizer, so Dispose exits the lock at
        /// most once.
        /// </summary>
        private ReaderWriterLockSlim resolvedLock;
        public ITraceSource Tracer { get; private set; }

        /// <summary>
        ///     Opens a connection holding the database lock until disposed.
        ///     Read/write connections begin a transaction that is finished with Commit or Rollback.
        /// </summary>
        public SqliteDatabaseContext(ConnectionStringDetails connectionStringDetails, ITraceSource traceSource, bool readonlyMode)
        {
            // Parameters validation
            this.connectionStringDetails = connectionStringDetails ?? throw new ArgumentNullException(nameof(connectionStringDetails));
            this.Tracer = traceSource ?? throw new ArgumentNullException(nameof(traceSource));
            this.readonlyMode = readonlyMode;

            // Get the connection string based on the database connection details
            this.connectionString = SqliteProviderHelpers.GetSqliteConnectionString(connectionStringDetails, readonlyMode);

            // Attach a readerwriterlock to this dataSource if not already present
            ReaderWriterLockSlim createdRWLock = null;
            // GetOrAdd can run the factory on several racing threads but stores only one value;
            // createdRWLock captures this call's own result so a losing lock can be found.
            this.resolvedLock = databaseReaderWriterLocks.GetOrAdd(connectionStringDetails.DataSource, _ =>
            {
                createdRWLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
                return createdRWLock;
            });
            // createdRWLock stays null when the key already existed; it is non-null but different
            // only when another thread stored its lock first.
            if (createdRWLock != null && !ReferenceEquals(resolvedLock, createdRWLock))
            {
                // We created a lock but it wasn't needed, discard it.
                try
                {
                    createdRWLock.Dispose();
                }
                catch (Exception ex)
                {
                    this.Tracer.Debug("Failed to dispose ReaderWriterLock", ex);
                }
            }


            // Lock this dataSource for this connection until it is closed
            if (readonlyMode ? !resolvedLock.TryEnterReadLock(TimeSpan.FromMinutes(10)) : !resolvedLock.TryEnterWriteLock(TimeSpan.FromMinutes(10)))
            {
                // We timed out waiting for the lock on the database
                this.Tracer.Error("Timed out waiting on acquiring database lock",
                    new Dictionary<string, object>
                    {
                        { "Database data source", connectionStringDetails.DataSource },
                        { "Database readonly", readonlyMode },
                    });
                // No lock was taken, so nothing is released before throwing.
                throw new InvalidOperationException("Timed out waiting for database lock");
            }

            // Create the connection
            this.connection = this.DbContext();

            // Open up the context. If opening fails no caller gets the context to dispose, and the
            // finalizer runs on another thread, which cannot release this thread's lock: release it
            // here.
            try
            {
                this.connection.Open();
            }
            catch
            {
                // Dispose closes the connection and exits the lock taken above, still on this
                // thread.
                this.Dispose();
                throw;
            }
            // Only traces the event; the transaction field is left as it is.
            this.connection.RollBack += (o, e) =>
            {
                this.Tracer.Info("Database rollback called");
            };

            // Begin a transaction
            if (!readonlyMode)
            {
                // Every later command from this context joins this transaction until Commit or
                // Rollback; disposing without either leaves the work uncommitted.
                this.transaction = connection.BeginTransaction();
            }
        }

        private SQLiteConnection DbContext()
        {
            // ParseViaFramework makes the connection string be parsed by the .NET
            // connection-string rules.
            var oConn = new SQLiteConnection(this.connectionString) { ParseViaFramework = true };
            // A column declared Int holds text keys too: it is read as text, not cut to a number.
            oConn.AddTypeMapping("Int", DbType.String, false);
            // The password is set before Open so it applies when the database is opened; a null or
            // empty password sets none.
            if (!string.IsNullOrEmpty(this.connectionStringDetails.Password))
            {
                oConn.SetPassword(this.connectionStringDetails.Password);
            }

            return oConn;
        }

        /// <summary>
        ///     Commit the write transaction
        /// </summary>
        public void Commit()
        {
            // A read-only context throws here rather than ignoring the call.
            if (readonlyMode)
            {
                throw new Exception("ALTERR_SQLITEMANAGEMENTDBCONTEXT_001");
            }
            // A second Commit finds the field null and does nothing; commands after a commit run
            // outside any transaction.
            this.transaction?.Commit();
            this.transaction = null;
        }

        /// <summary>
        ///     Rollback the write transaction
        /// </summary>
        public void Rollback()
        {
            // Roll back the transaction
            if (this.transaction != null)
            {
                // Does nothing for read-only contexts or after an earlier Commit or Rollback.
                this.transaction.Rollback();
                this.transaction = null;
            }
        }

        /// <summary>
        /// Creates a SQL Command with the context already assigned to it
        /// </summary>
        public IDbCommand CreateCommand()
        {
            // The caller owns and must dispose the returned command.
            var cmd = this.connection.CreateCommand();
            if (this.transaction != null)
            {
                cmd.Transaction = this.transaction;
            }
            return cmd;
        }

        public int GetUserVersion()
        {
            // ExecuteScalar turns a null result into "", and int.Parse of "" throws
            // FormatException.
            return int.Parse(this.ExecuteScalar(Statements.GetUserVersion));
        }

        public void SetUserVersion(int userVersion)
        {
            // The int is formatted straight into the SQL text.
            this.ExecuteNonQuery(string.Format(Statements.SetUserVersion, userVersion));
        }

        public void CreateTable(string tableName, IEnumerable<FieldProperty> fields)
        {
            var sql = StatementBuilder.CreateTable(tableName, fields);
            this.ExecuteNonQuery(sql);
        }

        public void DropTable(string tableName)
        {
            var sql = StatementBuilder.DropTable(tableName);
            this.ExecuteNonQuery(sql);
        }

        public void CreateTableIfNotExists(string tableName, IEnumerable<FieldProperty> fields)
        {
            var sql = StatementBuilder.CreateTableIfNotExists(tableName, fields);
            this.ExecuteNonQuery(sql);
        }

        public void CreateIndexIfNotExists(string indexName, string tableName, FieldProperty property)
        {
            var query = StatementBuilder.IndexExists(indexName);
            // Any result other than "1", including "" when nothing is returned, leads to creating
            // the index.
            var exists = this.ExecuteScalar(query);
            if (exists != "1")
            {
                var sql = StatementBuilder.CreateIndex(indexName, tableName, property);
                this.ExecuteNonQuery(sql);
            }
        }

        public void CreateViewIfNotExists(string viewName, string query)
        {
            var sql = StatementBuilder.CreateViewIfNotExists(viewName, query);
            this.ExecuteNonQuery(sql);
        }

        public void DropView(string viewName)
        {
            var sql = StatementBuilder.DropView(viewName);
            this.ExecuteNonQuery(sql);
        }

        public void AddColumn(string tableName, string columnName, string columnType)
        {
            // Table, column and type are inserted verbatim into the SQL text.
            var sql = string.Format(Statements.AddColumn, tableName, columnName, columnType);
            ExecuteNonQuery(sql);
        }

        public void AddColumn(string tableName, string columnName, string columnType, object defaultValue)
        {
            // defaultValue goes into the SQL through its string formatting, so the caller supplies
            // any quoting.
            var sql = string.Format(Statements.AddColumnDefault, tableName, columnName, columnType, defaultValue);
            ExecuteNonQuery(sql);
        }

        public IEnumerable<string> GetColumnNames(string tableName)
        {
            var sql = string.Format(Statements.TableInfo, tableName);
            // ToList reads every row before returning, so the result does not depend on the
            // DataTable afterward.
            return this.ExecuteQuery(sql).Rows.Cast<DataRow>()
                .Select(row => row.Parse<string>("name")).ToList();
        }

        public IEnumerable<string> GetPrimarayKeys(string tableName)
        {
            var sql = string.Format(Statements.TableInfo, tableName);
            // Keeps only rows whose "pk" value parses as true, then takes their "name".
            return this.ExecuteQuery(sql).Rows.Cast<DataRow>()
                .Where(row => row.Parse<bool>("pk"))
                .Select(row => row.Parse<string>("name")).ToList();
        }

        public bool TableExists(string tableName)
        {
            // The table counts as existing when the scalar result is non-empty; a null result
            // becomes "" and means false.
            return !string.IsNullOrEmpty(ExecuteScalar(string.Format(Statements.TableExists, tableName)));
        }

        public void TruncateTable(string tableName)
        {
            // Rows are deleted first, then DeleteSequence runs for the same table; both join the
            // current transaction, if any.
            ExecuteNonQuery(string.Format(Statements.DeleteAll, tableName));
            ExecuteNonQuery(string.Format(Statements.DeleteSequence, tableName));
        }

        public DataTable ExecuteQuery(string sql)
        {
            DataTable ret;
            // ReadIntoTable loads all rows into memory before the command is disposed.
            using (var cmd = this.connection.InstantiateCommand(sql))
            {
                if (this.transaction != null)
                {
                    cmd.Transaction = this.transaction;
                }
                ret = cmd.ReadIntoTable();
            }
            return ret;
        }

        public DbDataReader ExecuteReader(string sql)
        {
            // The returned reader uses this connection, so the caller must dispose it before this
            // context is disposed.
            using (SQLiteCommand cmd = this.connection.InstantiateCommand(sql))
            {
                if (this.transaction != null)
                {
                    cmd.Transaction = this.transaction;
                }
                return cmd.ExecuteReader();
            }
        }

        public int ExecuteCommand(string sql, string tableName)
        {
            int lastInsertId;
            using (var cmd = this.connection.InstantiateCommand(sql))
            {
                if (this.transaction != null)
                {
                    cmd.Transaction = this.transaction;
                }
                // The statement and the row-id query share the transaction, so the second sees the
                // first's insert; an insert given rowid 42 returns 42.
                cmd.ExecuteNonQuery();
            }

            // The row-id query comes from GetTableLastInsertRowId for tableName, and its result is
            // parsed as an int.
            using (var lastInsertRowIdQuery = this.connection.InstantiateCommand(SqliteProviderHelpers.GetTableLastInsertRowId(tableName)))
            {
                if (this.transaction != null)
                {
                    lastInsertRowIdQuery.Transaction = this.transaction;
                }
                lastInsertId = int.Parse(lastInsertRowIdQuery.ExecuteScalar().ToString());
            }

            return lastInsertId;
        }

        public int ExecuteNonQuery(string sql)
        {
            using (var cmd = this.connection.InstantiateCommand(sql))
            {
                if (this.transaction != null)
                {
                    cmd.Transaction = this.transaction;
                }

                // Returns the count reported by ExecuteNonQuery for this statement.
                return cmd.ExecuteNonQuery();
            }
        }

        public int ExecuteParameterizedNonQuery(string sql, params object[] parameters)
        {
            using (var cmd = this.connection.InstantiateCommand(sql))
            {
                if (this.transaction != null)
                {
                    cmd.Transaction = this.transaction;
                }
                // The parameters array is handed unchanged to ExecuteWithParameters, whose result
                // is returned.
                return cmd.ExecuteWithParameters(parameters);
            }
        }

        public string ExecuteScalar(string sql)
        {
            using (var cmd = this.connection.InstantiateCommand(sql))
            {
                if (this.transaction != null)
                {
                    cmd.Transaction = this.transaction;
                }

                // A null result becomes "", and DBNull also gives "" through ToString; a value
                // such as 7 comes back as "7".
                return (cmd.ExecuteScalar() ?? "").ToString();
            }
        }

        /// <summary>
        ///     Dispose database connection
        /// </summary>
        ~SqliteDatabaseContext()
        {
            // The finalizer runs on another thread than the one that took the lock, which cannot exit
            // it: only the connection is released here.
            this.resolvedLock = null;
            // With resolvedLock already null, Dispose disposes only the transaction and
            // connection.
            this.Dispose();
        }

        /// <summary>
        ///     Dispose instance of database
        /// </summary>
        public void Dispose()
        {
            // The transaction goes first, then the connection and last the lock, so no other
            // context gets the lock while this connection is still open.
            if (this.transaction != null)
            {
                this.transaction.Dispose();
                this.transaction = null;
            }

            if (this.connection != null)
            {
                this.connection.Dispose();
                this.connection = null;
            }

            // Release the database lock
            if (this.resolvedLock != null)
            {
                if (readonlyMode)
                {
                    this.resolvedLock.ExitReadLock();
                }
                else
                {
                    this.resolvedLock.ExitWriteLock();
                }
                this.resolvedLock = null;
            }

            // After an explicit Dispose, the finalizer will not run again.
            GC.SuppressFinalize(this);
        }
    }
}
