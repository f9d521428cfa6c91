/*
 * Builds SQLite schema statements by filling the format strings in Statements with table, index
 * and view names and with column definitions made from FieldProperty values. CreateTable and
 * CreateTableIfNotExists turn each field into a "[Name] Type" definition with key, AUTOINCREMENT
 * and NULL or NOT NULL keywords, then join the definitions with commas; the other methods only
 * substitute names or query text.
 */
using System.Collections.Generic;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.Providers.SqliteManagement.Helpers
{
	public static class StatementBuilder
	{
		public static string CreateTable(string tableName, IEnumerable<FieldProperty> fields)
		{
			var statements = new List<string>();

			foreach (var field in fields)
			{
				// Each definition ends in a space, e.g. "[Id] INTEGER PRIMARY KEY AUTOINCREMENT
				// NOT NULL " with one trailing space.
				var statement = $"[{field.Name}] {field.FieldType} ";

				// Every key field gets its own inline PRIMARY KEY here, unlike the table-level
				// clause of CreateTableIfNotExists.
				if (field.PrimaryKey) { statement += "PRIMARY KEY "; }
				if (field.AutoIncrement) { statement += "AUTOINCREMENT "; }
				statement += field.NotNull ? ("NOT NULL") : ("NULL");
				statement += " ";

				statements.Add(statement);
			}

			return string.Format(Statements.CreateTable, tableName, StringUtilities.Join(", ", statements));
		}

		public static string DropTable(string tableName)
		{
			return string.Format(Statements.DropTable, tableName);
		}

		/// <summary>
		/// Key fields without AUTOINCREMENT go into one table-level clause, so several of them form a composite key, e.g.
		/// "PRIMARY KEY (A,B)".
		/// </summary>
		public static string CreateTableIfNotExists(string tableName, IEnumerable<FieldProperty> fields)
		{
			var statements = new List<string>();
			var primaryKeys = new List<string>();

			foreach (var field in fields)
			{
				var statement = $"[{field.Name}] {field.FieldType} ";

				if (field.PrimaryKey && !field.AutoIncrement) { primaryKeys.Add(field.Name); }
				// An AUTOINCREMENT key keeps PRIMARY KEY inline, the only place SQLite accepts
				// AUTOINCREMENT, and is left out of the table-level key list.
				if (field.AutoIncrement) { statement += field.PrimaryKey ? "PRIMARY KEY AUTOINCREMENT " : "AUTOINCREMENT "; }
				statement += field.NotNull ? ("NOT NULL") : ("NULL");
				statement += " ";

				statements.Add(statement);
			}


			if (primaryKeys.Count > 0)
			{
				statements.Add("PRIMARY KEY (" + string.Join(",", primaryKeys) + ")");
			}

			return string.Format(Statements.CreateTableIfNotExists, tableName, StringUtilities.Join(", ", statements));
		}

		public static string IndexExists(string indexName)
		{
			return string.Format(Statements.IndexExists, indexName);
		}

		public static string CreateIndex(string indexName, string tableName, FieldProperty field)
		{
			return string.Format(Statements.CreateIndex, indexName, tableName, field.Name);
		}

		public static string CreateViewIfNotExists(string viewName, string query)
		{
			return string.Format(Statements.CreateViewIfNotExists, viewName, query);
		}

		public static string DropView(string viewName)
		{
			return string.Format(Statements.DropView, viewName);
		}
	}
}
