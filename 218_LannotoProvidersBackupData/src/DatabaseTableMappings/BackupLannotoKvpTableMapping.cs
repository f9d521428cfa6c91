/*
 * Describes a key-value table with key, value and lastUpdated text columns, and builds SQL command
 * strings for it through the query builder the database provider hands out. Two reserved keys are
 * used: one row holds the database version and one holds an entity retention status. Version
 * writes go through BuildSetDatabaseVersionCommand, which needs the caller to pass the version
 * already stored, as read by BuildCurrentVersionCommand's query. Each method only returns a
 * command string and leaves running it to the caller.
 */
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.BackupData.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lannoto.Providers.BackupData.DatabaseTableMappings
{
    public class BackupLannotoKvpTableMapping
    {
        /// <summary>
        /// Static initializers run in textual order, so the FullName values below are built from
        /// this name once, e.g. "lannoto_kvp.key"; assigning TableName later does not change them.
        /// </summary>
        public static string TableName = "lannoto_kvp";

        #region keys

        /// <summary>
        /// Key used to store database version in key value pair table.
        /// </summary>
        private const string DatabaseVersionKey = "__database_version__";

        public static FieldProperty Key = new FieldProperty
        {
            Name = "key",
            FullName = string.Format("{0}.{1}", TableName, "key"),
            FieldType = DataType.Text
        };

        /// <summary>
        /// Key used to store EntityRetentionStatus in key value pair table.
        /// </summary>
        private const string EntityRetentionStatusKey = "EntityRetentionStatus";

        #endregion

        #region values

        public static FieldProperty Value = new FieldProperty
        {
            Name = "value",
            FullName = string.Format("{0}.{1}", TableName, "value"),
            FieldType = DataType.Text
        };

        public static FieldProperty LastUpdated = new FieldProperty
        {
            Name = "lastUpdated",
            FullName = string.Format("{0}.{1}", TableName, "lastUpdated"),
            FieldType = DataType.Text
        };

        #endregion

        /// <summary>
        /// Lists the three columns in the order key, value, lastUpdated.
        /// </summary>
        public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> {
            Key,
            Value,
            LastUpdated,
        };



        /// <summary>
        /// A null current version means no version row exists yet, so an insert is built; otherwise
        /// the new number must be strictly larger, e.g. current 3 with new 3 throws, while new 4
        /// gives an update.
        /// </summary>
        public static string BuildSetDatabaseVersionCommand(IDatabase databaseProvider, uint? currentDbVersion, uint newVersion)
        {
            if (currentDbVersion != null)
            {
                if (newVersion <= currentDbVersion)
                {
                    throw new Exception("new database version number must be larger than the current version number");
                }

                return BuildUpdateDatabaseVersionCommand(databaseProvider, newVersion);
            }

            return BuildInsertDatabaseVersionCommand(databaseProvider, newVersion);
        }

        /// <summary>
        /// Creates the version row, storing the number as invariant-culture decimal text so it
        /// reads back the same under any locale.
        /// </summary>
        private static string BuildInsertDatabaseVersionCommand(IDatabase databaseProvider, uint version)
        {
            var queryBuilder = databaseProvider.GetQueryBuilder();

            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(TableName);
            queryBuilder.Inserts.Add(Key.Name, DatabaseVersionKey);
            queryBuilder.Inserts.Add(Value.Name, version.ToString(CultureInfo.InvariantCulture));
            // The timestamp is stored as text holding DateTime ticks, the count of 100-nanosecond
            // intervals since the year 1 in UTC.
            queryBuilder.Inserts.Add(LastUpdated.Name, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            return queryBuilder.BuildQuery("BuildInsertDatabaseVersionCommand");
        }

        private static string BuildUpdateDatabaseVersionCommand(IDatabase databaseProvider, uint version)
        {
            var queryBuilder = databaseProvider.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(TableName);
            // The key goes into the update set and into a WHERE clause, so only the version row
            // is updated.
            queryBuilder.AddWhere(Key.Name, Comparison.Equals, DatabaseVersionKey, ComparisonMode.SqliteDefault, LogicOperator.And);
            queryBuilder.Updates.Add(Key.Name, DatabaseVersionKey);
            queryBuilder.Updates.Add(Value.Name, version.ToString(CultureInfo.InvariantCulture));
            queryBuilder.Updates.Add(LastUpdated.Name, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            return queryBuilder.BuildQuery("BuildUpdateDatabaseVersionCommand");
        }

        /// <summary>
        /// Selects only the value column of the version row; the result is the decimal text written
        /// by the insert or update command, which the caller must parse.
        /// </summary>
        public static string BuildCurrentVersionCommand(IDatabase databaseProvider)
        {
            var queryBuilder = databaseProvider.GetQueryBuilder();
            queryBuilder.SelectColumn(Value.Name);
            queryBuilder.SelectFromTable(TableName);
            queryBuilder.AddWhere(Key.Name, Comparison.Equals, DatabaseVersionKey, ComparisonMode.SqliteDefault, LogicOperator.And);
            return queryBuilder.BuildQuery("BuildCurrentVersionCommand");
        }

        /// <summary>
        /// Always builds an insert, never an update, and stores the retention status as the enum
        /// member's name.
        /// </summary>
        public static string BuildSetDeleteEntityInProgressCommand(IDatabase databaseProvider)
        {
            var queryBuilder = databaseProvider.GetQueryBuilder();

            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(TableName);
            queryBuilder.Inserts.Add(Key.Name, EntityRetentionStatusKey);
            // Enum ToString yields the member name, so the stored value is the text
            // "PendingDelete".
            queryBuilder.Inserts.Add(Value.Name, EntityRetentionStatus.PendingDelete.ToString());
            queryBuilder.Inserts.Add(LastUpdated.Name, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));

            return queryBuilder.BuildQuery("BuildSetDeleteEntityInProgressCommand");
        }

        /// <summary>
        /// Reads back the retention status value as text, e.g. "PendingDelete" after the command
        /// above has run.
        /// </summary>
        public static string BuildGetDeleteEntityInProgressCommand(IDatabase databaseProvider)
        {
            var queryBuilder = databaseProvider.GetQueryBuilder();
            queryBuilder.SelectColumn(Value.Name);
            queryBuilder.SelectFromTable(TableName);
            queryBuilder.AddWhere(Key.Name, Comparison.Equals, EntityRetentionStatusKey, ComparisonMode.SqliteDefault, LogicOperator.And);
            return queryBuilder.BuildQuery("BuildGetDeleteEntityInProgressCommand");
        }

    }
}
