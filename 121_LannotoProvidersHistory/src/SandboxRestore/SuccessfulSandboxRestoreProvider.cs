/*
 * Stores and retrieves successful sandbox restore records. Each record is one parent row plus zero
 * or more file rows in a second table, linked by a foreign-key column that holds the parent's ID.
 * The constructor checks its dependencies, then creates both tables and sets the database user
 * version before any other call can run. Reads query the parent rows and then run one extra query
 * per parent to attach its files. Writes build one query per row through Map, commit them together
 * at the end of a single context, and log only after that commit returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.History.SandboxRestore.Helpers;

namespace Lannoto.Providers.History.SandboxRestore
{
    public class SuccessfulSandboxRestoreProvider : ISuccessfulSandboxRestoreProvider
    {
        private readonly IDatabase database;
        /// <summary>
        /// Passed to every GetContext call, so each operation of one instance targets the same
        /// database.
        /// </summary>
        private readonly ConnectionStringDetails connectionStringDetails;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// A null database or null connection details throws ArgumentNullException. A null log
        /// provider is replaced with BlankLogProvider instead, so callers may omit it.
        /// </summary>
        public SuccessfulSandboxRestoreProvider(IDatabase database, ConnectionStringDetails connectionStringDetails, ILogProvider logProvider)
        {
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            if (connectionStringDetails == null)
            {
                throw new ArgumentNullException("connectionStringDetails");
            }

            this.logProvider = logProvider ?? new BlankLogProvider();
            this.database = database;
            this.connectionStringDetails = connectionStringDetails;

            // Runs on every construction. The order matters because the update step reads the user
            // version that the create step may have just set.
            CreateSuccessfulSandboxRestoreSchema();
            UpdateSuccessfulSandboxRestoreSchema();
        }

        /// <summary>
        /// Returns null when no parent row has this ID. Otherwise it maps the first matching row
        /// and appends every file row whose foreign key equals the same ID, with both queries run
        /// on one context.
        /// </summary>
        public SuccessfulSandboxRestore Get(string successfulSandboxRestoreId)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.SuccessfulSandboxRestore.TableName);
            queryBuilder.AddWhere(Schema.SuccessfulSandboxRestore.SuccessfulSandboxRestoreId.Name, Comparison.Equals, successfulSandboxRestoreId, ComparisonMode.SqliteDefault, LogicOperator.And);

            using (var databaseContext = database.GetContext(connectionStringDetails, true))
            {
                var results = databaseContext.ExecuteQuery(queryBuilder.BuildQuery("Get"));

                if (results.Rows.Count == 0)
                {
                    return null;
                }

                var successfulSandboxRestore = Map.SuccessfulSandboxRestore(results.Rows[0], database);

                queryBuilder = database.GetQueryBuilder();
                queryBuilder.SelectFromTable(Schema.SuccessfulSandboxRestoreFiles.TableName);
                queryBuilder.SelectAllColumns();
                queryBuilder.AddWhere(Schema.SuccessfulSandboxRestoreFiles.SuccessfulSandboxRestoreFk.Name, Comparison.Equals, successfulSandboxRestoreId, ComparisonMode.SqliteDefault, LogicOperator.And);

                var queryResults = databaseContext.ExecuteQuery(queryBuilder.BuildQuery("Get"));
                foreach (DataRow row in queryResults.Rows)
                {
                    successfulSandboxRestore.Files.Add(Map.SuccessfulSandboxRestoreFile(row, database));
                }

                return successfulSandboxRestore;
            }
        }

        /// <summary>
        /// Rows with Deleted true are left out unless includeDeleted is true. Files are loaded with
        /// one query per parent, so N parents cost N+1 queries; for example, 3 parents need 4.
        /// </summary>
        public List<SuccessfulSandboxRestore> Get(bool includeDeleted = false)
        {
            var successfulSandboxRestores = new List<SuccessfulSandboxRestore>();

            using (var databaseContext = database.GetContext(connectionStringDetails, true))
            {
                var columns = new List<string> { Schema.SuccessfulSandboxRestore.RowId.Name };
                columns.AddRange(Schema.SuccessfulSandboxRestore.Fields.Select(field => field.Name));

                var queryBuilder = database.GetQueryBuilder();
                queryBuilder.SelectColumns(columns.ToArray());
                queryBuilder.SelectFromTable(Schema.SuccessfulSandboxRestore.TableName);

                if (includeDeleted == false)
                {
                    queryBuilder.AddWhere(Schema.SuccessfulSandboxRestore.Deleted.Name, Comparison.Equals, false, ComparisonMode.SqliteDefault, LogicOperator.And);
                }

                var results = databaseContext.ExecuteQuery(queryBuilder.BuildQuery("Get"));

                successfulSandboxRestores.AddRange(results.Rows.Cast<DataRow>().Select(row => Map.SuccessfulSandboxRestore(row, database)));

                foreach (var successfulSandboxRestore in successfulSandboxRestores)
                {
                    queryBuilder = database.GetQueryBuilder();
                    queryBuilder.SelectFromTable(Schema.SuccessfulSandboxRestoreFiles.TableName);
                    queryBuilder.SelectAllColumns();
                    queryBuilder.AddWhere(Schema.SuccessfulSandboxRestoreFiles.SuccessfulSandboxRestoreFk.Name, Comparison.Equals, successfulSandboxRestore.ID, ComparisonMode.SqliteDefault, LogicOperator.And);

                    var queryResults = databaseContext.ExecuteQuery(queryBuilder.BuildQuery("Get"));
                    foreach (DataRow row in queryResults.Rows)
                    {
                        successfulSandboxRestore.Files.Add(Map.SuccessfulSandboxRestoreFile(row, database));
                    }
                }
            }

            return successfulSandboxRestores;
        }

        /// <summary>
        /// Always assigns a new GUID string, overwriting any ID already set on the object or its
        /// files. The new ID is returned and also stays on the passed-in object.
        /// </summary>
        public string Insert(SuccessfulSandboxRestore successfulSandboxRestore)
        {
            successfulSandboxRestore.ID = Guid.NewGuid().ToString();

            using (var databaseContext = database.GetContext(connectionStringDetails))
            {
                var queryBuilder = database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Insert;
                queryBuilder.SelectFromTable(Schema.SuccessfulSandboxRestore.TableName);
                queryBuilder.Inserts = Map.SuccessfulSandboxRestoreValues(successfulSandboxRestore);
                // The parent row is written first, and each file row below takes the parent's
                // freshly assigned ID as its foreign key.
                databaseContext.ExecuteNonQuery(queryBuilder.BuildQuery("Insert"));

                foreach (var successfulSandboxRestoreFile in successfulSandboxRestore.Files)
                {
                    successfulSandboxRestoreFile.ID = Guid.NewGuid().ToString();

                    queryBuilder = database.GetQueryBuilder();
                    queryBuilder.QueryType = QueryType.Insert;
                    queryBuilder.SelectFromTable(Schema.SuccessfulSandboxRestoreFiles.TableName);
                    queryBuilder.Inserts = Map.SuccessfulSandboxRestoreFileValues(successfulSandboxRestoreFile, successfulSandboxRestore.ID);
                    databaseContext.ExecuteNonQuery(queryBuilder.BuildQuery("Insert"));
                }

                // Nothing in this method is committed until here, so an exception from any insert
                // means this commit is never reached.
                databaseContext.Commit();
            }


            // Success messages are written only after the context is disposed, so a failed insert
            // logs none of them.
            Log(MethodInfo.GetCurrentMethod().Name, string.Format("Successful Sandbox Restore ID: {0} successfully inserted", successfulSandboxRestore.ID));

            foreach (var successfulSandboxRestoreFile in successfulSandboxRestore.Files)
            {
                Log(MethodInfo.GetCurrentMethod().Name, string.Format("Successful Sandbox Restore File: {0} successfully inserted", successfulSandboxRestoreFile.FilePath));
            }

            return successfulSandboxRestore.ID;
        }

        /// <summary>
        /// Overwrites the parent row and each file in Files, matching on ID. File rows in the
        /// database that are not listed in Files are left as they are.
        /// </summary>
        public void Update(SuccessfulSandboxRestore successfulSandboxRestore)
        {
            // A null or empty ID is logged and then rejected with an exception carrying only a
            // code string, before any context is opened.
            if (string.IsNullOrEmpty(successfulSandboxRestore.ID))
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Cannot update a successful sandbox restore without an ID");
                throw new Exception("ALTERR_SUCCESSFULSANDBOXRESTOREPROVIDER_001");
            }

            using (var databaseContext = database.GetContext(connectionStringDetails))
            {
                var queryBuilder = database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.SuccessfulSandboxRestore.TableName);
                // Writes the full value set from Map, including the ID column itself and both
                // re-formatted timestamps.
                queryBuilder.Updates = Map.SuccessfulSandboxRestoreValues(successfulSandboxRestore);
                queryBuilder.AddWhere(Schema.SuccessfulSandboxRestore.SuccessfulSandboxRestoreId.Name, Comparison.Equals, successfulSandboxRestore.ID, ComparisonMode.SqliteDefault, LogicOperator.And);
                databaseContext.ExecuteNonQuery(queryBuilder.BuildQuery("Update"));

                // Each file gets its own query built against the files table, matched on the file's
                // ID, with the parent's ID as the foreign key value.
                foreach (var successfulSandboxRestoreFile in successfulSandboxRestore.Files)
                {
                    queryBuilder = database.GetQueryBuilder();
                    queryBuilder.QueryType = QueryType.Update;
                    queryBuilder.SelectFromTable(Schema.SuccessfulSandboxRestoreFiles.TableName);
                    queryBuilder.Updates = Map.SuccessfulSandboxRestoreFileValues(successfulSandboxRestoreFile, successfulSandboxRestore.ID);
                    queryBuilder.AddWhere(Schema.SuccessfulSandboxRestoreFiles.SuccessfulSandboxRestoreFileId.Name, Comparison.Equals, successfulSandboxRestoreFile.ID, ComparisonMode.SqliteDefault, LogicOperator.And);
                    databaseContext.ExecuteNonQuery(queryBuilder.BuildQuery("Update"));
                }

                databaseContext.Commit();
            }

            Log(MethodInfo.GetCurrentMethod().Name, string.Format("Successful Sandbox Restore ID: {0} successfully updated", successfulSandboxRestore.ID));

            foreach (var successfulSandboxRestoreFile in successfulSandboxRestore.Files)
            {
                Log(MethodInfo.GetCurrentMethod().Name, string.Format("Successful Sandbox Restore File: {0} successfully updated", successfulSandboxRestoreFile.FilePath));
            }
        }

        /// <summary>
        /// With logicalDelete true, the default, only the parent's Deleted column becomes true and
        /// its file rows stay. With false, the parent row is removed first and then every file row
        /// carrying its ID, both inside one commit.
        /// </summary>
        public void Delete(string successfulSandboxRestoreId, bool logicalDelete = true)
        {
            if (string.IsNullOrEmpty(successfulSandboxRestoreId))
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Cannot delete a successful sandbox restore without an ID");
                throw new Exception("ALTERR_SUCCESSFULSANDBOXRESTOREPROVIDER_002");
            }

            using (var databaseContext = database.GetContext(connectionStringDetails))
            {
                var queryBuilder = database.GetQueryBuilder();

                // Both modes share one builder. Only the query type, and for a logical delete the
                // Updates set, differ; the table and WHERE clause below apply to both.
                if (logicalDelete)
                {
                    queryBuilder.QueryType = QueryType.Update;
                    queryBuilder.Updates = new Dictionary<string, object> { { Schema.SuccessfulSandboxRestore.Deleted.Name, true } };
                }
                else
                {
                    queryBuilder.QueryType = QueryType.Delete;
                }

                queryBuilder.SelectFromTable(Schema.SuccessfulSandboxRestore.TableName);
                queryBuilder.AddWhere(Schema.SuccessfulSandboxRestore.SuccessfulSandboxRestoreId.Name, Comparison.Equals, successfulSandboxRestoreId, ComparisonMode.SqliteDefault, LogicOperator.And);
                databaseContext.ExecuteNonQuery(queryBuilder.BuildQuery("Delete"));

                if (!logicalDelete)
                {
                    queryBuilder = database.GetQueryBuilder();
                    queryBuilder.QueryType = QueryType.Delete;
                    queryBuilder.SelectFromTable(Schema.SuccessfulSandboxRestoreFiles.TableName);
                    queryBuilder.AddWhere(Schema.SuccessfulSandboxRestoreFiles.SuccessfulSandboxRestoreFk.Name, Comparison.Equals, successfulSandboxRestoreId, ComparisonMode.SqliteDefault, LogicOperator.And);
                    databaseContext.ExecuteNonQuery(queryBuilder.BuildQuery("Delete"));
                }

                databaseContext.Commit();
            }

            // The message names the mode; for example, logicalDelete false logs "successfully
            // physically deleted".
            Log(MethodInfo.GetCurrentMethod().Name, string.Format("Successful Sandbox Restore ID: {0} successfully {1} deleted", successfulSandboxRestoreId, logicalDelete ? "logically" : "physically"));
        }

        /// <summary>
        /// A user version of 0 is moved to 1 before the tables are created. Both tables are created
        /// only if missing, so running this on every construction keeps existing tables.
        /// </summary>
        private void CreateSuccessfulSandboxRestoreSchema()
        {
            using (var databaseContext = database.GetContext(connectionStringDetails))
            {
                if (databaseContext.GetUserVersion() == 0)
                {
                    databaseContext.SetUserVersion(1);
                }

                var fields = Schema.SuccessfulSandboxRestore.Fields.ToList();
                var childFields = Schema.SuccessfulSandboxRestoreFiles.Fields.ToList();
                databaseContext.CreateTableIfNotExists(Schema.SuccessfulSandboxRestore.TableName, fields);
                databaseContext.CreateTableIfNotExists(Schema.SuccessfulSandboxRestoreFiles.TableName, childFields);

                databaseContext.Commit();
            }
        }

        /// <summary>
        /// Sets the user version to 1 only if it still reads 0, and commits only in that case.
        /// After CreateSuccessfulSandboxRestoreSchema has committed version 1, this finds the
        /// version already set.
        /// </summary>
        private void UpdateSuccessfulSandboxRestoreSchema()
        {
            var doCommit = false;

            using (var databaseContext = database.GetContext(connectionStringDetails))
            {
                if (databaseContext.GetUserVersion() == 0)
                {
                    doCommit = true;
                }
                
                if (doCommit)
                {
                    databaseContext.SetUserVersion(1);
                    databaseContext.Commit();
                }
            }
        }

        /// <summary>
        /// type is the calling method's name. It is combined with this instance's runtime type name
        /// to label the trace entry, and the exception overload of Trace is used only when ex is
        /// given.
        /// </summary>
        private void Log(string type, string text, Exception ex = null)
        {
            if (logProvider == null)
            {
                return;
            }

            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type), text);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type), text, ex);
            }

            // Echoes the text to the console only in an interactive session. Otherwise the message
            // goes to the log provider alone.
            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }
    }
}
