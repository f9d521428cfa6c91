using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Helpers.Schema;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Repository for deduplication service endpoints, each stored as an ID, an address and a port.
    /// </summary>
    public class DedupServices : Repository<DedupService>, IDedupServices
    {
        private readonly IDatabase database;

        /// <summary>
        /// Initializes a new instance of the <see cref="DedupServices" /> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="database">The database.</param>
        /// <param name="repositoryProvider">The repository provider.</param>
        /// <exception cref="ArgumentNullException">
        /// context
        /// or
        /// database
        /// or
        /// repositoryProvider.
        /// </exception>
        public DedupServices(IConfigContext context, IDatabase database, IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }
            this.database = database;
        }

        /// <summary>
        /// Columns are read by schema name; a row's port must parse as an int.
        /// </summary>
        protected override void Map(IDataRecord record, DedupService dedupService)
        {
            dedupService.Id = this.database.ParseDataRowMember<string>(record[Schema.DedupService.DedupServiceId.Name]);
            dedupService.Address = this.database.ParseDataRowMember<string>(record[Schema.DedupService.Address.Name]);
            // Port is parsed as a non-nullable int, unlike the optional fields in other
            // repositories.
            dedupService.Port = this.database.ParseDataRowMember<int>(record[Schema.DedupService.Port.Name]);
        }
        /// <summary>
        /// Gets all dedup service entities.
        /// </summary>
        /// <returns>Collection of all dedup service entities</returns>
        public List<DedupService> Get()
        {
            var dedupServices = new List<DedupService>();

            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectAllColumns();
            builder.SelectFromTable(Schema.DedupService.TableName);
            
            var query = builder.BuildQuery();
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var dedupService = new DedupService();
                        this.Map(reader, dedupService);
                        dedupServices.Add(dedupService);
                    }
                }
            }

            return dedupServices;
        }

        /// <summary>
        /// Gets the Dedup Service with the specified id.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>The Dedup Service with the specified id.</returns>
        public DedupService Get(string id)
        {
            // An empty object is created first so that, if no row matches, its ID stays empty and
            // is turned into null below.
            var dedupService = new DedupService();

            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectAllColumns();
            builder.SelectFromTable(Schema.DedupService.TableName);
            builder.AddWhere(Schema.DedupService.DedupServiceId.Name, Comparison.Equal, id);

            var query = builder.BuildQuery();
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    // If several rows share the ID, each is mapped over the same object and the
                    // last one read wins.
                    while (reader.Read())
                    {
                        this.Map(reader, dedupService);
                    }
                }
            }

            // A matching row with an empty ID is also reported as not found.
            if (string.IsNullOrEmpty(dedupService.Id))
            {
                dedupService = null;
            }

            return dedupService;
        }

        /// <summary>
        /// Gets the first available Dedup Service.
        /// </summary>
        /// <returns>The first available dedup service, <c>null</c> if there are none.</returns>
        public DedupService GetFirst()
        {
            // No ordering is added to the query, so which row comes first is left to the database.
            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectAllColumns();
            builder.SelectFromTable(Schema.DedupService.TableName);
            
            var query = builder.BuildQuery();
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var result = new DedupService();
                        this.Map(reader, result);
                        // Returns on the first row; the reader and command are still disposed by
                        // the using blocks.
                        return result;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Creates the specified dedup service entry into the database.
        /// </summary>
        /// <param name="dedupService">The Dedup Service to create.</param>
        /// <returns>The newly created Dedup Service.</returns>
        /// <exception cref="System.Exception">ALTERR_CONFIGREPOS_028</exception>
        public DedupService Create(DedupService dedupService)
        {
            // A caller-supplied ID is kept; only a null or empty one is replaced by a new GUID,
            // written back to the passed object.
            if (string.IsNullOrEmpty(dedupService.Id))
            {
                dedupService.Id = Guid.NewGuid().ToString();
            }

            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Insert;
            builder.SelectFromTable(Schema.DedupService.TableName);
            builder.Inserts = this.MapValues(dedupService);

            bool result;
            var query = builder.BuildQuery();
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                int rows;
                // ExecuteNonQuery returns an int, so this parse succeeds for any row count; a
                // failed insert surfaces only as an exception from the command.
                result = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out rows);
            }

            if (result)
            {
                this.Context.Log(MethodBase.GetCurrentMethod().Name, $"Dedup Service ID {dedupService.Id} has been created");
                return dedupService;
            }

            this.Context.Log(MethodBase.GetCurrentMethod().Name, $"Dedup Service ID {dedupService.Id} could not be created - Command Failed");
            throw new Exception("ALTERR_CONFIGREPOS_028");
        }

        /// <summary>
        /// Creates the specified dedup service entries into the database.
        /// </summary>
        /// <param name="dedupServices">The Dedup Services to create.</param>
        /// <returns>The newly created Dedup Services.</returns>
        public List<DedupService> Create(List<DedupService> dedupServices)
        {
            // Entries are created one at a time with no transaction, so a failure partway leaves
            // the earlier entries stored; a null list throws.
            return dedupServices.Select(Create).ToList();
        }

        /// <summary>
        /// Updates the Dedup Service with the specified id to the specified value.
        /// </summary>
        /// <param name="dedupService">The Dedup Service to update.</param>
        /// <exception cref="System.Exception">Command Failed</exception>
        public void Update(DedupService dedupService)
        {
            // There is no check on the ID here; an ID that matches no row leads to an update that
            // touches nothing.
            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Update;
            builder.SelectFromTable(Schema.DedupService.TableName);
            builder.Updates = this.MapValues(dedupService);
            // The filter uses the same ID that is also written to the ID column, so the ID itself
            // never changes through this method.
            builder.AddWhere(Schema.DedupService.DedupServiceId.Name, Comparison.Equal, dedupService.Id);

            bool result;
            var query = builder.BuildQuery();
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                int rows;
                // Any returned row count parses, zero included, so an update matching no row is
                // still logged as done.
                result = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out rows);
            }

            if (result)
            {
                this.Context.Log(MethodBase.GetCurrentMethod().Name, $"Dedup Service ID: {dedupService.Id} has been updated");
                return;
            }

            this.Context.Log(MethodBase.GetCurrentMethod().Name, $"Dedup Service ID: {dedupService.Id} could not be updated - Command Failed");
            throw new Exception("ALTERR_CONFIGREPOS_045");
        }

        /// <summary>
        /// Updates the Dedup Services with the values provided.
        /// </summary>
        /// <param name="dedupServices">The dedup services to update.</param>
        public void Update(List<DedupService> dedupServices)
        {
            // Updates run one by one; an exception stops the loop with earlier updates already
            // applied.
            foreach (var dedupService in dedupServices)
            {
                this.Update(dedupService);
            }
        }

        /// <summary>
        /// Deletes the Dedup Service with the specified id.
        /// </summary>
        /// <param name="id">The id of the Dedup Service to delete.</param>
        /// <exception cref="ArgumentNullException">id</exception>
        public void Delete(string id)
        {
            // Rejecting an empty ID keeps the delete from being built with an empty filter value.
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id");
            }

            var builder = database.GetQueryBuilder();
            builder.QueryType = QueryType.Delete;
            builder.SelectFromTable(Schema.DedupService.TableName);
            builder.AddWhere(Schema.DedupService.DedupServiceId.Name, Comparison.Equal, id);

            var query = builder.BuildQuery();
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                // The affected row count is ignored, so deleting an unknown ID completes silently.
                command.ExecuteNonQuery();
            }

            this.Context.Log(MethodBase.GetCurrentMethod().Name, $"Dedup Service ID {id} deleted");
        }

        /// <summary>
        /// Deletes the Dedup Services with the specified ids.
        /// </summary>
        /// <param name="ids">The identifiers.</param>
        public void Delete(List<string> ids)
        {
            // A null or empty ID in the list throws partway, after the earlier IDs are already
            // deleted.
            foreach (var id in ids)
            {
                this.Delete(id);
            }
        }

        /// <summary>
        /// Shared by insert and update so that both write the same three columns under the same
        /// schema names.
        /// </summary>
        private Dictionary<string, object> MapValues(DedupService dedupService)
        {
            return new Dictionary<string, object>
            {
                { Schema.DedupService.DedupServiceId.Name, dedupService.Id },
                { Schema.DedupService.Address.Name, dedupService.Address },
                { Schema.DedupService.Port.Name, dedupService.Port }
            };
        }
    }
}
