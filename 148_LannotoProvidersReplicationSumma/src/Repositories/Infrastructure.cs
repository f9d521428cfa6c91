/*
 * Reads and writes rows of the infrastructure summary table, where each row links a cluster and
 * host to one virtual machine. Every operation follows the same path: it gets a fresh query
 * builder from the injected database, sets the query type, table and where clauses, builds the SQL
 * text, and runs it on a command created from the base class context. Reads pass each row through
 * Map to fill an InfrastructureSummary. Writes turn an entity into a column-to-value dictionary.
 * Single-row lookups return the first row the reader yields, or null when there is none; writes
 * report success as an affected-row count above zero.
 */
#region imports

using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Providers.ReplicationSummary.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;

#endregion

namespace Lannoto.Providers.ReplicationSummary.Repositories
{
    /// <summary>
    /// Repository for InfrastructureSummary rows. Commands come from the inherited Context, while
    /// building queries and parsing values go through the separate IDatabase, so both must be
    /// supplied for any method to work.
    /// </summary>
    public class Infrastructure : Repository<InfrastructureSummary>, IInfrastructureSummary
    {
        #region Attributes

        /// <summary>
        /// Used in every method to get a new query builder and, in Map, to convert raw record
        /// values into typed properties. A new builder is requested per call, so no query state
        /// carries over between calls.
        /// </summary>
        private readonly IDatabase database;

        #endregion

        #region Constructors

        /// <summary>
        /// The context and repository provider go to the base class, which exposes Context; only
        /// the database reference is kept here.
        /// </summary>
        public Infrastructure(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(context, repositoryProvider)
        {
            this.database = database;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Copies one record into an existing entity, looking each column up by its schema name
        /// rather than its position, so column order in the result set does not matter. The boolean
        /// passed to ParseDataRowMember is true only for the two enum columns and false for the
        /// string columns.
        /// </summary>
        protected override void Map(System.Data.IDataRecord record, InfrastructureSummary infrastructure)
        {
            infrastructure.Id = database.ParseDataRowMember<string>(record[Schema.Infrastructure.Id.Name], false);
            infrastructure.ClusterId = database.ParseDataRowMember<string>(record[Schema.Infrastructure.ClusterId.Name], false);
            infrastructure.HostId = database.ParseDataRowMember<string>(record[Schema.Infrastructure.HostId.Name], false);
            infrastructure.HostType = database.ParseDataRowMember<HostType>(record[Schema.Infrastructure.HostType.Name], true);
            // The operating system column is checked for DBNull before parsing, so a row with no
            // stored value is read as Windows instead of being handed to the enum parser.
            if (record[Schema.Infrastructure.HostOperatingSystemType.Name] != DBNull.Value)
            {
                infrastructure.HostOperatingSystemType = database.ParseDataRowMember<Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType>(record[Schema.Infrastructure.HostOperatingSystemType.Name], true);
            }
            else
            {
                infrastructure.HostOperatingSystemType = Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.Windows;
            }
            infrastructure.HostName = database.ParseDataRowMember<string>(record[Schema.Infrastructure.HostName.Name], false);
            infrastructure.HostLabel = database.ParseDataRowMember<string>(record[Schema.Infrastructure.HostLabel.Name], false);
            infrastructure.VirtualMachineId = database.ParseDataRowMember<string>(record[Schema.Infrastructure.VirtualMachineId.Name], false);
            infrastructure.VirtualMachineSystemId = database.ParseDataRowMember<string>(record[Schema.Infrastructure.VirtualMachineSystemId.Name], false);
            infrastructure.VirtualMachineName = database.ParseDataRowMember<string>(record[Schema.Infrastructure.VirtualMachineName.Name], false);
        }

        /// <summary>
        /// Returns every row in the table with no filter. When the table is empty the result is an
        /// empty list, never null.
        /// </summary>
        public List<InfrastructureSummary> Get()
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Infrastructure.TableName);
            var summaries = new List<InfrastructureSummary>();
            // Each method passes its own name to BuildQuery, so overloads that share a name, such
            // as the three Get methods, pass the same string.
            var sql = queryBuilder.BuildQuery(nameof(Get));
            using (var command = Context.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    // Each row gets a new InfrastructureSummary instance, so the list never holds
                    // the same object twice even if two rows are identical.
                    while (reader.Read())
                    {
                        var summary = new InfrastructureSummary();
                        Map(reader, summary);
                        summaries.Add(summary);
                    }
                }
            }
            return summaries;
        }

