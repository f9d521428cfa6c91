/*
 * Provides create, read, update and delete access to stored successful sandbox restore records in
 * one table, whose column names come from Helpers.Schema.SuccessfulSandboxRestore. Every operation
 * follows the same path: configure a query builder from the database field, build the query text,
 * run it through a command from the inherited Context, and trace the result. Reads turn each row
 * into an entity through Map. Writes build their column/value dictionary through
 * MapSuccessfulSandboxRestoreValues, so Map and that dictionary must list the same eight columns.
 * Create assigns the record ID, so Update and Delete expect an ID that Create returned earlier.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Extensions;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Defines the <see cref="SuccessfulSandboxRestores" />
    /// </summary>
    public class SuccessfulSandboxRestores : Repository<SuccessfulSandboxRestore>, ISuccessfulSandboxRestores
    {
        /// <summary>
        /// Defines the database
        /// </summary>
        private readonly IDatabase database;

        /// <summary>
        /// Initializes a new instance of the <see cref="SuccessfulSandboxRestores" /> class.
        /// </summary>
        /// <param name="context">The context<see cref="IDatabaseContext" /></param>
        /// <param name="database">The database<see cref="IDatabase" /></param>
        /// <param name="repositoryProvider">The repositoryProvider<see cref="IRepositoryProvider" /></param>
        public SuccessfulSandboxRestores(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
          : base(context, repositoryProvider)
        {
            // The base constructor receives context and repositoryProvider, while this class keeps
            // database for query building and value parsing.
            if (database == null) { throw new ArgumentNullException(nameof(database)); }
            this.database = database;
        }

        /// <summary>
        /// The Map
        /// </summary>
        /// <param name="record">The record<see cref="IDataRecord" /></param>
        /// <param name="entity">The entity<see cref="SuccessfulSandboxRestore" /></param>
        protected override void Map(System.Data.IDataRecord record, SuccessfulSandboxRestore entity)
        {
            // Every column is read by its schema name through database.ParseDataRowMember, which
            // turns the raw cell value into the property's type. Because of this, a column added
            // here must also be added to MapSuccessfulSandboxRestoreValues.
            entity.ID = database.ParseDataRowMember<string>(record[Helpers.Schema.SuccessfulSandboxRestore.SuccessfulSandboxRestoreId.Name]);
            entity.SandboxRestoreTime = database.ParseDataRowMember<DateTime>(record[Helpers.Schema.SuccessfulSandboxRestore.SandboxRestoreTime.Name]);
            entity.RestoredVirtualMachineName = database.ParseDataRowMember<string>(record[Helpers.Schema.SuccessfulSandboxRestore.RestoredVirtualMachineName.Name]);
            entity.RestoredVirtualMachineSystemId = database.ParseDataRowMember<string>(record[Helpers.Schema.SuccessfulSandboxRestore.RestoredVirtualMachineSystemId.Name]);
            entity.RestoreToHostId = database.ParseDataRowMember<string>(record[Helpers.Schema.SuccessfulSandboxRestore.RestoreToHostId.Name]);
            entity.RestoreToUnconfiguredHostAddress = database.ParseDataRowMember<string>(record[Helpers.Schema.SuccessfulSandboxRestore.RestoreToUnconfiguredHostAddress.Name]);
            entity.RestoreToUnconfiguredHostAuthToken = database.ParseDataRowMember<string>(record[Helpers.Schema.SuccessfulSandboxRestore.RestoreToUnconfiguredHostAuthToken.Name]);
            entity.DeleteAt = database.ParseDataRowMember<DateTime>(record[Helpers.Schema.SuccessfulSandboxRestore.DeleteAt.Name]);
        }

        /// <summary>
        /// The Get
        /// </summary>
        /// <param name="id">The id<see cref="string" /></param>
        /// <returns>The <see cref="SuccessfulSandboxRestore" /></returns>
        public SuccessfulSandboxRestore Get(string id)
        {
            // The entity is created before the query runs. If no row has the given ID, the caller
            // gets this blank instance with default property values rather than null.
            var successfulSandboxRestore = new SuccessfulSandboxRestore();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Helpers.Schema.SuccessfulSandboxRestore.TableName);
            queryBuilder.AddWhere(Helpers.Schema.SuccessfulSandboxRestore.SuccessfulSandboxRestoreId.Name, Comparison.Equals, id);
            string queryString = queryBuilder.BuildQuery(EFunctionString.Get);

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;

                using (IDataReader reader = command.ExecuteReader())
                {
                    // If more than one row matched, each Map call overwrites the same instance, so
                    // the last row read wins.
                    while (reader.Read())
                    {
                        Map(reader, successfulSandboxRestore);
                    }
                }
            }

            return successfulSandboxRestore;
        }

        /// <summary>
        /// The Get
        /// </summary>
        /// <returns>The <see cref="IEnumerable{SuccessfulSandboxRestore}" /></returns>
        public IEnumerable<SuccessfulSandboxRestore> Get()
        {
            // Returns every row in the table with no filter. The result is empty when the table
            // has no rows.
            var successfulSandboxRestores = new List<SuccessfulSandboxRestore>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Helpers.Schema.SuccessfulSandboxRestore.TableName);
            string queryString = queryBuilder.BuildQuery(EFunctionString.Get);

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;

                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A fresh entity is created for each row, so the list items are
                        // independent of each other.
                        var successfulSandboxRestore = new SuccessfulSandboxRestore();
                        Map(reader, successfulSandboxRestore);
                        successfulSandboxRestores.Add(successfulSandboxRestore);
                    }
                }
            }

            return successfulSandboxRestores;
        }

        /// <summary>
        /// The Create
        /// </summary>
        /// <param name="successfulSandboxRestore">The successfulSandboxRestore<see cref="SuccessfulSandboxRestore" /></param>
        /// <returns>The <see cref="string" /></returns>
        public string Create(SuccessfulSandboxRestore successfulSandboxRestore)
        {
            // Any ID already on the passed object is replaced with a new GUID string. The caller's
            // object is changed in place, and the same value is both written and returned.
            successfulSandboxRestore.ID = Guid.NewGuid().ToString();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Helpers.Schema.SuccessfulSandboxRestore.TableName);
            queryBuilder.Inserts = MapSuccessfulSandboxRestoreValues(successfulSandboxRestore);
            string queryString = queryBuilder.BuildQuery(EFunctionString.Create);

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;

                // The row count from ExecuteNonQuery is formatted as invariant-culture text and
                // then parsed back into result. The outcome of that parse, not the count itself,
                // decides whether the method returns the ID or throws.
                bool success = int.TryParse(command.ExecuteNonQuery().ToString(System.Globalization.CultureInfo.InvariantCulture), out int result);

                if (success)
                {
                    Context.Tracer.Debug($"Successful Sandbox Restore ID: {successfulSandboxRestore.ID} has been created", this, EFunctionString.Create);
                    return successfulSandboxRestore.ID;
                }

                Context.Tracer.Debug($"Successful Sandbox Restore ID: {successfulSandboxRestore.ID} could not be created - Command Failed", this, EFunctionString.Create);
                throw new Exception("ALTERR_CONFIGREPOS_075");
            }
        }

        /// <summary>
        /// The Create
        /// </summary>
        /// <param name="successfulSandboxRestores">The successfulSandboxRestores<see cref="IEnumerable{SuccessfulSandboxRestore}" /></param>
        /// <returns>The <see cref="IEnumerable{string}" /></returns>
        public IEnumerable<string> Create(IEnumerable<SuccessfulSandboxRestore> successfulSandboxRestores)
        {
            // ToList forces each insert to run now rather than when the result is enumerated. The
            // IDs come back in input order. If one Create throws, the rows inserted before it stay
            // inserted and the rest are not attempted.
            return successfulSandboxRestores.Select(Create).ToList();
        }

        /// <summary>
        /// The Update
        /// </summary>
        /// <param name="successfulSandboxRestore">The successfulSandboxRestore<see cref="SuccessfulSandboxRestore" /></param>
        public void Update(SuccessfulSandboxRestore successfulSandboxRestore)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Helpers.Schema.SuccessfulSandboxRestore.TableName);
            // The update values include the ID column itself, with the same value as the WHERE
            // filter, so the key is written back unchanged.
            queryBuilder.Updates = MapSuccessfulSandboxRestoreValues(successfulSandboxRestore);
            queryBuilder.AddWhere(Helpers.Schema.SuccessfulSandboxRestore.SuccessfulSandboxRestoreId.Name, Comparison.Equals, successfulSandboxRestore.ID);
            string queryString = queryBuilder.BuildQuery(EFunctionString.Update);

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;

                bool success = int.TryParse(command.ExecuteNonQuery().ToString(System.Globalization.CultureInfo.InvariantCulture), out int result);

                if (success)
                {
                    Context.Tracer.Debug($"Successful Sandbox Restore ID: {successfulSandboxRestore.ID} has been updated", this, EFunctionString.Update);
                    return;
                }

                Context.Tracer.Debug($"Successful Sandbox Restore ID: {successfulSandboxRestore.ID} could not be updated - Command Failed", this, EFunctionString.Update);
                throw new Exception("ALTERR_CONFIGREPOS_076");
            }
        }

        /// <summary>
        /// The Update
        /// </summary>
        /// <param name="successfulSandboxRestores">The successfulSandboxRestores<see cref="IEnumerable{SuccessfulSandboxRestore}" /></param>
        public void Update(IEnumerable<SuccessfulSandboxRestore> successfulSandboxRestores)
        {
            // Updates run one at a time. The first failure stops the loop, and records already
            // updated keep their changes.
            foreach (var successfulSandboxRestore in successfulSandboxRestores)
            {
                Update(successfulSandboxRestore);
            }
        }

        /// <summary>
        /// The Delete
        /// </summary>
        /// <param name="id">The id<see cref="string" /></param>
        public void Delete(string id)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Helpers.Schema.SuccessfulSandboxRestore.TableName);
            queryBuilder.AddWhere(Helpers.Schema.SuccessfulSandboxRestore.SuccessfulSandboxRestoreId.Name, Comparison.Equals, id);
            string queryString = queryBuilder.BuildQuery(EFunctionString.Delete);

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                // The affected-row count is discarded, so deleting an ID that does not exist
                // raises no error, and the trace below is still written.
                _ = command.ExecuteNonQuery();
            }

            Context.Tracer.Debug($"Successful Sandbox Restore ID: {id} has been deleted", this, EFunctionString.Delete);
        }

        /// <summary>
        /// The Delete
        /// </summary>
        /// <param name="ids">The ids<see cref="IEnumerable{string}" /></param>
        public void Delete(IEnumerable<string> ids)
        {
            // Each ID is deleted with its own command, in the order the IDs are given.
            foreach (var id in ids)
            {
                Delete(id);
            }
        }

        /// <summary>
        /// The MapSuccessfulSandboxRestoreValues
        /// </summary>
        /// <param name="successfulSandboxRestore">The successfulSandboxRestore<see cref="SuccessfulSandboxRestore" /></param>
        /// <returns>The <see cref="Dictionary{string, object}" /></returns>
        private static Dictionary<string, object> MapSuccessfulSandboxRestoreValues(SuccessfulSandboxRestore successfulSandboxRestore)
        {
            // Builds the column-to-value map used as Inserts in Create and as Updates in Update.
            // The keys are the same schema column names that Map reads.
            return new Dictionary<string, object>
            {
                { Helpers.Schema.SuccessfulSandboxRestore.SuccessfulSandboxRestoreId.Name, successfulSandboxRestore.ID },
                { Helpers.Schema.SuccessfulSandboxRestore.SandboxRestoreTime.Name, successfulSandboxRestore.SandboxRestoreTime },
                { Helpers.Schema.SuccessfulSandboxRestore.RestoredVirtualMachineName.Name, successfulSandboxRestore.RestoredVirtualMachineName },
                { Helpers.Schema.SuccessfulSandboxRestore.RestoredVirtualMachineSystemId.Name, successfulSandboxRestore.RestoredVirtualMachineSystemId },
                { Helpers.Schema.SuccessfulSandboxRestore.RestoreToHostId.Name, successfulSandboxRestore.RestoreToHostId },
                { Helpers.Schema.SuccessfulSandboxRestore.RestoreToUnconfiguredHostAddress.Name, successfulSandboxRestore.RestoreToUnconfiguredHostAddress },
                { Helpers.Schema.SuccessfulSandboxRestore.RestoreToUnconfiguredHostAuthToken.Name, successfulSandboxRestore.RestoreToUnconfiguredHostAuthToken },
                { Helpers.Schema.SuccessfulSandboxRestore.DeleteAt.Name, successfulSandboxRestore.DeleteAt }
            };
        }
    }
}
