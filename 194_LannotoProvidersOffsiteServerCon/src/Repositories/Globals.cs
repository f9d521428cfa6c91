/*
 * Reads and writes key/value settings kept in one global table, where each row is found by its key
 * column. Reads build a SELECT with the database's query builder, filtered on the key, and run it
 * on a command from the shared context. Get maps whole rows into a model, while GetState and
 * GetDate read only the value column and convert it to a boolean or a timestamp. Each Set overload
 * first calls KeyExists to choose between INSERT and UPDATE, then fills the builder's column map
 * from a static helper. Errors are raised as plain exceptions whose message is an error code
 * followed by values joined with "|^|".
 */
namespace Lannoto.Providers.OffsiteServer.Config.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;

    using Lannoto.Common.Tracing.Sources;
    using Lannoto.Contracts.Data.Database.Enums;
    using Lannoto.Contracts.Interfaces.Database;
    using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
    using static Lannoto.Providers.OffsiteServer.Config.Helpers.Schema;

    using GlobalModel = Lannoto.Contracts.Data.Config.Global;

    /// <summary>
    /// The base repository supplies Context, which gives both the commands and the tracer; this
    /// class adds the IDatabase used to build query text and to parse column values.
    /// </summary>
    public class Globals : Repository<GlobalModel>, IGlobals
    {
        /// <summary>
        /// Used by every public method to get a fresh query builder, and by Map to convert raw
        /// column values to strings.
        /// </summary>
        private readonly IDatabase database;

        #region Constructors and Destructors

        public Globals(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            // Checked at construction so that later calls can use the field without a null check.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            this.database = database;
        }

        #endregion

        #region Methods

        protected override void Map(IDataRecord record, GlobalModel global)
        {
            // Columns are looked up by their schema names, so the reader must return columns with
            // those names; Get selects all columns for this reason.
            global.Key = this.database.ParseDataRowMember<string>(record[Global.Key.Name], false);
            global.Value = this.database.ParseDataRowMember<string>(record[Global.Value.Name], false);
        }

        #endregion

        public GlobalModel Get(string name)
        {
            // The model starts empty, so when no row matches, Value keeps its default and the
            // method returns null.
            var global = new GlobalModel();
            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Global.TableName);
            queryBuilder.AddWhere(
                Global.Key.Name,
                Comparison.Equals,
                name,
                ComparisonMode.SqliteDefault);

            var query = queryBuilder.BuildQuery("Get");
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                using (var reader = command.ExecuteReader())
                {
                    // If several rows share the key, each row overwrites the same model, so the
                    // last row read wins.
                    while (reader.Read())
                    {
                        this.Map(reader, global);
                    }
                }
            }

            // Returns null both when no row exists and when the stored value is empty, so a null
            // result does not prove the key is absent: KeyExists would still see such a row and
            // Set would update it.
            return string.IsNullOrEmpty(global.Value) ? null : global;
        }

        public bool GetState(string name)
        {
            // Stays false when no row matches the key.
            var state = false;
            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectColumn(Global.Value.Name);
            queryBuilder.SelectFromTable(Global.TableName);
            queryBuilder.AddWhere(
                Global.Key.Name,
                Comparison.Equals,
                name,
                ComparisonMode.SqliteDefault);

            var query = queryBuilder.BuildQuery("GetState");
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                var stateValue = command.ExecuteScalar();

                // ExecuteScalar yields null when the query returns no rows, so a missing key gives
                // false without an error.
                if (stateValue != null)
                {
                    // Only the exact text "0" or "1" is accepted. A stored "true", or a database
                    // null (whose text is empty), throws with the raw value attached.
                    if (!stateValue.ToString().Equals("0") && !stateValue.ToString().Equals("1"))
                    {
                        throw new Exception("ALTERR_CONFIGREPOS_039|^|" + stateValue);
                    }

                    // For example, "1" becomes the short 1 and then true, and "0" becomes false.
                    state = Convert.ToBoolean(Convert.ToInt16(stateValue));
                }
            }

            return state;
        }

        public DateTime? GetDate(string name)
        {
            // Stays null when no row matches the key.
            DateTime? date = null;
            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectColumn(Global.Value.Name);
            queryBuilder.SelectFromTable(Global.TableName);
            queryBuilder.AddWhere(
                Global.Key.Name,
                Comparison.Equals,
                name,
                ComparisonMode.SqliteDefault);

            var query = queryBuilder.BuildQuery("GetDate");
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                var dateString = command.ExecuteScalar();

                if (dateString != null)
                {
                    try
                    {
                        // The format uses hyphens in the time part and a 24-hour clock, so
                        // 14:05:09 must be stored as "14-05-09"; colons, other layouts or a
                        // database null make the parse fail.
                        date = DateTime.ParseExact(dateString.ToString(), "yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                        // Any parse failure is replaced by a coded exception that carries the raw
                        // stored value.
                        throw new Exception("ALTERR_CONFIGREPOS_092|^|" + dateString);
                    }
                }
            }

            return date;
        }

        /// <summary>
        /// Chooses insert or update by whether a row with the key exists, whatever its stored
        /// value.
        /// </summary>
        public void Set(GlobalModel value)
        {
            var updateSetting = false;
            // The existence check runs as its own query before the write, so the insert-or-update
            // choice is made separately from the write itself.
            if (this.KeyExists(value.Key))
            {
                updateSetting = true;
            }

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = !updateSetting ? QueryType.Insert : QueryType.Update;
            queryBuilder.SelectFromTable(Global.TableName);

            if (!updateSetting)
            {
                this.Context.Tracer.Debug("Global value must be inserted", this, "Set");

                // For an insert, the key and value columns are both written from the model.
                queryBuilder.Inserts = MapGlobalValues(value);
            }
            else
            {
                this.Context.Tracer.Debug("Global value must be updated", this, "Set");

                queryBuilder.Updates = MapGlobalValues(value);
                // The key filter is added only on the update path, so the update changes every row
                // that has this key.
                queryBuilder.AddWhere(
                    Global.Key.Name,
                    Comparison.Equals,
                    value.Key,
                    ComparisonMode.SqliteDefault);
            }

            var query = queryBuilder.BuildQuery("Set");

            bool isCommandExecuted;
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                int resultCount;
                // ExecuteNonQuery returns the affected row count; the count is formatted with the
                // invariant culture, parsed back, and the result of that parse decides which trace
                // line is written and whether to throw.
                isCommandExecuted = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out resultCount);
            }

            if (isCommandExecuted)
            {
                this.Context.Tracer.Debug(
                    string.Format("Global Key: {0} has been set to: {1}", value.Key, value.Value),
                    this,
                    "Set");
            }
            else
            {
                this.Context.Tracer.Debug(
                    string.Format(
                        "Failed to set Global Key: {0} to: {1} - Command Failed",
                        value.Key,
                        value.Value),
                    this,
                    "Set");

                // Exceptions thrown by ExecuteNonQuery itself are not caught here and pass
                // straight to the caller.
                throw new Exception("ALTERR_CONFIGREPOS_040|^|" + value.Key + "|^|" + value.Value);
            }
        }

        public void Set(string name, bool state)
        {
            // The model only supplies the key for the existence check; the value that is stored
            // comes from MapGlobalStateValues.
            var setting = new GlobalModel() { Key = name, Value = state.ToString() };

            var updateSetting = false;
            if (this.KeyExists(setting.Key))
            {
                updateSetting = true;
            }

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = !updateSetting ? QueryType.Insert : QueryType.Update;
            queryBuilder.SelectFromTable(Global.TableName);

            if (!updateSetting)
            {
                this.Context.Tracer.Debug("Global state value must be inserted", this, "Set");
                // The same helper feeds both branches, so inserts and updates write the same key
                // and value columns.
                queryBuilder.Inserts = MapGlobalStateValues(name, state);
            }
            else
            {
                this.Context.Tracer.Debug("Global state value must be updated", this, "Set");
                queryBuilder.Updates = MapGlobalStateValues(name, state);
                queryBuilder.AddWhere(
                    Global.Key.Name,
                    Comparison.Equals,
                    name,
                    ComparisonMode.SqliteDefault);
            }

            var query = queryBuilder.BuildQuery("Set");

            bool isCommandExecuted;
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                int resultCount;
                isCommandExecuted = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out resultCount);
            }

            if (isCommandExecuted)
            {
                this.Context.Tracer.Debug(string.Format("Global: {0} has been set to: {1}", name, state), this, "Set");
            }
            else
            {
                this.Context.Tracer.Debug(
                    string.Format("Failed to set Global: {0} to: {1} - Command Failed", name, state),
                    this,
                    "Set");

                throw new Exception("ALTERR_CONFIGREPOS_041|^|" + name + "|^|" + state);
            }
        }

        public void Set(string name, DateTime date)
        {
            // As in the boolean overload, only the key of this model is used; the stored text is
            // built by MapGlobalDateValues.
            var setting = new GlobalModel() { Key = name, Value = date.ToString("yyyy-MM-dd HH-mm-ss") };

            var updateSetting = false;
            if (this.KeyExists(setting.Key))
            {
                updateSetting = true;
            }

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = !updateSetting ? QueryType.Insert : QueryType.Update;
            queryBuilder.SelectFromTable(Global.TableName);

            if (!updateSetting)
            {
                this.Context.Tracer.Debug("Global Date value must be inserted", this, "Set");
                queryBuilder.Inserts = MapGlobalDateValues(name, date);
            }
            else
            {
                this.Context.Tracer.Debug("Global Date value must be updated", this, "Set");
                queryBuilder.Updates = MapGlobalDateValues(name, date);
                queryBuilder.AddWhere(
                    Global.Key.Name,
                    Comparison.Equals,
                    name,
                    ComparisonMode.SqliteDefault);
            }

            var query = queryBuilder.BuildQuery("Set");

            bool isCommandExecuted;
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                int resultCount;
                isCommandExecuted = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out resultCount);
            }

            if (isCommandExecuted)
            {
                this.Context.Tracer.Debug(string.Format("Global: {0} has been set to: {1}", name, date), this, "Set");
            }
            else
            {
                this.Context.Tracer.Debug(
                    string.Format("Failed to set Global: {0} to: {1} - Command Failed", name, date),
                    this,
                    "Set");

                throw new Exception("ALTERR_CONFIGREPOS_091|^|" + name + "|^|" + date);
            }
        }

        public void Delete(string name)
        {
            // Both null and empty names are rejected before any query is built.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Global.TableName);
            queryBuilder.AddWhere(
                Global.Key.Name,
                Comparison.Equals,
                name,
                ComparisonMode.SqliteDefault);

            // A delete that matches no rows runs without error and returns a count of zero.
            var query = queryBuilder.BuildQuery("Delete");

            bool isCommandExecuted;
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                int resultCount;
                isCommandExecuted = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out resultCount);
            }

            if (isCommandExecuted)
            {
                this.Context.Tracer.Debug(string.Format("Global: {0} has been deleted", name), this, "Delete");
            }
            else
            {
                this.Context.Tracer.Debug(string.Format("Failed ot delete Global: {0} - Command Failed", name), this, "Delete");

                throw new Exception("ALTERR_CONFIGREPOS_042|^|" + name);
            }
        }

        private bool KeyExists(string name)
        {
            using (var command = this.Context.CreateCommand())
            {
                // The key is passed as a parameter, not placed in the SQL text, unlike the builder
                // queries in the other methods.
                command.CommandText = $"SELECT {Global.Key.Name} FROM {Global.TableName} WHERE {Global.Key.Name} = @key";
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@key";
                parameter.Value = name;
                command.Parameters.Add(parameter);
                var result = command.ExecuteScalar();
                // A row counts as present only when its key column is not a database null;
                // ExecuteScalar returns only the first column of the first row.
                return result != null && !(result is DBNull);
            }
        }

        private static Dictionary<string, object> MapGlobalValues(GlobalModel global)
        {
            // The dictionary keys are schema column names that the query builder maps to the
            // insert or update column list.
            return new Dictionary<string, object>
                       {
                           { Global.Key.Name, global.Key },
                           { Global.Value.Name, global.Value }
                       };
        }

        private static Dictionary<string, object> MapGlobalStateValues(string name, bool state)
        {
            // The value is placed as a boolean object, so its stored text depends on how the query
            // builder renders booleans.
            return new Dictionary<string, object>
                       {
                           { Global.Key.Name, name },
                           { Global.Value.Name, Convert.ToBoolean(state) }
                       };
        }

        /// <summary>
        /// The date is written with the invariant culture, the same culture GetDate parses with.
        /// </summary>
        private static Dictionary<string, object> MapGlobalDateValues(string name, DateTime date)
        {
            // The format string matches the one GetDate uses with ParseExact, so a value written
            // here can be read back.
            return new Dictionary<string, object>
                       {
                           { Global.Key.Name, name },
                           { Global.Value.Name, date.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) }
                       };
        }
    }
}