        /// <summary>
        /// Gets a InfrastructureSummary record based on the provided parameters.
        /// </summary>
        /// <returns>The corresponding infrastructure record.</returns>
        /// <param name="id">Identifier.</param>
        public InfrastructureSummary Get(string id)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Infrastructure.TableName);
            queryBuilder.AddWhere(Schema.Infrastructure.Id.Name, Comparison.Equals, id);
            string sql = queryBuilder.BuildQuery(nameof(Get));
            using (var command = Context.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    // The loop body returns on its first pass, so it acts as an if: only the first
                    // row is mapped, and any further rows that share the id are ignored in
                    // whatever order the database returns them.
                    while (reader.Read())
                    {
                        var infrastructure = new InfrastructureSummary();
                        Map(reader, infrastructure);
                        return infrastructure;
                    }
                }
            }
            // Reached only when the reader yielded no rows, so callers must treat null as "not
            // found".
            return null;
        }

        /// <summary>
        /// Looks up a row by both virtual machine identifiers at once. Each AddWhere call adds one
        /// condition to the same builder, and the first matching row is returned, or null when none
        /// matches.
        /// </summary>
        public InfrastructureSummary Get(string virtualMachineId, string virtualMachineSystemId)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Infrastructure.TableName);
            queryBuilder.AddWhere(Schema.Infrastructure.VirtualMachineId.Name, Comparison.Equals, virtualMachineId);
            queryBuilder.AddWhere(Schema.Infrastructure.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);
            string sql = queryBuilder.BuildQuery(nameof(Get));
            using (var command = Context.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var infrastructure = new InfrastructureSummary();
                        Map(reader, infrastructure);
                        return infrastructure;
                    }
                }
            }
            return null;
        }

        /*
         * Gets the associated infrastructure summary record by virtual machine id
         */
        public InfrastructureSummary GetByVirtualMachineDbId(string virtualMachineId)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Infrastructure.TableName);
            // Unlike the two-argument Get, this filters only on the virtual machine id. If several
            // rows share that id with different system ids, the first one returned by the database
            // wins.
            queryBuilder.AddWhere(Schema.Infrastructure.VirtualMachineId.Name, Comparison.Equals, virtualMachineId);
            string sql = queryBuilder.BuildQuery(nameof(GetByVirtualMachineDbId));
            using (var command = Context.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var infrastructure = new InfrastructureSummary();
                        Map(reader, infrastructure);
                        return infrastructure;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the full column map, including Id, for Create. Update writes its own map without
        /// Id because there Id is the key in the where clause and is not changed.
        /// </summary>
        private Dictionary<string, object> MapValues(InfrastructureSummary infrastructure)
        {
            return new Dictionary<string, object>
            {
                { Schema.Infrastructure.Id.Name, infrastructure.Id },
                { Schema.Infrastructure.ClusterId.Name, infrastructure.ClusterId},
                { Schema.Infrastructure.HostId.Name, infrastructure.HostId},
                { Schema.Infrastructure.HostType.Name, infrastructure.HostType},
                { Schema.Infrastructure.HostOperatingSystemType.Name, infrastructure.HostOperatingSystemType},
                { Schema.Infrastructure.HostName.Name, infrastructure.HostName},
                { Schema.Infrastructure.HostLabel.Name, infrastructure.HostLabel},
                { Schema.Infrastructure.VirtualMachineId.Name, infrastructure.VirtualMachineId},
                { Schema.Infrastructure.VirtualMachineSystemId.Name, infrastructure.VirtualMachineSystemId},
                { Schema.Infrastructure.VirtualMachineName.Name, infrastructure.VirtualMachineName}
            };
        }

        /// <summary>
        /// Creates a infrastructure record in the database
        /// </summary>
        /// <param name="infrastructure">The infrastructure record to save.</param>
        public bool Create(InfrastructureSummary infrastructure)
        {
            // A null, empty or whitespace-only Id is replaced with a new GUID string, such as the
            // 36-character hyphenated form Guid.ToString gives. This changes the caller's object,
            // so after Create returns the caller can read the Id that was stored.
            if (string.IsNullOrWhiteSpace(infrastructure.Id))
            {
                infrastructure.Id = Guid.NewGuid().ToString();
            }
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Schema.Infrastructure.TableName);
            // The Id check above has to run before MapValues, or the insert would carry the blank
            // Id instead of the generated one.
            queryBuilder.Inserts = MapValues(infrastructure);
            string sql = queryBuilder.BuildQuery(nameof(Create));
            using (var command = Context.CreateCommand())
            {
                command.CommandText = sql;
                // Success means at least one row was affected. A result of 0 returns false, and 1
                // returns true.
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Updates a infrastructure record in the database
        /// </summary>
        /// <param name="infrastructure">The infrastructure record to update.</param>
        public bool Update(InfrastructureSummary infrastructure)
        {
            // A null entity is traced at debug level and reported as false without building or
            // running any query.
            if (infrastructure == null)
            {
                Context.Tracer.Debug("infrastructure is null", this, nameof(Update));
                return false;
            }
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.Infrastructure.TableName);
            // Every column except Id is overwritten with the entity's current values, so
            // properties the caller left unset are written as well.
            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.Infrastructure.ClusterId.Name, infrastructure.ClusterId},
                { Schema.Infrastructure.HostId.Name, infrastructure.HostId},
                { Schema.Infrastructure.HostType.Name, infrastructure.HostType},
                { Schema.Infrastructure.HostOperatingSystemType.Name, infrastructure.HostOperatingSystemType},
                { Schema.Infrastructure.HostName.Name, infrastructure.HostName},
                { Schema.Infrastructure.HostLabel.Name, infrastructure.HostLabel},
                { Schema.Infrastructure.VirtualMachineId.Name, infrastructure.VirtualMachineId},
                { Schema.Infrastructure.VirtualMachineSystemId.Name, infrastructure.VirtualMachineSystemId},
                { Schema.Infrastructure.VirtualMachineName.Name, infrastructure.VirtualMachineName}
            };
            // The row is chosen only by Id. If no row has that Id, no row is affected and the
            // method returns false, rather than inserting one.
            queryBuilder.AddWhere(Schema.Infrastructure.Id.Name, Comparison.Equals, infrastructure.Id);
            string sql = queryBuilder.BuildQuery(nameof(Update));
            using (var command = Context.CreateCommand())
            {
                command.CommandText = sql;
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Delete a infrastructure record using the provided id
        /// </summary>
        /// <returns><c>true</c>, if the record was deleted, <c>false</c> otherwise.</returns>
        /// <param name="id">Record id.</param>
        public bool Delete(string id)
        {
            // Removes every row whose Id equals the argument. Returns false when nothing matched,
            // so deleting an id that is already gone is not an error.
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.Infrastructure.TableName);
            queryBuilder.AddWhere(Schema.Infrastructure.Id.Name, Comparison.Equals, id);
            string sql = queryBuilder.BuildQuery(nameof(Delete));
            using (var command = Context.CreateCommand())
            {
                command.CommandText = sql;
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Checks if a infrastructure record exists for the provided id
        /// </summary>
        /// <returns><c>true</c>, if the record exists, <c>false</c> otherwise.</returns>
        /// <param name="id">
        /// Id of the infrastructure.</param>
        public bool Exists(string id)
        {
            // Selects all columns only to test whether a row exists; no row is mapped.
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Infrastructure.TableName);
            queryBuilder.AddWhere(Schema.Infrastructure.Id.Name, Comparison.Equals, id);
            string sql = queryBuilder.BuildQuery(nameof(Exists));
            using (var command = Context.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    // Returns true as soon as one row is read. The using blocks still dispose the
                    // reader and command when the method returns from inside them.
                    while (reader.Read())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks for a row matching the host id together with both virtual machine identifiers,
        /// with one where condition per argument. As with the single-id overload, the first row
        /// read is enough to return true.
        /// </summary>
        public bool Exists(string hostId, string virtualMachineId, string virtualMachineSystemId)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Infrastructure.TableName);
            queryBuilder.AddWhere(Schema.Infrastructure.HostId.Name, Comparison.Equals, hostId);
            queryBuilder.AddWhere(Schema.Infrastructure.VirtualMachineId.Name, Comparison.Equals, virtualMachineId);
            queryBuilder.AddWhere(Schema.Infrastructure.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);
            string sql = queryBuilder.BuildQuery(nameof(Exists));
            using (var command = Context.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets a InfrastructureSummary record based on the provided parameters.
        /// This function will retrieve the virtual machine for the current cluster identifier.
        /// </summary>
        /// <returns>The corresponding infrastructure record.</returns>
        /// <param name="clusterId">Identifier.</param>
        /// <param name="virtualMachineSystemId">Virtual machine system identifier.</param>
        public InfrastructureSummary GetByClusterId(string clusterId, string virtualMachineSystemId)
        {
            // Matches on cluster id and virtual machine system id, leaving out the virtual machine
            // id. The first matching row is mapped and returned, and null means no row in that
            // cluster has that system id.
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Infrastructure.TableName);
            queryBuilder.AddWhere(Schema.Infrastructure.ClusterId.Name, Comparison.Equals, clusterId);
            queryBuilder.AddWhere(Schema.Infrastructure.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);
            string sql = queryBuilder.BuildQuery(nameof(GetByClusterId));
            using (var command = Context.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var infrastructure = new InfrastructureSummary();
                        Map(reader, infrastructure);
                        return infrastructure;
                    }
                }
            }
            return null;
        }
        #endregion
    }
}
