/*
 * Builds and extends this provider's tables by reflection over the public types nested in Schema,
 * each of which must expose static TableName and Fields members. CreateConfigData creates any
 * table that is missing. UpdateConfigData adds the columns declared in Fields that an existing
 * table lacks. Each method opens its own context and commits at the end.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Contracts.Interfaces.Database;
using System.Linq;

namespace Lannoto.Providers.ReplicationSummary.Helpers
{
    public class DataDefinitionBuilder : IDataDefinitionBuilder
    {
        private readonly IDatabase database;
        private readonly ConnectionStringDetails connectionStringDetails;

        /// <summary>
        /// Both dependencies are required; a null for either one throws before any field is set.
        /// </summary>
        public DataDefinitionBuilder(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }
            if (connectionStringDetails == null)
            {
                throw new ArgumentNullException(nameof(connectionStringDetails));
            }

            this.database = database;
            this.connectionStringDetails = connectionStringDetails;
        }

        public void CreateConfigData()
        {
            using (var connection = this.database.GetContext(this.connectionStringDetails, false))
            {
                // A nested type with no TableName or Fields field makes GetField return null, so
                // GetValue throws and nothing is committed.
                foreach (var schema in typeof(Schema).GetNestedTypes())
                {
                    var tableName = (string)schema.GetField("TableName").GetValue(null);
                    var fields = (IEnumerable<FieldProperty>)schema.GetField("Fields").GetValue(null);

                    connection.CreateTableIfNotExists(tableName, fields);
                }
                connection.Commit();
            }
        }

        public void UpdateConfigData()
        {
            var isDatabaseUpdated = false;

            using (var connection = this.database.GetContext(this.connectionStringDetails, false))
            {
                foreach (var schema in typeof(Schema).GetNestedTypes())
                {
                    var tableName = (string)schema.GetField("TableName").GetValue(null);
                    var fields = (IEnumerable<FieldProperty>)schema.GetField("Fields").GetValue(null);
                    // Existing column names are read once per table and matched ignoring case, so
                    // a field named Id is not added again when the table already holds ID.
                    var columnNames = connection.GetColumnNames(tableName).ToList();

                    foreach (var field in fields)
                    {
                        if (!columnNames.Any(x => x.Equals(field.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            // The SQL column type is the name of the field's DataType member, in
                            // upper case.
                            connection.AddColumn(tableName, field.Name, Enum.GetName(typeof(DataType), field.FieldType).ToUpper());
                            isDatabaseUpdated = true;
                        }
                    }
                }

                // Commit runs only when at least one column was added; a schema that already
                // matches leaves the context uncommitted.
                if (isDatabaseUpdated)
                {
                    connection.Commit();
                }
            }
        }
    }
}
