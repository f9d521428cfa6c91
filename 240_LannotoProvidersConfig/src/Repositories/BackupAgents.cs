/*
 * Stores and loads backup agent records in one database table, turning each row into a BackupAgent
 * and each BackupAgent back into a dictionary keyed by schema column names. Every query is built
 * with the database's query builder and run on a command from the shared context. The token column
 * holds an id into the protected-data repository rather than the token itself. Reads resolve that
 * id after Map has filled the other fields, and token writes go through SetAuthenticationToken,
 * which creates or updates the protected entry. Lookups that return one record give an empty
 * BackupAgent, not null, when no row matches.
 */
namespace Lannoto.Providers.Config.Repositories
{

#region "Using Directives"

using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Schema = Lannoto.Providers.Config.Helpers.Schema;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

#endregion

/// <summary>
/// Repository for BackupAgent rows that combines the base repository's context and repository
/// provider with an IDatabase for query building and value parsing. Token handling depends on the
/// protected-data repository fetched from the provider, so both must be usable before any read or
/// token write.
/// </summary>
public class BackupAgents : Repository<BackupAgent>, IBackupAgents
    {
        /// <summary>
        /// Source of query builders and of the typed parsing used for every column read; set once
        /// in the constructor and required non-null.
        /// </summary>
        private readonly IDatabase database;
        
        /// <summary>
        /// Only the database argument is checked here; the context and repository provider go to
        /// the base constructor.
        /// </summary>
        public BackupAgents(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(context, repositoryProvider)
        {
            if ((database == null))
            {
                throw new System.ArgumentNullException("database");
            }
            this.database = database;
        }

        /// <summary>
        /// Fills every mapped field except the resolved token: AuthenticationToken receives the raw
        /// column value, the protected-data id, which MapAuthenticationToken must replace
        /// afterwards. Callers therefore always call Map first and MapAuthenticationToken second.
        /// </summary>
        protected override void Map(IDataRecord record, BackupAgent entity)
        {
            entity.Id = this.database.ParseDataRowMember<string>(record[Schema.BackupAgent.BackupAgentId.Name]);
            entity.Address = this.database.ParseDataRowMember<string>(record[Schema.BackupAgent.Address.Name]);
            entity.Port = this.database.ParseDataRowMember<int>(record[Schema.BackupAgent.Port.Name]);
            entity.AuthenticationToken = this.database.ParseDataRowMember<string>(record[Schema.BackupAgent.AuthenticationToken.Name]);
            entity.RunsOnHostId = this.database.ParseDataRowMember<string>(record[Schema.BackupAgent.RunsOnHostFk.Name]);
            // A NULL status column maps to Unknown instead of being parsed; any other value is
            // parsed into the enum with the extra true flag.
            entity.ConnectionStatus = (record[Schema.BackupAgent.ConnectionStatus.Name] == System.DBNull.Value) ? BackupAgentConnectionStatus.Unknown : this.database.ParseDataRowMember<BackupAgentConnectionStatus>(record[Schema.BackupAgent.ConnectionStatus.Name], true);
            // Node is required: a row whose Node column is NULL makes Map throw, which aborts the
            // whole read loop of the calling query rather than skipping that row.
            if ((record[Schema.BackupAgent.Node.Name] != System.DBNull.Value))
            {
                entity.Node = this.database.ParseDataRowMember<BackupAgentNodes>(record[Schema.BackupAgent.Node.Name], true);
                return;
            }

            throw new System.InvalidOperationException("Backup Agent Node not found");
        }

        /// <summary>
        /// Shared by Create (as Inserts) and Update (as Updates), so both write the same columns.
        /// HostOsType is always written as null, and the token column gets whatever the entity
        /// carries; Update replaces that entry before running its query.
        /// </summary>
        private static Dictionary<string, object> MapBackupAgentValues(BackupAgent backupAgent)
        {
            return new Dictionary<string, object>() { { Schema.BackupAgent.BackupAgentId.Name, backupAgent.Id }, { Schema.BackupAgent.Address.Name, backupAgent.Address }, { Schema.BackupAgent.Port.Name, backupAgent.Port }, { Schema.BackupAgent.AuthenticationToken.Name, backupAgent.AuthenticationToken }, { Schema.BackupAgent.RunsOnHostFk.Name, backupAgent.RunsOnHostId }, { Schema.BackupAgent.HostOsType.Name, null }, { Schema.BackupAgent.ConnectionStatus.Name, backupAgent.ConnectionStatus }, { Schema.BackupAgent.Node.Name, backupAgent.Node } };
        }

        /// <summary>
        /// Builds a one-column update that points the token column at a protected-data id.
        /// </summary>
        private static Dictionary<string, object> MapAuthenticationTokenValues(string authenticationToken)
        {
            return new Dictionary<string, object>() { { Schema.BackupAgent.AuthenticationToken.Name, authenticationToken } };
        }

        /// <summary>
        /// Turns the stored protected-data id into the plain token. An empty id returns early,
        /// leaving the value Map set; otherwise the entry's Value is used, with null or empty
        /// becoming "". Example: column "abc" maps to protectedDatas.GetValue("abc").Value.
        /// </summary>
        private void MapAuthenticationToken(IDataRecord record, BackupAgent backupAgent)
        {
            string protectedId = this.database.ParseDataRowMember<string>(record[Schema.BackupAgent.AuthenticationToken.Name]);
            IProtectedDatas protectedDatas = this.RepositoryProvider.GetRepository<IProtectedDatas>();
            if (string.IsNullOrEmpty(protectedId)) return;
            string result = protectedDatas.GetValue(protectedId).Value;
            backupAgent.AuthenticationToken = (!string.IsNullOrEmpty(result) ? result : "");
        }

        /// <summary>
        /// Returns the raw token column value, the protected-data id, for one agent. A NULL column
        /// comes back as an empty string because DBNull.ToString gives "". The row must exist: with
        /// no match ExecuteScalar returns null and the ToString call throws.
        /// </summary>
        private string GetAuthenticationTokenProtected(string backupAgentId)
        {
            IQueryBuilder build = this.database.GetQueryBuilder();
            build.QueryType = QueryType.Select;
            build.SelectColumn(Schema.BackupAgent.AuthenticationToken.Name);
            build.SelectFromTable(Schema.BackupAgent.TableName);
            // The id filter uses ComparisonMode.SqliteDefault with And, while the other id lookups
            // use the builder's default AddWhere overload.
            build.AddWhere(Schema.BackupAgent.BackupAgentId.Name, Comparison.Equals, backupAgentId, ComparisonMode.SqliteDefault, LogicOperator.And);
            string query = build.BuildQuery("GetAuthenticationTokenProtected");
            string ret;
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                ret = command.ExecuteScalar().ToString();
            }
            return ret;
        }

