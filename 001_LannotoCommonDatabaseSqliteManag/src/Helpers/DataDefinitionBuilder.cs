/*
 * Brings a SQLite database in line with a schema type. Each nested type of the schema gives a
 * table name and a field list through static fields named TableName and Fields, which are read by
 * reflection. A missing table is created whole. An existing table only gains columns for fields
 * whose names are absent, compared ignoring case. Columns are never dropped or altered.
 */
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Contracts.Data.Database;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;

namespace Lannoto.Common.Database.SqliteManagement.Helpers
{
	public static class DataDefinitionBuilder
	{
		/// <summary>
		///  Build the schema by initiating the tables and all fields from the schema
		/// </summary>
		/// <param name="schema">The schema to Setup</param>
		public static void SetupSchema(IDatabase database, ConnectionStringDetails connectionStringDetails, Type schema)
		{
			SQLiteFunction.RegisterFunction(typeof(SQLiteCaseInsensitiveCollation));

			using (IDatabaseContext db = database.GetContext(connectionStringDetails))
			{
				foreach (Type type in schema.GetNestedTypes())
				{
					// If a nested type lacks a static TableName or Fields field, GetField returns
					// null and this line throws.
					string tableName = (string)type.GetField("TableName").GetValue(null);
					IEnumerable<FieldProperty> fields = (IEnumerable<FieldProperty>)type.GetField("Fields").GetValue(null);

					// tables creation
					if (db.TableExists(tableName))
					{
						List<string> exstingFileds = db.GetColumnNames(tableName).ToList();

						foreach (FieldProperty field in fields)
						{
							if (!exstingFileds.Any(x => x.Equals(field.Name, StringComparison.OrdinalIgnoreCase)))
							{
								// The column type is the DataType member name in upper case; for
								// example, a member named Text gives TEXT.
								db.AddColumn(tableName, field.Name, Enum.GetName(typeof(DataType), field.FieldType).ToUpper());
							}
						}
					}
					else
					{
						db.CreateTableIfNotExists(tableName, fields);
					}
				}
			}
		}
	}
}
