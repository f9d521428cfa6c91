using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Common.Database.SqliteManagement.Helpers;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.Common.Database.SqliteManagement
{
    /// <summary>
    /// Opens its connection on construction and keeps it until Dispose. A writable context holds
    /// one transaction from the start. A read-only one runs each statement on its own.
    /// </summary>
    public class SqliteDatabaseContext : IDatabaseContext
    {
        #region Private Fields

        private readonly ConnectionStringDetails connectionStringDetails;
        private readonly string connectionString;
        /// <summary>
        /// Null when read-only, after Commit or after Rollback. Every statement then runs outside a
        /// transaction.
        /// </summary>
        private SQLiteTransaction transaction;
        private SQLiteConnection connection;
        private bool disposed;
        private readonly bool readOnly = true;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SqliteDatabaseContext"/> class.
        /// </summary>
        /// <param name="connectionStringDetails">The connection string details.</param>
        /// <param name="readOnly">The read only.</param>
        public SqliteDatabaseContext(ConnectionStringDetails connectionStringDetails, bool readOnly = true)
        {
            if (connectionStringDetails == null)
            {
                throw new ArgumentNullException(nameof(connectionStringDetails));
            }

            this.connectionStringDetails = connectionStringDetails;
            this.connectionString = SqliteProviderHelpers.GetSqliteConnectionString(this.connectionStringDetails);
            this.readOnly = readOnly;

            // The connection is opened before the transaction begins, because BeginTransaction
            // needs an open connection.
            this.connection = DbContext();
            this.connection.Open();

            // Writes made through a writable context stay pending until Commit. Dispose rolls back
            // whatever was not committed.
            if (!readOnly)
            {
                this.transaction = this.connection.BeginTransaction();
            }
        }


        #endregion

        #region Private Methods

        /// <summary>
        ///     The Db Context.
        /// </summary>
        private SQLiteConnection DbContext()
        {
            // The second argument asks System.Data.SQLite to parse the connection string through
            // the framework's connection string builder.
            return new SQLiteConnection(this.connectionString, true);
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///     Commits the transaction.
        /// </summary>
        public void Commit()
        {
            // Commit is refused for read-only contexts, which never open a transaction.
            if (this.readOnly)
            {
                throw new Exception("ALTERR_SQLITEMANAGEMENTDBCONTEXT_001");
            }
            this.transaction.Commit();
            // Clearing the field means later statements run without a transaction. It also leaves
            // Dispose nothing to roll back.
            this.transaction = null;
        }

        /// <summary>
        /// Rollbacks the transaction.
        /// </summary>
        public void Rollback()
        {
            // Calling this with no open transaction does nothing.
            if (this.transaction != null)
            {
                this.transaction.Rollback();
                this.transaction = null;
            }

        }

        /// <summary>
        ///     Gets the database user version.
        /// </summary>
        public int GetUserVersion()
        {
            var result = this.ExecuteScalar(Statements.GetUserVersion);
            // ExecuteScalar returns an empty string when there is no value, and int.Parse then
            // throws FormatException.
            return int.Parse(result);
        }

        /// <summary>
        ///     Sets the database user version.
        /// </summary>
        /// <param name="userVersion">The user version.</param>
        public void SetUserVersion(int userVersion)
        {
            var sql = string.Format(Statements.SetUserVersion, userVersion);
            this.ExecuteNonQuery(sql);
        }

        /// <summary>
        ///     Creates a table on a database.
        /// </summary>
        /// <param name="tableName">The table name.</param>
        /// <param name="fields">The database fields to be created.</param>
        public void CreateTable(string tableName, IEnumerable<FieldProperty> fields)
        {
            var sql = StatementBuilder.CreateTable(tableName, fields);
            this.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// Drops a table from a database.
        /// </summary>
        /// <param name="tableName">The table name.</param>
        public void DropTable(string tableName)
        {
            var sql = StatementBuilder.DropTable(tableName);
            this.ExecuteNonQuery(sql);
        }

        /// <summary>
        ///     Creates a table on a database if it doesnt exist.
        /// </summary>
        /// <param name="tableName">The table name.</param>
        /// <param name="fields">The database fields to be created.</param>
        public void CreateTableIfNotExists(string tableName, IEnumerable<FieldProperty> fields)
        {
            var sql = StatementBuilder.CreateTableIfNotExists(tableName, fields);
            this.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// Creates an index on a table.
        /// </summary>
        /// <param name="indexName">The name of the index to create.</param>
        /// <param name="tableName">The name of the table.</param>
        /// <param name="property"> The field property.</param>
        public void CreateIndexIfNotExists(string indexName, string tableName, FieldProperty property)
        {
            var indexExistsSql = StatementBuilder.IndexExists(indexName);
            // Checking and creating are two separate statements.
            var finalResult = ExecuteScalar(indexExistsSql);

            // Any result other than exactly "1", including an empty string, leads to creating the
            // index.
            if (finalResult != "1")
            {
                var sql = StatementBuilder.CreateIndex(indexName, tableName, property);
                this.ExecuteNonQuery(sql);
            }
        }

        /// <summary>
        /// Creates a view on a database if it doesnt exist.
        /// </summary>
        /// <param name="viewName">The view name.</param>
        /// <param name="query">The query to create the view with.</param>
        public void CreateViewIfNotExists(string viewName, string query)
        {
            var sql = StatementBuilder.CreateViewIfNotExists(viewName, query);
            ExecuteNonQuery(sql);
        }

        /// <summary>
        /// Drops an existing view.
        /// </summary>
        /// <param name="viewName">The view name to drop.</param>
        public void DropView(string viewName)
        {
            var sql = StatementBuilder.DropView(viewName);
            ExecuteNonQuery(sql);
        }

        /// <summary>
        /// Adds a column on a database.
        /// </summary>
        /// <param name="tableName">The table name.</param>
        /// <param name="columnName">The column name.</param>
        /// <param name="columnType">The column type.</param>
        public void AddColumn(string tableName, string columnName, string columnType)
        {
            var sql = string.Format(Statements.AddColumn, tableName, columnName, columnType);
            this.ExecuteNonQuery(sql);
        }

        /// <summary>
        ///     Gets the column names from a database table.
        /// </summary>
        /// <param name="tableName">The table name.</param>
        public IEnumerable<string> GetColumnNames(string tableName)
        {
            var sql = string.Format(Statements.TableInfo, tableName);

            return this.ExecuteQuery(sql)
                .Rows
                .Cast<DataRow>()
                .Select(row => ParseDataRowMember.Parse<string>(row, "name"))
                .ToList();
        }


        /// <summary>
        ///     Checks if a table exists in a database.
        /// </summary>
        /// <param name="tableName">The table name.</param>
        /// <returns>
        ///     The <see cref="bool" />.
        /// </returns>
        public bool TableExists(string tableName)
        {
            var sql = string.Format(Statements.TableExists, tableName);
            var result = ExecuteScalar(sql);
            // Any non-empty scalar counts as existing, since ExecuteScalar turns a missing value
            // into an empty string.
            return !string.IsNullOrEmpty(result);

        }

        /// <summary>
        ///     Truncates a database table and resets it's identity seed.
        /// </summary>
        /// <param name="tableName">The table name.</param>
        public void TruncateTable(string tableName)
        {
            // Rows are deleted before the reseed statement runs. With a transaction open, a
            // rollback undoes both.
            var removeSql = string.Format(Statements.DeleteAll, tableName);
            this.ExecuteNonQuery(removeSql);

            var reseedSql = string.Format(Statements.DeleteSequence, tableName);
            this.ExecuteNonQuery(reseedSql);
        }


        /// <summary>
        ///     Executes a query against a database.
        /// </summary>
        /// <param name="sql">The sql to execute.</param>
        /// <returns>The query result as <see cref="DataTable" /></returns>
        public DataTable ExecuteQuery(string sql)
        {
            using (var command = SqliteProviderHelpers.InstantiateCommand(this.connection, sql))
            {
                // The command is attached to the open transaction so that Rollback or Dispose can
                // undo it.
                if (this.transaction != null) command.Transaction = transaction;
                return SqliteProviderHelpers.ReadIntoTable(command);
            }
        }

        /// <summary>
        ///     Executes a non query and returns the identity on insert.
        /// </summary>
        /// <param name="sql">The sql to execute.</param>
        /// <param name="tableName">The table name.</param>
        /// <returns>The identity.</returns>
        public int ExecuteCommand(string sql, string tableName)
        {
            using (var command = SqliteProviderHelpers.InstantiateCommand(this.connection, sql))
            {
                if (this.transaction != null) command.Transaction = transaction;
                command.ExecuteNonQuery();
            }

            // The row id is read on the same connection and transaction right after the insert, so
            // it refers to that insert.
            using (var command = SqliteProviderHelpers.InstantiateCommand(this.connection, SqliteProviderHelpers.GetTableLastInsertRowId(tableName)))
            {
                if (this.transaction != null) command.Transaction = transaction;
                // int.Parse throws OverflowException for row ids above Int32.MaxValue. It throws
                // FormatException when the scalar is empty.
                return int.Parse(command.ExecuteScalar().ToString());
            }

        }

        /// <summary>
        ///     Executes a non query.
        /// </summary>
        /// <param name="sql">The sql to execute.</param>
        /// <returns>The number of rows affected.</returns>
        public int ExecuteNonQuery(string sql)
        {
            using (var command = SqliteProviderHelpers.InstantiateCommand(this.connection, sql))
            {
                if (this.transaction != null) command.Transaction = transaction;
                return command.ExecuteNonQuery();
            }

        }

        /// <summary>
        /// Executes the parameterized non query.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns>
        /// the number of affected rows
        /// </returns>
        public int ExecuteParameterizedNonQuery(string sql, params object[] parameters)
        {
            using (var command = SqliteProviderHelpers.InstantiateCommand(this.connection, sql))
            {
                if (this.transaction != null) command.Transaction = transaction;
                return SqliteProviderHelpers.ExecuteWithParameters(command, parameters);
            }
        }

        /// <summary>
        ///     Executes an arbitary scalar sql statement.
        /// </summary>
        /// <param name="sql">The sql to execute.</param>
        /// <returns>The scalar result.</returns>
        public string ExecuteScalar(string sql)
        {
            using (var command = SqliteProviderHelpers.InstantiateCommand(this.connection, sql))
            {
                if (this.transaction != null) command.Transaction = transaction;
                var result = command.ExecuteScalar();
                // A null result (no row) becomes an empty string. DBNull also converts to an empty
                // string through ToString.
                return (result ?? "").ToString();
            }
        }

        #endregion

        #region Disposer 

        /// <summary>
        ///     The destructor.
        /// </summary>
        ~SqliteDatabaseContext()
        {
            this.Dispose(false);
        }


        /// <summary>
        ///     Disposes the database instance.
        /// </summary>
        /// <param name="disposing">Whether or not to dispose.</param>
        public virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing once disposal has run.
            if (this.disposed) return;

            // From the finalizer, disposing is false, so the transaction and connection are left
            // alone, because they may already be finalized.
            if (disposing)
            {
                if (this.transaction != null)
                {
                    // Uncommitted work is rolled back before the connection closes.
                    this.transaction.Rollback();
                }

                this.connection.Dispose();
                this.connection = null;
            }

            this.disposed = true;
        }


        /// <summary>
        ///     Disposes the database.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // The finalizer is skipped because the resources are already released.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