        /// <summary>
        /// Loads every row, each into a new BackupAgent with its token resolved; an empty table
        /// gives an empty list.
        /// </summary>
        public List<BackupAgent> Get()
        {
            List<BackupAgent> list = new List<BackupAgent>();
            IQueryBuilder build = this.database.GetQueryBuilder();
            build.QueryType = QueryType.Select;
            build.SelectAllColumns();
            build.SelectFromTable(Schema.BackupAgent.TableName);
            string query = build.BuildQuery("Get");
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader record = command.ExecuteReader())
                {
                    while (record.Read())
                    {
                        BackupAgent backupAgent = new BackupAgent();
                        Map(record, backupAgent);
                        MapAuthenticationToken(record, backupAgent);
                        list.Add(backupAgent);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Maps every matching row into the same instance, so with several agents on one host the
        /// last row read wins. With none, the new, unfilled BackupAgent comes back.
        /// </summary>
        public BackupAgent GetByHost(string hostId)
        {
            BackupAgent BackupAgent = new BackupAgent();
            IQueryBuilder build = this.database.GetQueryBuilder();
            build.QueryType = QueryType.Select;
            build.SelectAllColumns();
            build.SelectFromTable(Schema.BackupAgent.TableName);
            build.AddWhere(Schema.BackupAgent.RunsOnHostFk.Name, Comparison.Equals, hostId);
            string query = build.BuildQuery("GetByHost");
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader record = command.ExecuteReader())
                {
                    while (record.Read())
                    {
                        Map(record, BackupAgent);
                        MapAuthenticationToken(record, BackupAgent);
                    }
                }
            }
            return BackupAgent;
        }

