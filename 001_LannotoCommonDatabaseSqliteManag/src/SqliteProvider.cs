using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using Lannoto.Common.Database.Builder;
using Lannoto.Common.Database.Contract.Enums;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Common.Database.Builder.Extensions;
using Lannoto.Contracts.Data.Database;
using Lannoto.Common.Database.SqliteManagement.Helpers;

namespace Lannoto.Common.Database.SqliteManagement
{
	public class SqliteProvider : IDatabase
	{
		public IDatabaseContext GetContext(ConnectionStringDetails connectionStringDetails, bool readOnly = true)
		{  
			// Creates the folder and an empty file first, so opening a context never fails on a
			// missing path.
			SqliteProviderHelpers.CreateDatabase(connectionStringDetails.DataSource);
			return new SqliteDatabaseContext(connectionStringDetails, readOnly);
		}

		public IDbConnection CreateConnection(ConnectionStringDetails connectionStringDetails)
		{
			SqliteProviderHelpers.CreateDatabase(connectionStringDetails.DataSource);

			// Checked after creation, so this throws only when the file could not be created at
			// that path.
			if (!File.Exists(connectionStringDetails.DataSource))
			{
				// The error text is a code and the path joined by "|^|", and callers may split on
				// that separator.
				throw new System.Exception("ALTERR_SQLITEMANAGMENTPROVIDER_001|^|" + connectionStringDetails.DataSource);
			}

			SQLiteConnection db = DbContext(connectionStringDetails);
			// The connection is returned already open; the caller owns it and must dispose it.
			db.Open();
			return db;
		}

		public IQueryBuilder GetCommandBuilder(IDbCommand command)
		{
			return new QueryBuilder(command, DatabaseType.Sqlite);
		}

		private SQLiteConnection DbContext(ConnectionStringDetails connectionStringDetails)
		{
			// The second argument asks the connection to parse the string as-is, so values like a
			// password are not re-escaped.
			return new SQLiteConnection(SqliteProviderHelpers.GetSqliteConnectionString(connectionStringDetails), true);
		}

		/// <summary>
		/// Parse a DataRow. So it makes all conversions nothing to worry about.
		/// </summary>
		public T ParseDataRowMember<T>(DataRow row, string column, bool customEnum = false)
		{
			// check if the column we're looking for even exists and if not, throw an exception
			if (!row.Table.Columns.Contains(column))
			{
				// A missing column is an error here, unlike the extension Parse, which returns the
				// default.
				throw new System.Exception("ALTERR_SQLITEMANAGMENTPROVIDER_002|^|" + column);
			}

			// if the value is non (e.g. null) we'll handle properly
			if (row[column] is DBNull)
			{
				// DBNull maps to default(T), for example 0 for int and null for string.
				return default(T);
			}

			return ParseDataRow.ParseDataRowMember<T>(row, column, customEnum);
		}
	}
}
