/*
 * Builds SQL text for table, index and view definitions by filling the templates in Statements
 * with the given names through string.Format. Names and queries are inserted as given, with no
 * escaping beyond the brackets and backticks that the templates supply. CreateTable and
 * CreateTableIfNotExists build the same column list and differ only in their template.
 */
using Lannoto.Contracts.Data.Database;
using System.Collections.Generic;

namespace Lannoto.Common.Database.SqliteManagement.Helpers
{
	public static class StatementBuilder
	{
		public static string CreateTable(string tableName, IEnumerable<FieldProperty> fields)
		{
			List<string> fieldsList = new List<string>();

			foreach (FieldProperty field in fields)
			{
				// For example, a field Id of type Integer marked primary key, auto-increment and
				// not null gives "[Id] Integer PRIMARY KEY AUTOINCREMENT NOT NULL ".
				string fieldStatement = $"[{field.Name}] {field.FieldType} ";

				if (field.PrimaryKey)
				{
					fieldStatement += "PRIMARY KEY ";
				}

				if (field.AutoIncrement)
				{
					// SQLite accepts AUTOINCREMENT only on an INTEGER PRIMARY KEY column, so this
					// flag needs PrimaryKey on an integer field.
					fieldStatement += "AUTOINCREMENT ";
				}

				fieldStatement += $"{(field.NotNull ? "NOT NULL" : "NULL")} ";

				fieldsList.Add(fieldStatement);
			}

			return string.Format(Statements.CreateTable, tableName, string.Join(", ", fieldsList));
		}

		public static string DropTable(string tableName)
		{
			return string.Format(Statements.DropTable, tableName);
		}

		public static string CreateTableIfNotExists(string tableName, IEnumerable<FieldProperty> fields)
		{
			List<string> fieldsList = new List<string>();

			foreach (FieldProperty field in fields)
			{
				string fieldStatement = $"[{field.Name}] {field.FieldType} ";

				if (field.PrimaryKey)
				{
					fieldStatement += "PRIMARY KEY ";
				}

				if (field.AutoIncrement)
				{
					fieldStatement += "AUTOINCREMENT ";
				}

				fieldStatement += $"{(field.NotNull ? "NOT NULL" : "NULL")} ";

				fieldsList.Add(fieldStatement);
			}

			return string.Format(Statements.CreateTableIfNotExists, tableName, string.Join(", ", fieldsList));
		}

		public static string IndexExists(string indexName)
		{
			return string.Format(Statements.IndexExists, indexName);
		}

		public static string CreateIndex(string indexName, string tableName, FieldProperty field)
		{
			// The index always covers the single column named by the field.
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