        /// <summary>
        /// Matches the address with OrdinalIgnoreCase, so "Host-A" and "host-a" select the same
        /// rows; each match becomes its own entity.
        /// </summary>
        public List<BackupAgent> GetByAddress(string address)
        {
            List<BackupAgent> list = new List<BackupAgent>();
            IQueryBuilder build = this.database.GetQueryBuilder();
            build.QueryType = QueryType.Select;
            build.SelectAllColumns();
            build.SelectFromTable(Schema.BackupAgent.TableName);
            build.AddWhere(Schema.BackupAgent.Address.Name, Comparison.Equals, address, ComparisonMode.OrdinalIgnoreCase, LogicOperator.And);
            string query = build.BuildQuery("GetByAddress");
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader record = command.ExecuteReader())
                {
                    while (record.Read())
                    {
                        BackupAgent backupAgent = new BackupAgent();
                        Map(record, backupAgent);
                        MapAuthenticationToken(record, backupAgent);
                        list.Add(backupAgent);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the entity built from the row with this id, or a new empty BackupAgent when no
        /// row matches. SetAuthenticationToken relies on this to learn whether a token exists.
        /// </summary>
        public BackupAgent Get(string id)
        {
            BackupAgent BackupAgent = new BackupAgent();
            IQueryBuilder build = this.database.GetQueryBuilder();
            build.QueryType = QueryType.Select;
            build.SelectAllColumns();
            build.SelectFromTable(Schema.BackupAgent.TableName);
            build.AddWhere(Schema.BackupAgent.BackupAgentId.Name, Comparison.Equals, id);
            string query = build.BuildQuery("Get");
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader record = command.ExecuteReader())
                {
                    while (record.Read())
                    {
                        Map(record, BackupAgent);
                        MapAuthenticationToken(record, BackupAgent);
                    }
                }
            }
            return BackupAgent;
        }
        /// <summary>
        /// No WHERE clause is added: all rows are loaded and mapped, and the filter runs in memory
        /// on each entity's HostOsTypes. Every row is mapped, so a row with a NULL Node throws here
        /// even if it would not match.
        /// </summary>
        public List<BackupAgent> GetByHostOperatingSystemType(HostOperatingSystemType hostOperatingSystemType)
        {
            List<BackupAgent> list = new List<BackupAgent>();
            IQueryBuilder build = this.database.GetQueryBuilder();
            build.QueryType = QueryType.Select;
            build.SelectAllColumns();
            build.SelectFromTable(Schema.BackupAgent.TableName);
            string query = build.BuildQuery("GetByHostOperatingSystemType");
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader record = command.ExecuteReader())
                {
                    while (record.Read())
                    {
                        BackupAgent backupAgent = new BackupAgent();
                        Map(record, backupAgent);
                        MapAuthenticationToken(record, backupAgent);
                        if (backupAgent.HostOsTypes.Contains(hostOperatingSystemType)) 
                        {
                            list.Add(backupAgent);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Rewrites every mapped column of the row with this id, including HostOsType. The entity
        /// must carry all current values, or the stored ones are overwritten. A non-empty token is
        /// stored as Create stores it, through SetAuthenticationToken, and the token column keeps
        /// its protected-data id; an empty token clears the column.
        /// </summary>
        public void Update(BackupAgent backupAgent)
        {
            IQueryBuilder build = this.database.GetQueryBuilder();
            build.QueryType = QueryType.Update;
            build.SelectFromTable(Schema.BackupAgent.TableName);
            build.Updates = MapBackupAgentValues(backupAgent);
            // The id is read before the UPDATE runs, so the token column is rewritten with its
            // current protected-data id instead of the plain token placed there by
            // MapBackupAgentValues. When no token was stored, the read gives "" and the column is
            // written empty; SetAuthenticationToken then finds no token and takes its create path.
            if (!string.IsNullOrEmpty(backupAgent.AuthenticationToken)) build.Updates[Schema.BackupAgent.AuthenticationToken.Name] = GetAuthenticationTokenProtected(backupAgent.Id);
            build.AddWhere(Schema.BackupAgent.BackupAgentId.Name, Comparison.Equals, backupAgent.Id);
            bool succeeded;
            string query = build.BuildQuery("Update");
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                int inserted;
                // The status comes only from parsing the count returned by ExecuteNonQuery; the
                // number of rows affected is not compared.
                succeeded = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out inserted);
            }
            if (!succeeded)
            {
                throw new System.Exception("ALTERR_BACKUPAGENTS_001");
            }
            // Runs after the row update, so SetAuthenticationToken reads the rewritten column
            // through Get when deciding between create and update.
            if (!string.IsNullOrEmpty(backupAgent.AuthenticationToken)) SetAuthenticationToken(backupAgent.Id, backupAgent.AuthenticationToken);
        }

        /// <summary>
        /// Updates one agent at a time in list order; an exception from any item stops the loop,
        /// and later items are not processed.
        /// </summary>
        public void Update(List<BackupAgent> backupAgents)
        {
            foreach (BackupAgent backupAgent in backupAgents)
            {
                Update(backupAgent);
            }
        }

        /// <summary>
        /// Null or empty ids are rejected before any query is built. An id with no row still runs
        /// the delete without error and logs it as deleted.
        /// </summary>
        public void Delete(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new System.ArgumentNullException("id");
            }
            IQueryBuilder build = this.database.GetQueryBuilder();
            build.QueryType = QueryType.Delete;
            build.SelectFromTable(Schema.BackupAgent.TableName);
            build.AddWhere(Schema.BackupAgent.BackupAgentId.Name, Comparison.Equals, id);
            string query = build.BuildQuery("Delete");
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                command.ExecuteNonQuery();
            }
            this.Context.Tracer.Debug("Backup Agent ID " + id + " deleted", this, "Delete");
        }

