/*
 * Stores and reads dedup service entries, each an id, an address and a port, in one configuration
 * table. Each operation gets a query builder from the injected database and sets the query type,
 * table, values and filters. It builds the SQL text and runs it through a command created by the
 * base repository's Context. Read paths turn each row into a DedupService through Map, and write
 * paths turn an entity into a column-to-value dictionary through MapValues. Create and Update log
 * through Context and throw a coded exception when their success check fails, and the list
 * overloads loop over the single-item versions.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Repositories;
using System;
using DedupServiceSchema = Lannoto.Providers.OffsiteServer.Config.Helpers.Schema.DedupService;

namespace Lannoto.Providers.OffsiteServer.Config.Repositories
{
    /// <summary>
    /// The base class supplies Context, which creates commands and writes log entries, while the
    /// injected database builds query text and parses column values.
    /// </summary>
    public class DedupServices : Repository<DedupService>, IDedupServices
    {
        private readonly IDatabase database;

        public DedupServices(IConfigContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(context, repositoryProvider)
        {
            // Fails at construction rather than on first use, since every query method here
            // dereferences database.
            if (database == null)
                throw new ArgumentNullException(nameof(database));

            this.database = database;
        }

        /// <summary>
        /// Copies the current row's id, address and port columns, looked up by their schema names,
        /// into the given instance. Only these three fields are assigned, which is what lets
        /// Get(id) map repeatedly onto one reused object.
        /// </summary>
        protected override void Map(IDataRecord record, DedupService dedupService)
        {
            dedupService.Id = database.ParseDataRowMember<string>(record[DedupServiceSchema.DedupServiceId.Name]);
            dedupService.Address = database.ParseDataRowMember<string>(record[DedupServiceSchema.Address.Name]);
            dedupService.Port = database.ParseDataRowMember<int>(record[DedupServiceSchema.Port.Name]);
        }

        public List<DedupService> Get()
        {
            // An empty table gives an empty list, never null, and each row gets its own new
            // instance, so list items never share state.
            List<DedupService> foundDedupServices = new List<DedupService>();
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(DedupServiceSchema.TableName);
            string query = queryBuilder.BuildQuery();
            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DedupService foundDedupService = new DedupService();
                        Map(reader, foundDedupService);
                        foundDedupServices.Add(foundDedupService);
                    }
                }
            }
            return foundDedupServices;
        }

        public DedupService Get(string id)
        {
            // One instance is created before the query and reused for every matching row, so if
            // several rows share the id, the last row read wins. If no row matches, Map never runs
            // and the check below decides from the untouched instance.
            DedupService foundDedupService = new DedupService();
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(DedupServiceSchema.TableName);
            queryBuilder.AddWhere(DedupServiceSchema.DedupServiceId.Name, Comparison.Equals, id);
            string query = queryBuilder.BuildQuery();
            using (IDbCommand cmd = Context.CreateCommand())
            {

                cmd.CommandText = query;
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Map(reader, foundDedupService);
                    }
                }
            }

            // An empty or null Id after reading means no row was mapped, or the stored id was
            // empty, and the caller gets null instead of a blank object.
            if (string.IsNullOrEmpty(foundDedupService.Id))
            {
                foundDedupService = null;
            }

            return foundDedupService;
        }

        public DedupService GetFirst()
        {
            // No ordering is set, so which row counts as first is whatever order the database
            // returns.
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(DedupServiceSchema.TableName);
            string query = queryBuilder.BuildQuery();
            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DedupService foundDedupService = new DedupService();
                        Map(reader, foundDedupService);
                        // Returning from inside the loop still disposes the reader and the command
                        // through the using blocks. An empty table falls through to the null
                        // below.
                        return foundDedupService;
                    }
                }
            }
            return null;
        }

        public DedupService Create(DedupService dedupService)
        {
            // A caller-supplied Id is kept. Otherwise a new GUID string is assigned on the passed
            // object itself, so the caller sees the generated Id and gets the same instance back.
            if (string.IsNullOrEmpty(dedupService.Id))
            {
                dedupService.Id = System.Guid.NewGuid().ToString();
            }

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(DedupServiceSchema.TableName);
            queryBuilder.Inserts = MapValues(dedupService);
            bool success;
            string query = queryBuilder.BuildQuery();
            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                int response;
                // The affected-row count is turned into invariant-culture text and parsed back.
                // The branch below follows that parse result, not the number of rows. A database
                // error instead surfaces as an exception from ExecuteNonQuery, before any logging.
                success = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out response);
            }
            if (success)
            {
                Context.Log(MethodBase.GetCurrentMethod().Name, $"Dedup Service ID {dedupService.Id} has been created", null);
                return dedupService;
            }

            Context.Log(MethodBase.GetCurrentMethod().Name, $"Dedup Service ID {dedupService.Id} could not be created - Command Failed", null);
            // The failure is logged with the Id first, and the exception message is an error code
            // rather than readable text.
            throw new System.Exception("ALTERR_CONFIGREPOS_028");
        }

        public List<DedupService> Create(List<DedupService> dedupServices)
        {
            // Items are created in list order and mutated in place. If one throws, the items
            // before it are already inserted and nothing here undoes them.
            return dedupServices.Select(Create).ToList();
        }

        public void Update(DedupService dedupService)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(DedupServiceSchema.TableName);
            queryBuilder.Updates = MapValues(dedupService);
            // The filter uses the entity's own Id, and MapValues also writes that Id into the id
            // column, so the key column is set to its current value.
            queryBuilder.AddWhere(DedupServiceSchema.DedupServiceId.Name, Comparison.Equals, dedupService.Id);
            bool success;
            string query = queryBuilder.BuildQuery();
            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                int response;
                success = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out response);
            }
            if (success)
            {
                Context.Log(MethodBase.GetCurrentMethod().Name, $"Dedup Service ID: {dedupService.Id} has been updated", null);
                return;
            }

            Context.Log(MethodBase.GetCurrentMethod().Name, $"Dedup Service ID: {dedupService.Id} could not be updated - Command Failed", null);
            throw new System.Exception("ALTERR_CONFIGREPOS_045");
        }

        public void Update(List<DedupService> dedupServices)
        {
            // Items are updated one at a time, and an exception stops the loop with the earlier
            // updates already applied.
            foreach (DedupService dedupService in dedupServices)
            {
                Update(dedupService);
            }
        }

        public void Delete(string id)
        {
            // Empty strings are rejected too, with ArgumentNullException, so a delete never runs
            // with an empty id filter.
            if (string.IsNullOrEmpty(id))
                throw new System.ArgumentNullException(nameof(id));

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(DedupServiceSchema.TableName);
            queryBuilder.AddWhere(DedupServiceSchema.DedupServiceId.Name, Comparison.Equals, id);
            string query = queryBuilder.BuildQuery();
            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                // The affected-row count is ignored, so deleting an id that matches no row still
                // logs it as deleted.
                cmd.ExecuteNonQuery();
            }
            Context.Log(MethodBase.GetCurrentMethod().Name, $"Dedup Service ID {id} deleted", null);
        }

        public void Delete(List<string> ids)
        {
            // Stops at the first id that throws, for example a null or empty one, leaving the
            // earlier deletes in place.
            foreach (string id in ids)
            {
                Delete(id);
            }
        }

        private Dictionary<string, object> MapValues(DedupService dedupService)
        {
            // Create and Update both use this map, so the same three columns are written either
            // way. Port is stored as a boxed int.
            Dictionary<string, object> map = new Dictionary<string, object>
            {
                { DedupServiceSchema.DedupServiceId.Name, dedupService.Id },
                { DedupServiceSchema.Address.Name, dedupService.Address },
                { DedupServiceSchema.Port.Name, dedupService.Port }
            };
            return map;
        }
    }
}
