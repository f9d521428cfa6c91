/*
 * Reads and writes rows of the protected data export table, storing each ID and Value exactly as
 * given, with no encryption step. Every operation gets a fresh query builder from the injected
 * database and sets the query type, the table and an optional WHERE on the ID column. It then
 * builds the SQL text and runs it through a command created by the base Context. Reads pass each
 * row through Map, writes turn an entity into a column map with MapProtectedValues, and the batch
 * overloads call the single-item methods one by one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Schema = Lannoto.Providers.Config.Helpers.Schema;

namespace Lannoto.Providers.Config.Repositories
{
    public class ProtectedDataExports : Repository<ProtectedData>, IProtectedDataExports
    {
        private readonly IDatabase database;

        public ProtectedDataExports(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(context,
            repositoryProvider)
        {
            // Checked here so query building never meets a null field; context is checked by the
            // base constructor.
            if (database == null)
                throw new ArgumentNullException("database");
            this.database = database;
        }

        /// <summary>
        /// Copies the ID and Value columns onto the given object; Value is kept as stored, unlike
        /// ProtectedDatas, which decrypts it.
        /// </summary>
        protected override void Map(System.Data.IDataRecord record, ProtectedData protectedDataExport)
        {
            protectedDataExport.ID = database.ParseDataRowMember<string>(record[Schema.ProtectedDataExport.ProtectedDataExportId.Name]);
            protectedDataExport.Value = database.ParseDataRowMember<string>(record[Schema.ProtectedDataExport.Value.Name]);
        }

        /// <summary>
        /// Returns every row as a fully built list, so the reader and command are closed before the
        /// caller iterates; an empty table yields an empty list.
        /// </summary>
        public IEnumerable<ProtectedData> Get()
        {
            List<ProtectedData> protectedDataExports = new List<ProtectedData>();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.ProtectedDataExport.TableName);

            String query = queryBuilder.BuildQuery("Get");

            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (System.Data.IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ProtectedData protectedDataExport = new ProtectedData();
                        Map(reader, protectedDataExport);
                        protectedDataExports.Add(protectedDataExport);
                    }
                }
            }
            return protectedDataExports;
        }

        /// <summary>
        /// Starts from an empty entity: if no row matches, the caller gets default ID and Value,
        /// and if several match, Map runs for each and the last row's values win.
        /// </summary>
        public ProtectedData GetValue(string protectedDataExportId)
        {
            ProtectedData protectedDataExport = new ProtectedData();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.ProtectedDataExport.TableName);

            queryBuilder.AddWhere(Schema.ProtectedDataExport.ProtectedDataExportId.Name, Comparison.Equals, protectedDataExportId);

            String query = queryBuilder.BuildQuery("GetValue");

            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (System.Data.IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Map(reader, protectedDataExport);
                    }
                }
            }
            return protectedDataExport;
        }

        /// <summary>
        /// Inserts the entity under its own ID, which the caller must set beforehand because none
        /// is generated here, and returns that ID.
        /// </summary>
        public string Create(ProtectedData protectedDataExport)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Schema.ProtectedDataExport.TableName);
            queryBuilder.Inserts = MapProtectedValues(protectedDataExport);

            IDbCommand cmd;
            String query;
            Int32 result;
            bool conversion;

            query = queryBuilder.BuildQuery("Create");
            cmd = Context.CreateCommand();
            try
            {
                cmd.CommandText = query;
                // ExecuteNonQuery returns the affected-row count as an int, so this parse succeeds
                // whenever the command returns; the count itself is not compared, so zero inserted
                // rows still counts as success.
                conversion = Int32.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out result);
            }
            finally
            {
                if (cmd != null) cmd.Dispose();
            }

            if (conversion)
            {
                Context.Tracer.Debug($"Protected Data Export ID: {protectedDataExport.ID} created", this, "Create");
                return protectedDataExport.ID;
            }

            Context.Tracer.Debug($"Protected Data Export could not be created", this, "Create");
            // Reached only if the parse above fails; the message is an error code rather than
            // text.
            throw new Exception("ALTERR_CONFIGREPOS_092");
        }

        /// <summary>
        /// ToList forces every insert to run, in input order, before returning; an exception stops
        /// the loop and earlier inserts stay in the table.
        /// </summary>
        public IEnumerable<string> Create(IEnumerable<ProtectedData> protectedDataExports)
        {
            return protectedDataExports.Select(Create).ToList();
        }

        /// <summary>
        /// Rewrites ID and Value on the row whose ID equals the entity's ID; as in Create the
        /// affected-row count is not checked, so an ID with no matching row is still traced as
        /// updated.
        /// </summary>
        public void Update(ProtectedData protectedDataExport)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.ProtectedDataExport.TableName);
            queryBuilder.Updates = MapProtectedValues(protectedDataExport);

            queryBuilder.AddWhere(Schema.ProtectedDataExport.ProtectedDataExportId.Name, Comparison.Equals, protectedDataExport.ID);

            IDbCommand cmd;
            string query;
            int result;
            bool conversion;

            query = queryBuilder.BuildQuery("Update");

            cmd = Context.CreateCommand();
            try
            {
                cmd.CommandText = query;
                conversion = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out result);
            }
            finally
            {
                if (cmd != null) cmd.Dispose();
            }

            if (conversion)
            {
                Context.Tracer.Debug($"Protected Data Export ID: {protectedDataExport.ID} updated", this, "Update");
            }
            else
            {
                Context.Tracer.Debug($"Protected Data Export could not be updated", this, "Update");
                throw new Exception("ALTERR_CONFIGREPOS_091");
            }
        }

        /// <summary>
        /// Updates one entity at a time with no shared transaction, so an exception leaves earlier
        /// updates applied.
        /// </summary>
        public void Update(IEnumerable<ProtectedData> protectedDataExports)
        {
            foreach (ProtectedData protectedDataExport in protectedDataExports)
            {
                Update(protectedDataExport);
            }
        }

        public void Delete(string protectedDataExportId)
        {
            // Null or empty IDs are refused before any SQL is built.
            if (String.IsNullOrEmpty(protectedDataExportId))
                throw new ArgumentNullException("protectedDataExportId");

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.ProtectedDataExport.TableName);
            queryBuilder.AddWhere(Schema.ProtectedDataExport.ProtectedDataExportId.Name, Comparison.Equals, protectedDataExportId);

            string query = queryBuilder.BuildQuery("Delete");

            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                // The affected-row count is discarded, so deleting an ID that does not exist is
                // silent apart from the trace line.
                cmd.ExecuteNonQuery();
            }

            Context.Tracer.Debug($"Protected Data Export ID: {protectedDataExportId} bas been deleted", this, "Delete");
        }

        /// <summary>
        /// Calls the single Delete per ID, so a null or empty entry throws after the preceding IDs
        /// are already deleted.
        /// </summary>
        public void Delete(IEnumerable<string> protectedDataIds)
        {
            foreach (string protectedDataExportsId in protectedDataIds)
            {
                Delete(protectedDataExportsId);
            }
        }

        /// <summary>
        /// Serves as both Insert values and Update assignments, so an update also writes the ID
        /// column, with the same value it matches on.
        /// </summary>
        private Dictionary<string, object> MapProtectedValues(ProtectedData protectedDataExport)
        {
            return new Dictionary<string, object>
            {
                {Schema.ProtectedDataExport.ProtectedDataExportId.Name, protectedDataExport.ID},
                {Schema.ProtectedDataExport.Value.Name, protectedDataExport.Value},
            };
        }
    }
}
