using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.BackupData.DatabaseTableMappings;
using System.Collections.Generic;

namespace Lannoto.Providers.BackupData.DatabaseTableMappings
{
    /// <summary>
    /// SQL table definition structure.
    /// Contains list of all fields for Folders table as 
    /// static members that return static string representing table field name
    /// 
    /// Also implements static methods for performing distinct operations over table,
    /// eg CreateTable to create it and BuildInsertCommand for adding entries
    /// </summary>
    public class FoldersTableMapping : BaseTableMapping
    {
        public static string Field_ID
        {
            get { return "ID"; }
        }
        public static string Field_Name
        {
            get { return "Name"; }
        }
        public static string TableName
        {
            get { return "Folders"; }
        }

        /// <summary>
        /// Create Table
        /// </summary>
        /// <param name="dbContext">Database Context</param>
        public static void CreateTable(IDatabaseContext dbContext)
        {
            // Safe to call on every start: an existing Folders table is left as is.
            dbContext.CreateTableIfNotExists(TableName, new List<FieldProperty>
            {
                new FieldProperty
                {
                    // ID is the primary key, so inserting the same directory identifier twice is
                    // expected to fail as a duplicate key.
                    Name = Field_ID,
                    FieldType = DataType.Text,
                    NotNull = false,
                    PrimaryKey = true
                },
                new FieldProperty
                {
                    Name = Field_Name,
                    FieldType = DataType.Text,
                    NotNull = false,
                },
            });
        }

        /// <summary>
        /// Build Query for Insertion
        /// </summary>
        /// <param name="databaseProvider">Database Provider</param>
        /// <param name="directoryIdentifier">Directory Id</param>
        /// <param name="directoryName">Directory Name</param>
        /// <returns>Query Builder String</returns>
        public static string BuildInsertCommand(IDatabase databaseProvider, string directoryIdentifier,
            string directoryName)
        {
            IQueryBuilder queryBuilder = databaseProvider.GetQueryBuilder();
            // Query type is set before the table and values so the builder emits an insert, not a
            // select.
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Insert;
            // For an insert, SelectFromTable names the target table.
            queryBuilder.SelectFromTable(TableName);
            // The keys must match the column names declared in CreateTable, hence the shared
            // Field_ properties.
            queryBuilder.Inserts.Add(Field_ID, directoryIdentifier);
            queryBuilder.Inserts.Add(Field_Name, directoryName);
            // The method name is passed to BuildQuery as a label for the built command.
            return queryBuilder.BuildQuery(nameof(BuildInsertCommand));
        }
    }
}
