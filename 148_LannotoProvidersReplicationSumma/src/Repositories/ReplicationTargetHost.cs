/*
 * Stores and reads replication target host records in the ReplicationTargetHost table through the
 * database context inherited from Repository. Each operation gets a query builder from the
 * database, sets the query type, table, values and where clause, builds the SQL and runs it on a
 * new command from Context. Map and MapValues are the two directions of one column-to-property
 * mapping, keyed by the Schema.ReplicationTargetHost field names. DeleteUnusedReplicationHosts
 * asks the replication repository, through the repository provider, which host ids are still
 * referenced.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Providers.ReplicationSummary.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Providers.ReplicationSummary.Repositories
{
    public class ReplicationTargetHost : Repository<ReplicationTargetHostSummary>, IReplicationTargetHost
    {
        /// <summary>
        /// Supplies query builders and the row-parsing helper; the context that executes commands
        /// is held by the base class.
        /// </summary>
        private readonly IDatabase database;
        /// <summary>
        /// Kept to look up the replication repository in DeleteUnusedReplicationHosts.
        /// </summary>
        private readonly IRepositoryProvider repositoryProvider;

        public ReplicationTargetHost(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(context, repositoryProvider)
        {
            this.database = database;
            this.repositoryProvider = repositoryProvider;
        }

        /// <summary>
        /// Copies one row into the given summary by column name; the two type fields are read as
        /// int and the others as string. A column missing from the record makes the name indexer
        /// fail, so the select must return all six columns.
        /// </summary>
        protected override void Map(System.Data.IDataRecord record, ReplicationTargetHostSummary replicationHost)
        {
            replicationHost.ReplicationTargetHostId = database.ParseDataRowMember<string>(record[Schema.ReplicationTargetHost.ReplicationTargetHostId.Name], false);
            replicationHost.ReplicationTargetHostAddress = database.ParseDataRowMember<string>(record[Schema.ReplicationTargetHost.ReplicationTargetHostAddress.Name], false);
            replicationHost.ReplicationTargetHostName = database.ParseDataRowMember<string>(record[Schema.ReplicationTargetHost.ReplicationTargetHostName.Name], false);
            replicationHost.ReplicationTargetHostType = database.ParseDataRowMember<int>(record[Schema.ReplicationTargetHost.ReplicationTargetHostType.Name], false);
            replicationHost.ReplicationTargetHostDisplayName = database.ParseDataRowMember<string>(record[Schema.ReplicationTargetHost.ReplicationTargetHostDisplayName.Name], false);
            replicationHost.ReplicationTargetHostOperatingSystemType = database.ParseDataRowMember<int>(record[Schema.ReplicationTargetHost.ReplicationTargetHostOperatingSystemType.Name], false);
        }
        /// <summary>
        /// Reads every row of the table with no filter or ordering and maps each into a new
        /// summary; an empty table gives an empty list, not null.
        /// </summary>
        public List<ReplicationTargetHostSummary> Get()
        {
            var createQuery = this.database.GetQueryBuilder();

            createQuery.QueryType = QueryType.Select;
            createQuery.SelectAllColumns();
            createQuery.SelectFromTable(Schema.ReplicationTargetHost.TableName);

            var results = new List<ReplicationTargetHostSummary>();
            var getSql = createQuery.BuildQuery("Get");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = getSql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var entity = new ReplicationTargetHostSummary();
                        Map(reader, entity);

                        results.Add(entity);
                    }
                }
            }

            return results;
        }
        /// <summary>
        /// Looks up one host by id. The loop returns on the first row read, so if several rows
        /// share the id only the first is mapped, and no row gives null.
        /// </summary>
        public ReplicationTargetHostSummary Get(string id)
        {
            var createQuery = this.database.GetQueryBuilder();

            createQuery.QueryType = QueryType.Select;
            createQuery.SelectAllColumns();
            createQuery.SelectFromTable(Schema.ReplicationTargetHost.TableName);
            createQuery.AddWhere(Schema.ReplicationTargetHost.ReplicationTargetHostId.Name, Comparison.Equals, id, ComparisonMode.SqliteDefault);
            var getSql = createQuery.BuildQuery("Get");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = getSql;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var entity = new ReplicationTargetHostSummary();
                        Map(reader, entity);

                        return entity;
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Builds the column-to-value map for inserts; unlike the map in Update, it includes the id
        /// column.
        /// </summary>
        private Dictionary<string, object> MapValues(ReplicationTargetHostSummary summary)
        {
            return new Dictionary<string, object>
            {
                { Schema.ReplicationTargetHost.ReplicationTargetHostId.Name, summary.ReplicationTargetHostId },
                { Schema.ReplicationTargetHost.ReplicationTargetHostAddress.Name, summary.ReplicationTargetHostAddress },
                { Schema.ReplicationTargetHost.ReplicationTargetHostName.Name, summary.ReplicationTargetHostName },
                { Schema.ReplicationTargetHost.ReplicationTargetHostType.Name, summary.ReplicationTargetHostType },
                { Schema.ReplicationTargetHost.ReplicationTargetHostDisplayName.Name, summary.ReplicationTargetHostDisplayName },
                { Schema.ReplicationTargetHost.ReplicationTargetHostOperatingSystemType.Name, summary.ReplicationTargetHostOperatingSystemType }
            };
        }
        /// <summary>
        /// Inserts one host and reports whether any row was written.
        /// </summary>
        public bool Create(ReplicationTargetHostSummary summary)
        {
            // A null, empty or whitespace id is replaced by a new GUID string written back into
            // the summary, so the caller can read the generated id afterwards.
            if (string.IsNullOrWhiteSpace(summary.ReplicationTargetHostId))
            {
                summary.ReplicationTargetHostId = System.Guid.NewGuid().ToString();
            }

            var createQuery = this.database.GetQueryBuilder();
            createQuery.QueryType = QueryType.Insert;
            createQuery.SelectFromTable(Schema.ReplicationTargetHost.TableName);
            createQuery.Inserts = MapValues(summary);

            var insertSql = createQuery.BuildQuery("Create");

            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = insertSql;
                return command.ExecuteNonQuery() > 0;
            }
        }
        /// <summary>
        /// Rewrites every column except the id, which picks the row. Returns false for a null
        /// summary, after a debug trace, or when no row was changed.
        /// </summary>
        public bool Update(ReplicationTargetHostSummary summary)
        {
            if (summary == null)
            {
                this.Context.Tracer.Debug("summary is null", this, nameof(this.Update));
                return false;
            }

            var updateQuery = this.database.GetQueryBuilder();
            updateQuery.QueryType = QueryType.Update;
            updateQuery.SelectFromTable(Schema.ReplicationTargetHost.TableName);

            updateQuery.Updates = new Dictionary<string, object>
            {
                { Schema.ReplicationTargetHost.ReplicationTargetHostAddress.Name, summary.ReplicationTargetHostAddress },
                { Schema.ReplicationTargetHost.ReplicationTargetHostName.Name, summary.ReplicationTargetHostName },
                { Schema.ReplicationTargetHost.ReplicationTargetHostType.Name, summary.ReplicationTargetHostType },
                { Schema.ReplicationTargetHost.ReplicationTargetHostDisplayName.Name, summary.ReplicationTargetHostDisplayName },
                { Schema.ReplicationTargetHost.ReplicationTargetHostOperatingSystemType.Name, summary.ReplicationTargetHostOperatingSystemType }
            };

            // The id appears only in the where clause; if it matches no row, ExecuteNonQuery
            // returns 0 and Update returns false.
            updateQuery.AddWhere(Schema.ReplicationTargetHost.ReplicationTargetHostId.Name, Comparison.Equals, summary.ReplicationTargetHostId, ComparisonMode.SqliteDefault);
            var updateSql = updateQuery.BuildQuery("Update");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = updateSql;
                return command.ExecuteNonQuery() > 0;
            }
        }
        /// <summary>
        /// Removes the host with the given id; false means no row matched.
        /// </summary>
        public bool Delete(string replicationHostId)
        {
            var deleteQuery = this.database.GetQueryBuilder();
            deleteQuery.QueryType = QueryType.Delete;
            deleteQuery.SelectFromTable(Schema.ReplicationTargetHost.TableName);
            deleteQuery.AddWhere(Schema.ReplicationTargetHost.ReplicationTargetHostId.Name, Comparison.Equals, replicationHostId, ComparisonMode.SqliteDefault);
            var deleteSql = deleteQuery.BuildQuery("Delete");

            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = deleteSql;
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Deletes every host whose id is not among the distinct host ids returned by the
        /// IReplication repository.
        /// </summary>
        public void DeleteUnusedReplicationHosts()
        {
            var deleteQuery = this.database.GetQueryBuilder();
            deleteQuery.QueryType = QueryType.Delete;
            deleteQuery.SelectFromTable(Schema.ReplicationTargetHost.TableName);

            // GetRepository is called with a null factory cast to the delegate type, and the ids
            // are copied into an array before the filter is built.
            var targetHostIds = this.repositoryProvider.GetRepository<IReplication>((Func<IDatabaseContext, IDatabase, object>)null)
                .GetDistinctReplicationHostIds()
                .ToArray();

            // Each id is wrapped in single quotes and the results are joined by commas, so ids a
            // and b become 'a','b', passed as the value of a NotIn comparison.
            deleteQuery.AddWhere(Schema.ReplicationTargetHost.ReplicationTargetHostId.Name, Comparison.NotIn, string.Join(",", targetHostIds.Select(s => $"'{s}'").ToArray()), ComparisonMode.SqliteDefault);

            var deleteSql = deleteQuery.BuildQuery("DeleteUnusedReplicationHosts");

            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = deleteSql;
                // The affected row count is discarded, so callers cannot tell whether anything was
                // removed.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reports whether a row with this id exists: the first row read returns true and an empty
        /// result returns false.
        /// </summary>
        public bool Exists(string replicationHostId)
        {
            var deleteQuery = this.database.GetQueryBuilder();
            deleteQuery.QueryType = QueryType.Select;
            deleteQuery.SelectAllColumns();
            deleteQuery.SelectFromTable(Schema.ReplicationTargetHost.TableName);
            deleteQuery.AddWhere(Schema.ReplicationTargetHost.ReplicationTargetHostId.Name, Comparison.Equals, replicationHostId, ComparisonMode.SqliteDefault);
            var existsSql = deleteQuery.BuildQuery("Exists");

            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = existsSql;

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
    }
}
