/*
 * A disposable database session that ends with Commit or Rollback. It reads and sets an integer
 * user version, creates and drops tables, indexes and views, adds and lists columns, lists primary
 * keys, checks table existence, truncates tables, and runs SQL through commands, queries, readers
 * and scalar calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.Contracts.Interfaces.Database
{
    public interface IDatabaseContext : IDisposable
    {
        void Commit();
        void Rollback();

        int GetUserVersion();
        void SetUserVersion(int userVersion);

        void CreateTable(string tableName, IEnumerable<FieldProperty> fields);
        void DropTable(string tableName);
        void CreateTableIfNotExists(string tableName, IEnumerable<FieldProperty> fields);
        void CreateIndexIfNotExists(string indexName, string tableName, FieldProperty property);
        void CreateViewIfNotExists(string viewName, string query);
        void DropView(string viewName);

        void AddColumn(string tableName, string columnName, string columnType);
        /// <summary>
        /// This overload also supplies a default value for the new column.
        /// </summary>
        void AddColumn(string tableName, string columnName, string columnType, object defaultValue);
        IEnumerable<string> GetColumnNames(string tableName);
        IEnumerable<string> GetPrimarayKeys(string tableName);
        bool TableExists(string tableName);
        void TruncateTable(string tableName);

        IDbCommand CreateCommand();
        DataTable ExecuteQuery(string sql);
        DbDataReader ExecuteReader(string sql);
        int ExecuteCommand(string sql, string tableName);
        int ExecuteNonQuery(string sql);
        /// <summary>
        /// Parameter values are passed as a params object array after the SQL string.
        /// </summary>
        int ExecuteParameterizedNonQuery(string sql, params object[] parameters);
        string ExecuteScalar(string sql);
        ITraceSource Tracer { get; }
    }
}
