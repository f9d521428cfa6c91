using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.Common.Database.Contract.Interface
{
    /// <summary>
    /// One open connection to a database, used to set up its tables.
    /// </summary>
    public interface IDatabaseContext : IDisposable
    {
        bool TableExists(string tableName);

        IEnumerable<string> GetColumnNames(string tableName);

        void AddColumn(string tableName, string columnName, string columnType);

        void CreateTableIfNotExists(string tableName, IEnumerable<FieldProperty> fields);
    }
}