        /// <summary>
        /// Deletes ids one by one in enumeration order; an empty or null id stops the loop with an
        /// ArgumentNullException.
        /// </summary>
        public void Delete(IEnumerable<string> ids)
        {
            foreach (string id in ids)
            {
                Delete(id);
            }
        }

        /// <summary>
        /// Stores the token in the protected-data repository. If the agent's resolved token is
        /// empty, a new entry with a fresh GUID id is created and that id is written into the token
        /// column. Otherwise the existing entry, found through the column's id, gets the new value
        /// and the method returns, since the column already points to it.
        /// </summary>
        public void SetAuthenticationToken(string backupAgentId, string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                throw new System.ArgumentNullException("token");
            }
            bool update = false;
            // This load resolves the current token through MapAuthenticationToken; its emptiness
            // decides between creating and updating the protected entry.
            BackupAgent BackupAgent = Get(backupAgentId);
            ProtectedData protectedData = new ProtectedData();
            IProtectedDatas protectedDatas = this.RepositoryProvider.GetRepository<IProtectedDatas>();
            if (string.IsNullOrEmpty(BackupAgent.AuthenticationToken))
            {
                this.Context.Tracer.Debug("Authentication Token for Backup Agent Id: " + backupAgentId + " must be created.", this, "SetAuthenticationToken");
                protectedData.ID = System.Guid.NewGuid().ToString();
                protectedData.Value = token;
                protectedDatas.Create(protectedData);
            }
            else
            {
                this.Context.Tracer.Debug("Authentication Token for Backup Agent Id: " + backupAgentId + " must be updated.", this, "SetAuthenticationToken");
                update = true;
                // The id is read from the column again because the loaded entity holds only the
                // resolved token, not the id.
                protectedData.ID = GetAuthenticationTokenProtected(backupAgentId);
                protectedData.Value = token;
                protectedDatas.Update(protectedData);
            }
            // The update branch ends here: the protected entry changed in place, so the agent row
            // needs no change.
            if (update)
            {
                return;
            }
            IQueryBuilder build = this.database.GetQueryBuilder();
            build.QueryType = QueryType.Update;
            build.SelectFromTable(Schema.BackupAgent.TableName);
            // Writes the newly created protected-data id, never the plain token, into the agent's
            // token column.
            build.Updates = MapAuthenticationTokenValues(protectedData.ID);
            build.AddWhere(Schema.BackupAgent.BackupAgentId.Name, Comparison.Equals, backupAgentId);
            bool succeeded;
            string query = build.BuildQuery("SetAuthenticationToken");
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                int inserted;
                succeeded = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out inserted);
            }
            if (!succeeded)
            {
                this.Context.Tracer.Debug("Authentication Token for Backup Agent Id: " + backupAgentId + " could not be set - Command Failed", this, "SetAuthenticationToken");
                throw new System.Exception("ALTERR_CONFIG_BACKUPAGENTS_002|^|" + backupAgentId);
            }
            this.Context.Tracer.Debug("Authentication Token for Backup Agent Id: " + backupAgentId + " has been set", this, "SetAuthenticationToken");
        }

        /// <summary>
        /// Changes only the host foreign key column; both ids must be non-empty or an
        /// ArgumentNullException is thrown before any query is built.
        /// </summary>
        public void SetRunsOnHostId(string backupAgentId, string hostId)
        {
            if (string.IsNullOrEmpty(backupAgentId))
            {
                throw new System.ArgumentNullException("backupAgentId");
            }

            if (string.IsNullOrEmpty(hostId))
            {
                throw new System.ArgumentNullException("hostId");
            }

            IQueryBuilder build = this.database.GetQueryBuilder();
            build.QueryType = QueryType.Update;
            build.SelectFromTable(Schema.BackupAgent.TableName);
            build.Updates = new Dictionary<string, object>() { { Schema.BackupAgent.RunsOnHostFk.Name, hostId } };
            build.AddWhere(Schema.BackupAgent.BackupAgentId.Name, Comparison.Equals, backupAgentId);
            bool succeeded;
            string query = build.BuildQuery("SetRunsOnHostId");
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                int inserted;
                succeeded = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out inserted);
            }
            if (!succeeded)
            {
                this.Context.Tracer.Debug("Runs on Host ID ID for Backup Agent ID: " + backupAgentId + " could not be set - Command Failed", this, "SetRunsOnHostId");
                throw new System.Exception("ALTERR_CONFIGREPOS_097|^|" + backupAgentId);
            }
            this.Context.Tracer.Debug("Runs on Host ID for Backup Agent ID: " + backupAgentId + " has been set", this, "SetRunsOnHostId");
        }
        
        /// <summary>
        /// Changes only the status column, passing the enum value to the builder as the update
        /// value.
        /// </summary>
        public void SetConnectionStatus(string backupAgentId, BackupAgentConnectionStatus backupAgentConnectionStatus)
        {
            if (string.IsNullOrEmpty(backupAgentId))
            {
                throw new System.ArgumentNullException("backupAgentId");
            }

            IQueryBuilder build = this.database.GetQueryBuilder();
            build.QueryType = QueryType.Update;
            build.SelectFromTable(Schema.BackupAgent.TableName);
            build.Updates = new Dictionary<string, object>() { { Schema.BackupAgent.ConnectionStatus.Name, backupAgentConnectionStatus } };
            build.AddWhere(Schema.BackupAgent.BackupAgentId.Name, Comparison.Equals, backupAgentId);
            bool succeeded;
            string query = build.BuildQuery("SetConnectionStatus");
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                int inserted;
                succeeded = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out inserted);
            }
            if (!succeeded)
            {
                this.Context.Tracer.Debug("BackupAgentConnectionStatus for Backup Agent ID: " + backupAgentId + " could not be set - Command Failed", this, "SetConnectionStatus");
                throw new System.Exception("ALTERR_CONFIGREPOS_097|^|" + backupAgentId);
            }
            this.Context.Tracer.Debug("BackupAgentConnectionStatus for Backup Agent ID: " + backupAgentId + " has been set.", this, "SetConnectionStatus");
        }

        /// <summary>
        /// ToList runs every Create at once; without it the inserts would wait until the caller
        /// enumerated the result, and would run again on each enumeration.
        /// </summary>
        public IEnumerable<BackupAgent> Create(IEnumerable<BackupAgent> backupAgents)
        {
            return backupAgents.Select(Create).ToList();
        }

        /// <summary>
        /// Only a null Id gets a generated GUID; an empty string is kept as the id. The same entity
        /// is returned, carrying any generated Id.
        /// </summary>
        public BackupAgent Create(BackupAgent backupAgent)
        {
            if ((backupAgent.Id == null))
            {
                backupAgent.Id = System.Guid.NewGuid().ToString();
            }
            IQueryBuilder build = this.database.GetQueryBuilder();
            build.QueryType = QueryType.Insert;
            build.SelectFromTable(Schema.BackupAgent.TableName);
            build.Inserts = MapBackupAgentValues(backupAgent);
            bool inserted;
            string query = build.BuildQuery("Create");
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                int inserted2;
                inserted = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out inserted2);
            }
            if (!inserted)
            {
                throw new System.Exception("ALTERR_CONFIG_BACKUPAGENTS_001");
            }
            this.Context.Tracer.Debug("Backup Agent Id: " + backupAgent.Id + " has been created.", this, "Create");
            // With no token, the inserted row is the whole result and no protected data is
            // written.
            if (string.IsNullOrEmpty(backupAgent.AuthenticationToken))
            {
                return backupAgent;
            }
            // Runs after the insert because SetAuthenticationToken loads the agent by id and
            // updates its row.
            SetAuthenticationToken(backupAgent.Id, backupAgent.AuthenticationToken);
            this.Context.Tracer.Debug("Authentication Token for Backup Agent Id: " + backupAgent.Id + " has been set.", this, "Create");
            return backupAgent;
        }
    }
}
