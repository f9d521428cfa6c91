/*
 * Reads and writes the key/value rows of the global configuration table, building each SQL
 * statement with the database's query builder and running it on a command created by the
 * repository context. The readers turn rows into Global objects through Map, or read the single
 * value column and convert it to a bool (from "0" or "1") or to a DateTime (from a fixed pattern).
 * Each Set overload first loads the whole table with Get() to choose between an UPDATE filtered by
 * key and an INSERT, so every write also costs a full table read. Failures are thrown as plain
 * Exceptions whose message is an error code followed by "|^|"-separated values.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace Lannoto.Providers.Config.Repositories
{
	public class Globals : Repository<Contracts.Data.Config.Global>, IGlobals, IGlobalsRead
	{
		/// <summary>
		/// Supplies the query builders and the row parsing; commands and the tracer come from the
		/// base class's Context instead.
		/// </summary>
		private readonly IDatabase database;

		public Globals(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(context, repositoryProvider)
		{
			// Rejected here because every query method dereferences it; context and
			// repositoryProvider are handed to the base constructor unchecked.
			if (database == null) throw new ArgumentNullException("database");
			this.database = database;
		}

		/// <summary>
		/// Fills an existing Global from the current reader row, finding the key and value columns
		/// by their schema names, so any query that feeds it must select both columns.
		/// </summary>
		protected override void Map(IDataRecord record, Contracts.Data.Config.Global global)
		{
			global.Key = this.database.ParseDataRowMember<System.String>(record[Schema.Global.Key.Name], false);
			global.Value = this.database.ParseDataRowMember<System.String>(record[Schema.Global.Value.Name], false);
		}

		/// <summary>
		/// Returns one Global per row in table order, or an empty list when the table has no rows;
		/// the Set overloads use it for their existence checks.
		/// </summary>
		public List<Contracts.Data.Config.Global> Get()
		{
			List<Contracts.Data.Config.Global> globals = new List<Contracts.Data.Config.Global>();

			var builder = this.database.GetQueryBuilder();
			builder.QueryType = QueryType.Select;
			builder.SelectAllColumns();
			builder.SelectFromTable(Schema.Global.TableName);
			string query = builder.BuildQuery("Get");
			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				using (IDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						Contracts.Data.Config.Global global = new Contracts.Data.Config.Global();
						this.Map(reader, global);
						globals.Add(global);
					}
				}
			}
			return globals;
		}

		public Contracts.Data.Config.Global Get(string name)
		{
			Contracts.Data.Config.Global global = new Contracts.Data.Config.Global();

			var builder = this.database.GetQueryBuilder();
			builder.QueryType = QueryType.Select;
			builder.SelectAllColumns();
			builder.SelectFromTable(Schema.Global.TableName);
			builder.AddWhere(Schema.Global.Key.Name, Comparison.Equals, name, ComparisonMode.SqliteDefault);
			string query = builder.BuildQuery("Get");
			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				using (IDataReader reader = command.ExecuteReader())
				{
					// If several rows share the key, each one overwrites the same object, so the
					// last row read is the one returned.
					while (reader.Read())
					{
						this.Map(reader, global);
					}
				}
			}
			// A row whose value is null or empty is reported as absent; the Set overloads look for
			// the key in the whole list, so they update such a row.
			if (!string.IsNullOrEmpty(global.Value))
			{
				return global;
			}
			return null;
		}

		/// <summary>
		/// Returns false when no row matches, because ExecuteScalar then yields null.
		/// </summary>
		public bool GetState(string name)
		{
			bool result = false;

			var builder = this.database.GetQueryBuilder();
			builder.QueryType = QueryType.Select;
			builder.SelectColumn(Schema.Global.Value.Name);
			builder.SelectFromTable(Schema.Global.TableName);
			builder.AddWhere(Schema.Global.Key.Name, Comparison.Equals, name, ComparisonMode.SqliteDefault);
			string query = builder.BuildQuery("GetState");
			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				object value = command.ExecuteScalar();
				if (value != null)
				{
					// Only the text "0" or "1" is accepted; a database NULL arrives as DBNull,
					// whose text is empty, so it throws here instead of reading as false.
					if (!value.ToString().Equals("0") && !value.ToString().Equals("1"))
					{
						throw new Exception("ALTERR_CONFIGREPOS_039|^|" + ((value != null) ? value.ToString() : null));
					}
					// The text is converted to a short and then to bool, so "1" gives 1 and then
					// true, and "0" gives false.
					result = Convert.ToBoolean(Convert.ToInt16(value));
				}
			}
			return result;
		}

		/// <summary>
		/// Returns null when no row matches; a value that is present but does not parse is an
		/// error, not null.
		/// </summary>
		public DateTime? GetDate(string name)
		{
			DateTime? result = null;
			var builder = this.database.GetQueryBuilder();
			builder.QueryType = QueryType.Select;
			builder.SelectColumn(Schema.Global.Value.Name);
			builder.SelectFromTable(Schema.Global.TableName);
			builder.AddWhere(Schema.Global.Key.Name, Comparison.Equals, name, ComparisonMode.SqliteDefault);
			string query = builder.BuildQuery("GetDate");
			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				object value = command.ExecuteScalar();
				if (value != null)
				{
					try
					{
						// The pattern separates hours, minutes and seconds with hyphens, not
						// colons, and must match exactly what MapGlobalDateValues writes.
						result = new DateTime?(DateTime.ParseExact(value.ToString(), "yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture));
					}
					catch
					{
						// Any parse failure, including the empty text of a database NULL, is
						// rewrapped with the raw value in the message, and the original exception
						// is dropped.
						throw new Exception("ALTERR_CONFIGREPOS_092|^|" + ((value != null) ? value.ToString() : null));
					}
				}
			}
			return result;
		}

		public void Set(Contracts.Data.Config.Global value)
		{
			// Uses C# string equality, which is ordinal and case-sensitive, over every row, while
			// the UPDATE filter relies on the builder's SQLite comparison.
			bool exists = this.Get().Exists(x => x.Key == value.Key);
			var builder = this.database.GetQueryBuilder();
			builder.QueryType = (exists ? QueryType.Update : QueryType.Insert);
			builder.SelectFromTable(Schema.Global.TableName);
			if (!exists)
			{
				this.Context.Tracer.Debug("Global value must be inserted", this, "Set");
				builder.Inserts = MapGlobalValues(value);
			}
			else
			{
				this.Context.Tracer.Debug("Global value must be updated", this, "Set");
				builder.Updates = MapGlobalValues(value);
				// The UPDATE sets both columns, writing the key back to the same value, and the
				// WHERE clause keeps it to rows with that key.
				builder.AddWhere(Schema.Global.Key.Name, Comparison.Equals, value.Key, ComparisonMode.SqliteDefault);
			}
			string query = builder.BuildQuery("Set");
			bool succeeded;
			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				// An exception thrown by ExecuteNonQuery propagates out of this method, so the
				// trace lines below are not written in that case.
				var res = command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture);
				int rowsAffected;
				succeeded = int.TryParse(res, out rowsAffected);
			}
			if (succeeded)
			{
				this.Context.Tracer.Debug(string.Format("Global Key: {0} has been set to: {1}", value.Key, value.Value), this, "Set");
				return;
			}
			this.Context.Tracer.Debug(string.Format("Failed to set Global Key: {0} to: {1} - Command Failed", value.Key, value.Value), this, "Set");
			throw new Exception("ALTERR_CONFIGREPOS_040|^|" + value.Key + "|^|" + value.Value);
		}

		public void Set(string name, bool state)
		{
			// Only Key is used from this object, for the existence check; the value actually
			// written comes from MapGlobalStateValues.
			var global = new Contracts.Data.Config.Global
							   {
								   Key = name,
								   Value = state.ToString()
							   };
			bool exists = this.Get().Exists(x => x.Key == global.Key);
			var builder = this.database.GetQueryBuilder();
			builder.QueryType = (exists ? QueryType.Update : QueryType.Insert);
			builder.SelectFromTable(Schema.Global.TableName);
			if (!exists)
			{
				this.Context.Tracer.Debug("Global state value must be inserted", this, "Set");
				// The stored value is a boxed bool, and how it becomes column text is left to the
				// query builder, so GetState reading it back depends on that becoming "0" or "1".
				builder.Inserts = MapGlobalStateValues(name, state);
			}
			else
			{
				this.Context.Tracer.Debug("Global state value must be updated", this, "Set");
				builder.Updates = MapGlobalStateValues(name, state);
				builder.AddWhere(Schema.Global.Key.Name, Comparison.Equals, name, ComparisonMode.SqliteDefault);
			}
			string query = builder.BuildQuery("Set");
			bool succeeded;
			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				var res = command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture);
				int rowsAffected;
				succeeded = int.TryParse(res, out rowsAffected);
			}
			if (succeeded)
			{
				this.Context.Tracer.Debug(string.Format("Global: {0} has been set to: {1}", name, state), this, "Set");
				return;
			}
			this.Context.Tracer.Debug(string.Format("Failed to set Global: {0} to: {1} - Command Failed", name, state), this, "Set");
			throw new Exception("ALTERR_CONFIGREPOS_041|^|" + name + "|^|" + state.ToString());
		}

		public void Set(string name, DateTime date)
		{
			// This string uses the current culture, but only Key is read from the object; the
			// persisted text comes from MapGlobalDateValues.
			var global = new Contracts.Data.Config.Global
							   {
								   Key = name,
								   Value = date.ToString("yyyy-MM-dd HH-mm-ss")
							   };
			bool exists = this.Get().Exists(x => x.Key == global.Key);
			var builder = this.database.GetQueryBuilder();
			builder.QueryType = (exists ? QueryType.Update : QueryType.Insert);
			builder.SelectFromTable(Schema.Global.TableName);
			if (!exists)
			{
				this.Context.Tracer.Debug("Global Date value must be inserted", this, "Set");
				// Fractions of a second and the DateTime kind are not stored, so GetDate returns
				// whole seconds with an unspecified kind.
				builder.Inserts = MapGlobalDateValues(name, date);
			}
			else
			{
				this.Context.Tracer.Debug("Global Date value must be updated", this, "Set");
				builder.Updates = MapGlobalDateValues(name, date);
				builder.AddWhere(Schema.Global.Key.Name, Comparison.Equals, name, ComparisonMode.SqliteDefault);
			}
			string query = builder.BuildQuery("Set");
			bool succeeded;
			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				var res = command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture);
				int rowsAffected;
				succeeded = int.TryParse(res, out rowsAffected);
			}
			if (succeeded)
			{
				this.Context.Tracer.Debug(string.Format("Global: {0} has been set to: {1}", name, date), this, "Set");
				return;
			}
			this.Context.Tracer.Debug(string.Format("Failed to set Global: {0} to: {1} - Command Failed", name, date), this, "Set");
			throw new Exception("ALTERR_CONFIGREPOS_091|^|" + name + "|^|" + date.ToString());
		}

		public void Delete(string name)
		{
			// An empty name is rejected too, with the same ArgumentNullException as null.
			if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");

			var builder = this.database.GetQueryBuilder();
			builder.QueryType = QueryType.Delete;
			builder.SelectFromTable(Schema.Global.TableName);
			// Deletes every row whose key matches; no row has to exist for the command to run.
			builder.AddWhere(Schema.Global.Key.Name, Comparison.Equals, name, ComparisonMode.SqliteDefault);
			string query = builder.BuildQuery("Delete");
			bool succeeded;
			using (IDbCommand command = this.Context.CreateCommand())
			{
				command.CommandText = query;
				var res = command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture);
				int rowsAffected;
				succeeded = int.TryParse(res, out rowsAffected);
			}
			if (succeeded)
			{
				this.Context.Tracer.Debug(string.Format("Global: {0} has been deleted", name), this, "Delete");
				return;
			}
			this.Context.Tracer.Debug(string.Format("Failed ot delete Global: {0} - Command Failed", name), this, "Delete");
			throw new Exception("ALTERR_CONFIGREPOS_042|^|" + name);
		}

		/// <summary>
		/// Maps column names to values; the same dictionary serves as the insert column list or as
		/// the update SET list.
		/// </summary>
		private static Dictionary<string, object> MapGlobalValues(Contracts.Data.Config.Global global)
		{
			return new Dictionary<string, object>
			{
				{Schema.Global.Key.Name, global.Key},
				{Schema.Global.Value.Name, global.Value}
			};
		}

		private static Dictionary<string, object> MapGlobalStateValues(string name, bool state)
		{
			// Convert.ToBoolean on a bool returns the same value, so state is stored unchanged as
			// an object.
			return new Dictionary<string, object>{
                 {Schema.Global.Key.Name, name},
                {Schema.Global.Value.Name,Convert.ToBoolean(state)}
            };
		}

		private static Dictionary<string, object> MapGlobalDateValues(string name, DateTime date)
		{
			// Written with the invariant culture so that GetDate's ParseExact, which also uses the
			// invariant culture, reads the same text back.
			return new Dictionary<string, object>
			{
				{Schema.Global.Key.Name, name},
				{Schema.Global.Value.Name,date.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture)}
			};
		}
	}
}
