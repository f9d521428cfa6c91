/*
 * Creates and migrates the config database schema. CreateConfigData opens its own context, creates
 * every config table that is missing and commits. UpdateConfigData opens a context and adds
 * columns missing from existing tables. It commits only when something was added, and after adding
 * the Active column it sets that flag on every user account row. Table creation is conditional and
 * each column is checked before it is added, so both paths can be run again against a database
 * that already has the schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Contracts.Interfaces.Database;

namespace Lannoto.Providers.OffsiteServer.Config.Helpers
{
    public class DataDefinitionBuilder : IDataDefinitionBuilder
    {
        private readonly IDatabase database;
        private readonly ConnectionStringDetails connectionStringDetails;

        public DataDefinitionBuilder(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            if(database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }
            if(connectionStringDetails == null)
            {
                throw new ArgumentNullException(nameof(connectionStringDetails));
            }

            this.database = database;
            this.connectionStringDetails = connectionStringDetails;
        }

        public void CreateConfigData()
        {
            using(IDatabaseContext context = database.GetContext(connectionStringDetails, false))
            {
                // CreateTables does not commit, so the Commit below covers all tables at once.
                this.CreateTables(context);

                context.Commit();
            }
        }

        /// <summary>
        /// Does not commit; the caller owns the commit. CreateConfigData commits right after
        /// calling this.
        /// </summary>
        public void CreateTables(IDatabaseContext dbContext)
        {
            dbContext.CreateTableIfNotExists(Schema.UserAccount.TableName, Schema.UserAccount.Fields);
            dbContext.CreateTableIfNotExists(Schema.BackupLocation.TableName, Schema.BackupLocation.Fields);
            dbContext.CreateTableIfNotExists(Schema.UserAccountLocations.TableName, Schema.UserAccountLocations.Fields);
            dbContext.CreateTableIfNotExists(Schema.Credential.TableName, Schema.Credential.Fields);
            dbContext.CreateTableIfNotExists(Schema.ProtectedData.TableName, Schema.ProtectedData.Fields);
            dbContext.CreateTableIfNotExists(Schema.EntityRetentionPolicy.TableName, Schema.EntityRetentionPolicy.Fields);
            dbContext.CreateTableIfNotExists(Schema.Global.TableName, Schema.Global.Fields);
            dbContext.CreateTableIfNotExists(Schema.DataVerificationSetting.TableName,
                                             Schema.DataVerificationSetting.Fields);
            dbContext.CreateTableIfNotExists(Schema.Cluster.TableName, Schema.Cluster.Fields);
            dbContext.CreateTableIfNotExists(Schema.ReplicationHost.TableName, Schema.ReplicationHost.Fields);
            dbContext.CreateTableIfNotExists(Schema.AccountHostLink.TableName, Schema.AccountHostLink.Fields);
        }

        /// <summary>
        /// No Commit here, because UpdateTables commits itself when it changes anything.
        /// </summary>
        public void UpdateConfigData()
        {
            using (IDatabaseContext context = database.GetContext(connectionStringDetails, false))
            {
                this.UpdateTables(context);
            }
        }

        public void UpdateTables(IDatabaseContext dbContext)
        {
            // OS Config
            bool commitDb       = false;
            // Set only when the Active column is added in this call, so the back-fill runs once,
            // during the migration that adds the column.
            bool needsUpdateUAs = false;

            // Column names are read once per table before any additions. Matching ignores case, so
            // an existing column named in another case counts as present and is not added again.
            List<string> credCoumnNames = dbContext.GetColumnNames(Schema.Credential.TableName).ToList();
            if (!credCoumnNames.Any(x => x.Equals(Schema.Credential.HashType.Name, StringComparison.OrdinalIgnoreCase)))
            {
                // The column types are given as raw SQL type names: INTEGER for the hash and
                // Active columns, TEXT for the identifier and Entity columns.
                dbContext.AddColumn(Schema.Credential.TableName, Schema.Credential.HashType.Name, "INTEGER");
                commitDb = true;
            }
            if (!credCoumnNames.Any(x => x.Equals(Schema.Credential.HashIterations.Name, StringComparison.OrdinalIgnoreCase)))
            {
                dbContext.AddColumn(Schema.Credential.TableName, Schema.Credential.HashIterations.Name, "INTEGER");
                commitDb = true;
            }

            List<string> userAccountColumns = dbContext.GetColumnNames(Schema.UserAccount.TableName).ToList();
            if(!userAccountColumns.Any(x => x.Equals(Schema.UserAccount.GrantedId.Name, StringComparison.OrdinalIgnoreCase)))
            {
                dbContext.AddColumn(Schema.UserAccount.TableName, Schema.UserAccount.GrantedId.Name, "TEXT");
                commitDb = true;
            }

            if (!userAccountColumns.Any(x => x.Equals(Schema.UserAccount.Active.Name, StringComparison.OrdinalIgnoreCase)))
            {
                dbContext.AddColumn(Schema.UserAccount.TableName, Schema.UserAccount.Active.Name, "INTEGER");
                // A newly added Active column has no value in the rows already there, hence the
                // back-fill flag.
                commitDb = needsUpdateUAs = true;
            }

            List<string> userAccountLocationColumns = dbContext.GetColumnNames(Schema.UserAccountLocations.TableName).ToList();
            if (!userAccountLocationColumns.Any(x => x.Equals(Schema.UserAccountLocations.ReplicationBackupLocationId.Name,
                StringComparison.OrdinalIgnoreCase)))
            {
                dbContext.AddColumn(Schema.UserAccountLocations.TableName, Schema.UserAccountLocations.ReplicationBackupLocationId.Name,
                                    "TEXT");
                commitDb = true;
            }

            List<string> entityRetentionPolicyColumns = dbContext.GetColumnNames(Schema.EntityRetentionPolicy.TableName).ToList();
            if (!entityRetentionPolicyColumns.Any(x => x.Equals(Schema.EntityRetentionPolicy.Entity.Name,
                                                  StringComparison.OrdinalIgnoreCase)))
            {
                dbContext.AddColumn(Schema.EntityRetentionPolicy.TableName, Schema.EntityRetentionPolicy.Entity.Name,
                                    "TEXT");
                commitDb = true;
            }

            // Commit DB if needed
            if (commitDb)
            {
                // The schema changes are committed before the back-fill runs. The back-fill
                // statement that follows is not committed again in this method.
                dbContext.Commit();

                if (needsUpdateUAs)
                {
                    // Example: Credential already has both hash columns, but UserAccount lacks
                    // Active. Only Active is added, so commitDb and needsUpdateUAs are both true,
                    // the commit runs, and then every user account gets Active = 1.
                    UpdateCurrentUsersToActive(dbContext, database);
                }
            }
        }

        /// <summary>
        /// Builds an update on the UserAccount table that sets Active to 1. No condition is added
        /// here, so it targets every row. The method name is passed to BuildQuery as the query's
        /// label.
        /// </summary>
        private void UpdateCurrentUsersToActive(IDatabaseContext dbContext, IDatabase database)
        {
            IQueryBuilder uaUpdateQueryBuilder = database.GetQueryBuilder();
            uaUpdateQueryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Update;
            uaUpdateQueryBuilder.SelectFromTable(Schema.UserAccount.TableName);
            uaUpdateQueryBuilder.Updates = new Dictionary<string, object>
                                           {
                                               {Schema.UserAccount.Active.Name, 1}
                                           };
            dbContext.ExecuteNonQuery(uaUpdateQueryBuilder.BuildQuery(nameof(UpdateCurrentUsersToActive)));
        }
    }
}
