/*
 * Stores and reads replication host rows, together with their optional login credentials, through
 * query builders from the injected database helper and commands from the shared context. Every
 * read joins the credential table, runs each row through Map, and then attaches a user-account or
 * network credential based on the credential type column. Writes keep the credential table in step
 * with the host row: Create and Update may create or update a credential through the credentials
 * repository before the host row stores its key, and the Delete overloads remove an owned
 * credential before removing the row. Host ports are kept in one pipe-separated text column and
 * become a list of integers on read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using Lannoto.Providers.OffsiteServer.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Constants;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Providers.OffsiteServer.Config.Repositories
{
    /// <summary>
    /// Repository for the replication host table; the base class supplies Context for commands and
    /// RepositoryProvider for reaching the credentials and protected-data repositories.
    /// </summary>
    public class ReplicationHosts : Repository<ReplicationHost>, IReplicationHosts
    {
        /// <summary>
        /// Supplies the query builders for every statement and the ParseDataRowMember conversions
        /// used when reading columns.
        /// </summary>
        private readonly IDatabase database;

        /// <summary>
        /// Rejects a null database at once, because every method here builds queries and parses
        /// rows through it.
        /// </summary>
        public ReplicationHosts(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            this.database = database ?? throw new ArgumentNullException(nameof(database));
        }

        /// <summary>
        /// Copies one row's replication host columns into the given object; credential and cluster
        /// columns are left for the callers to read from the same record.
        /// </summary>
        protected override void Map(IDataRecord record, ReplicationHost replicationHost)
        {
            replicationHost.Id = database.ParseDataRowMember<string>(record[Schema.ReplicationHost.HostId.Name]);
            replicationHost.HostName = database.ParseDataRowMember<string>(record[Schema.ReplicationHost.HostName.Name]);
            replicationHost.HostType = database.ParseDataRowMember<HostType>(record[Schema.ReplicationHost.HostType.Name], true);
            replicationHost.HostLabel = database.ParseDataRowMember<string>(record[Schema.ReplicationHost.HostLabel.Name]);
            replicationHost.HostAddress = database.ParseDataRowMember<string>(record[Schema.ReplicationHost.HostAddress.Name]);
            replicationHost.HardwareId = database.ParseDataRowMember<string>(record[Schema.ReplicationHost.HardwareId.Name]);
            // Ports are stored as one pipe-separated string, for example "8080|9090", which
            // becomes the list [8080, 9090]; a null or empty column gives a null list, and a
            // non-numeric piece makes Convert.ToInt32 throw.
            var hostPorts = database.ParseDataRowMember<string>(record[Schema.ReplicationHost.HostPorts.Name]);
            replicationHost.HostPorts = string.IsNullOrEmpty(hostPorts) ? null : hostPorts.Split('|').ToList().ConvertAll(Convert.ToInt32);
            replicationHost.ClusterFk = database.ParseDataRowMember<string>(record[Schema.ReplicationHost.ClusterFk.Name]);
            replicationHost.CredentialFk = database.ParseDataRowMember<string>(record[Schema.ReplicationHost.CredentialFk.Name]);
            replicationHost.UseManagementServerConnection = database.ParseDataRowMember<bool>(record[Schema.ReplicationHost.UseManagementServerConnection.Name]);
            replicationHost.Version = database.ParseDataRowMember<string>(record[Schema.ReplicationHost.Version.Name]);
            replicationHost.AccessibilityStatus = database.ParseDataRowMember<HostAccessibilityStatus>(record[Schema.ReplicationHost.AccessibilityStatus.Name], true);
            replicationHost.HostOperatingSystemType = database.ParseDataRowMember<HostOperatingSystemType>(record[Schema.ReplicationHost.HostOperatingSystem.Name], true);
            replicationHost.Removed = database.ParseDataRowMember<bool>(record[Schema.ReplicationHost.Removed.Name]);
        }

        /// <summary>
        /// Inserts a new host row and returns true when the insert affected at least one row; the
        /// caller's object gets a new GUID Id when it has none, so the caller can read the stored
        /// key afterwards.
        /// </summary>
        public bool Create(ReplicationHostDei host)
        {
            // Fills in the Id on the passed object itself, which is then the value written to the
            // key column.
            if (string.IsNullOrEmpty(host.Id))
            {
                host.Id = Guid.NewGuid().ToString();
            }

            var credentialFkGuid = string.Empty;
            // Only AmsaHost hosts can carry a credential; for every other host type the credential
            // key column is written as an empty string.
            if (host.HostType == HostType.AmsaHost)
            {
                if (!string.IsNullOrWhiteSpace(host.Username))
                {
                    Credential credential = null;
                    // The new credential's key is generated here so the same value can be stored
                    // in the host row below.
                    credentialFkGuid = Guid.NewGuid().ToString();
                    // With no domain the login is stored as a user-account credential with no
                    // hashing; with a domain it becomes a network credential.
                    if (string.IsNullOrEmpty(host.Domain))
                    {
                        credential = new UserAccountCredential(credentialFkGuid, host.Username, host.Password, HashType.NoHash, 0, true);
                    }
                    else
                    {
                        credential = new NetworkCredential(credentialFkGuid, host.Username, host.Password, host.Domain);
                    }

                    // The credential row is written before the host row, so the key stored in the
                    // host row already has a matching credential.
                    var crendetialsRepo = (ICredentials)RepositoryProvider.GetRepository<ICredentials>();
                    crendetialsRepo.Create(credential);
                }

                // Checked after the credential branch, so when a username is given and the
                // management server connection is also on, the cluster's credential id is the key
                // that ends up in the host row.
                if (host.UseManagementServerConnection)
                {
                    credentialFkGuid = host.Cluster.CredentialId;
                }
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Schema.ReplicationHost.TableName);

            // The accessibility status always starts as Unknown and Removed as false; when no
            // ports are given, a BackupAgent host gets the default agent port and any other type
            // gets the fixed list "443|7444|902".
            queryBuilder.Inserts = new Dictionary<string, dynamic>
            {
                { Schema.ReplicationHost.HostId.Name, host.Id },
                { Schema.ReplicationHost.AccessibilityStatus.Name, (int)HostAccessibilityStatus.Unknown },
                { Schema.ReplicationHost.ClusterFk.Name, host.Cluster.ClusterId },
                { Schema.ReplicationHost.CredentialFk.Name, credentialFkGuid },
                { Schema.ReplicationHost.HardwareId.Name, host.HardwareId },
                { Schema.ReplicationHost.HostAddress.Name, host.HostAddress },
                { Schema.ReplicationHost.HostLabel.Name, host.HostLabel },
                { Schema.ReplicationHost.HostName.Name, host.HostName },
                { Schema.ReplicationHost.HostOperatingSystem.Name, (int)host.HostOperatingSystemType },
                { Schema.ReplicationHost.HostPorts.Name, host.HostPorts == null ? host.HostType == HostType.BackupAgent ? Ports.BackupAgent.V9DefaultPort.ToString() : "443|7444|902" : string.Join("|", host.HostPorts) },
                { Schema.ReplicationHost.HostType.Name, (int)host.HostType },
                { Schema.ReplicationHost.Removed.Name, false },
                { Schema.ReplicationHost.Version.Name, host.Version },
                { Schema.ReplicationHost.UseManagementServerConnection.Name, host.UseManagementServerConnection },
            };

            // The method name is passed to BuildQuery along with the built statement.
            var query = queryBuilder.BuildQuery(nameof(Create));
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                var result = cmd.ExecuteNonQuery();

                // ExecuteNonQuery returns the affected row count, so false means nothing was
                // inserted.
                return result > 0;
            }
        }

        /// <summary>
        /// Rewrites every stored field of an existing host, keyed by Id, and first brings its
        /// credential in line; it returns true when the host row update matched a row.
        /// </summary>
        public bool Update(ReplicationHostDei host)
        {
            // Without an Id the WHERE clause below could not find the row, so the update fails at
            // once with this message key.
            if (string.IsNullOrEmpty(host.Id))
            {
                throw new Exception("Error_Replication_Host_Id_Missing");
            }

            var credentialFkguid = string.Empty;
            // A host with its own login looks up its current row first to reuse the existing
            // credential key, so the credential is updated in place and does not pile up new rows.
            if (host.HostType == HostType.AmsaHost && !host.UseManagementServerConnection)
            {
                // Uses the single-host Get, which does not filter on Removed, so a removed host's
                // credential key is found too.
                var existingHost = Get(host.Id);

                // The domain decides the credential type just as in Create: none gives a user
                // account, any value gives a network credential.
                var credential = string.IsNullOrEmpty(host.Domain) ?
                    new UserAccountCredential(existingHost.CredentialFk, host.Username, host.Password, HashType.NoHash, 0, true) :
                    new NetworkCredential(existingHost.CredentialFk, host.Username, host.Password, host.Domain) as Credential;

                var crendetialsRepo = (ICredentials)RepositoryProvider.GetRepository<ICredentials>();
                // The host had no credential yet, so a new key is generated and a credential row
                // created; that key is then written to the host row.
                if (string.IsNullOrEmpty(existingHost.CredentialFk))
                {
                    credential.ID = Guid.NewGuid().ToString();
                    crendetialsRepo.Create(credential);
                    credentialFkguid = credential.ID;
                }
                else if (!string.IsNullOrEmpty(credential.ID))
                {
                    // The existing key is kept and the stored credential overwritten with the new
                    // username, password and domain.
                    credentialFkguid = credential.ID;
                    crendetialsRepo.Update(credential);
                }
            }
            else if (host.HostType == HostType.AmsaHost && host.UseManagementServerConnection)
            {
                // Hosts that use the management server connection take the cluster's credential id
                // instead of a login of their own.
                credentialFkguid = host.Cluster.CredentialId;

                var queryBuilderCluster = database.GetQueryBuilder();
                queryBuilderCluster.QueryType = QueryType.Update;
                queryBuilderCluster.SelectFromTable(Schema.ReplicationHost.TableName);
                queryBuilderCluster.Updates = new Dictionary<string, dynamic> {
                    { Schema.ReplicationHost.CredentialFk.Name, credentialFkguid },
                };

                // This first statement sets the credential key of every host row in the cluster,
                // not just this host, so all of them share the cluster credential.
                queryBuilderCluster.AddWhere(Schema.ReplicationHost.ClusterFk.Name, Comparison.Equals, host.Cluster.ClusterId);

                var queryCluster = queryBuilderCluster.BuildQuery(nameof(Update));
                using (var cmd = Context.CreateCommand())
                {
                    cmd.CommandText = queryCluster;
                    // Points every host in the cluster at the shared cluster credential; the host's
                    // own fields are written below.
                    cmd.ExecuteNonQuery();
                }
            }

            // Second statement for the host itself; a non-AmsaHost host reaches it with an empty
            // credential key, which clears any key it had.
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.ReplicationHost.TableName);

            // Resets the accessibility status to Unknown and sets Removed to false, so updating a
            // removed host brings it back into the lists that filter on Removed.
            queryBuilder.Updates = new Dictionary<string, dynamic> {
                { Schema.ReplicationHost.AccessibilityStatus.Name, (int)HostAccessibilityStatus.Unknown },
                { Schema.ReplicationHost.ClusterFk.Name, host.Cluster.ClusterId },
                { Schema.ReplicationHost.CredentialFk.Name, credentialFkguid },
                { Schema.ReplicationHost.HardwareId.Name, host.HardwareId },
                { Schema.ReplicationHost.HostAddress.Name, host.HostAddress },
                { Schema.ReplicationHost.HostLabel.Name, host.HostLabel },
                { Schema.ReplicationHost.HostName.Name, host.HostName },
                { Schema.ReplicationHost.HostOperatingSystem.Name, (int)host.HostOperatingSystemType },
                { Schema.ReplicationHost.HostPorts.Name, host.HostPorts == null ? host.HostType == HostType.BackupAgent ? Ports.BackupAgent.V9DefaultPort.ToString() : "443|7444|902" : string.Join("|", host.HostPorts) },
                { Schema.ReplicationHost.HostType.Name, (int)host.HostType },
                { Schema.ReplicationHost.Removed.Name, false },
                { Schema.ReplicationHost.Version.Name, host.Version },
                { Schema.ReplicationHost.UseManagementServerConnection.Name, host.UseManagementServerConnection },
            };

            // Limits the update to this host's row.
            queryBuilder.AddWhere(Schema.ReplicationHost.HostId.Name, Comparison.Equals, host.Id);

            var query = queryBuilder.BuildQuery(nameof(Update));
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                // False means no row had this Id, even if the cluster-wide credential update above
                // did change rows.
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Counts non-removed hosts with this exact address and returns true when there is at least
        /// one.
        /// </summary>
        public bool Exists(string hostAddress)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectFromTable(Schema.ReplicationHost.TableName);
            queryBuilder.SelectCount();
            queryBuilder.AddWhere(Schema.ReplicationHost.HostAddress.Name, Comparison.Equals, hostAddress);
            // Removed hosts are left out, so an address that belonged only to a removed host
            // counts as free.
            queryBuilder.AddWhere(Schema.ReplicationHost.Removed.Name, Comparison.Equals, false);

            var query = queryBuilder.BuildQuery(nameof(Exists));
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                // ExecuteScalar gives the count, which is converted to an int before comparing.
                var exists = Convert.ToInt32(cmd.ExecuteScalar()) > 0;

                return exists;
            }
        }

        /// <summary>
        /// Same count as Exists, keyed on the host name; removed hosts do not count.
        /// </summary>
        public bool HostNameExists(string hostName)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectFromTable(Schema.ReplicationHost.TableName);
            queryBuilder.SelectCount();
            queryBuilder.AddWhere(Schema.ReplicationHost.HostName.Name, Comparison.Equals, hostName);
            queryBuilder.AddWhere(Schema.ReplicationHost.Removed.Name, Comparison.Equals, false);

            var query = queryBuilder.BuildQuery(nameof(HostNameExists));
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                var exists = Convert.ToInt32(cmd.ExecuteScalar()) > 0;

                return exists;
            }
        }

        /// <summary>
        /// Returns every non-removed host with its credential attached where one exists; the list
        /// is empty when there are none.
        /// </summary>
        public List<ReplicationHost> Get()
        {
            var list = new List<ReplicationHost>();
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectFromTable(Schema.ReplicationHost.TableName);
            queryBuilder.SelectAllColumns();
            // A left join keeps hosts that have no credential; for those the credential type
            // column is empty and Credential stays unset.
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.ReplicationHost.TableName, Schema.ReplicationHost.CredentialFk.Name);
            queryBuilder.AddWhere(Schema.ReplicationHost.Removed.Name, Comparison.Equals, false);

            var query = queryBuilder.BuildQuery("Get");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var host = new ReplicationHost();
                        Map(reader, host);

                        // The type name is parsed ignoring case, so "network" and "Network" both
                        // match; a name that is not a CredentialTypes member makes Enum.Parse
                        // throw, and any other member leaves the credential unset.
                        var credentialType = database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]);
                        if (!string.IsNullOrEmpty(credentialType))
                        {
                            switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), credentialType, true))
                            {
                                case CredentialTypes.UserAccount:
                                    MapUserAccountCredentials(reader, host);
                                    break;

                                case CredentialTypes.Network:
                                    MapNetworkCredential(reader, host);
                                    break;
                            }
                        }

                        list.Add(host);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Loads the non-removed hosts whose Ids are in the list and returns them keyed by Id; Ids
        /// that match nothing are simply missing from the result.
        /// </summary>
        public Dictionary<string, ReplicationHost> Get(List<string> hostIds)
        {
            var dictionary = new Dictionary<string, ReplicationHost>();

            // An empty list returns at once without running an IN query with nothing inside it.
            if (!hostIds.Any())
            {
                return dictionary;
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectFromTable(Schema.ReplicationHost.TableName);
            queryBuilder.SelectAllColumns();
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.ReplicationHost.TableName, Schema.ReplicationHost.CredentialFk.Name);
            queryBuilder.AddWhere(Schema.ReplicationHost.Removed.Name, Comparison.Equals, false);
            // Each Id is wrapped in single quotes with inner quotes doubled, then joined by
            // commas; for example ["a", "o'b"] gives "'a','o''b'", and a null Id turns into ''.
            queryBuilder.AddWhere(Schema.ReplicationHost.HostId.Name, Comparison.In, string.Join(",", hostIds.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()));

            var query = queryBuilder.BuildQuery("Get");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var host = new ReplicationHost();
                        Map(reader, host);

                        // If the join yields more than one row for an Id, only the first is kept
                        // and later rows are skipped, which avoids the exception a duplicate key
                        // would cause in Add.
                        if (!dictionary.ContainsKey(host.Id))
                        {
                            var credentialType = database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]);
                            if (!string.IsNullOrEmpty(credentialType))
                            {
                                switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), credentialType, true))
                                {
                                    case CredentialTypes.UserAccount:
                                        MapUserAccountCredentials(reader, host);
                                        break;

                                    case CredentialTypes.Network:
                                        MapNetworkCredential(reader, host);
                                        break;
                                }
                            }
                            dictionary.Add(host.Id, host);
                        }
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Returns the non-removed hosts of one cluster, each with its credential where present, in
        /// the order the reader gives them.
        /// </summary>
        public List<ReplicationHost> GetByClusterId(string clusterId)
        {
            var list = new List<ReplicationHost>();
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectFromTable(Schema.ReplicationHost.TableName);
            queryBuilder.SelectAllColumns();
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.ReplicationHost.TableName, Schema.ReplicationHost.CredentialFk.Name);
            queryBuilder.AddWhere(Schema.ReplicationHost.Removed.Name, Comparison.Equals, false);
            // Combined with the Removed filter, so removed hosts of the cluster are left out.
            queryBuilder.AddWhere(Schema.ReplicationHost.ClusterFk.Name, Comparison.Equals, clusterId);

            var query = queryBuilder.BuildQuery(nameof(GetByClusterId));
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var host = new ReplicationHost();
                        Map(reader, host);

                        var credentialType = database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]);
                        if (!string.IsNullOrEmpty(credentialType))
                        {
                            switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), credentialType, true))
                            {
                                case CredentialTypes.UserAccount:
                                    MapUserAccountCredentials(reader, host);
                                    break;

                                case CredentialTypes.Network:
                                    MapNetworkCredential(reader, host);
                                    break;
                            }
                        }

                        list.Add(host);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Loads one host by Id, including removed ones, because there is no Removed filter;
        /// returns null when no row matches.
        /// </summary>
        public ReplicationHost Get(string hostId)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectFromTable(Schema.ReplicationHost.TableName);
            queryBuilder.SelectAllColumns();
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.ReplicationHost.TableName, Schema.ReplicationHost.CredentialFk.Name);
            // The extra cluster join makes the cluster's port column available for hosts that use
            // the management server connection.
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Cluster.TableName, Schema.Cluster.ClusterId.Name, Comparison.Equals, Schema.ReplicationHost.TableName, Schema.ReplicationHost.ClusterFk.Name);
            queryBuilder.AddWhere(Schema.ReplicationHost.HostId.Name, Comparison.Equals, hostId);

            var query = queryBuilder.BuildQuery(nameof(Get));
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var host = new ReplicationHost();
                        Map(reader, host);

                        var useManagementServerConnection = database.ParseDataRowMember<bool>(reader[Schema.ReplicationHost.UseManagementServerConnection.Name]);
                        // For such hosts the ports read by Map are replaced by the cluster's
                        // pipe-separated ports, or set to null when the cluster has none.
                        if (useManagementServerConnection)
                        {
                            var hostPorts = database.ParseDataRowMember<string>(reader[Schema.Cluster.ClusterPorts.Name]);
                            host.HostPorts = string.IsNullOrEmpty(hostPorts) ? null : hostPorts.Split('|').ToList().ConvertAll(Convert.ToInt32);
                        }

                        var credentialType = database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]);
                        if (!string.IsNullOrEmpty(credentialType))
                        {
                            switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), credentialType, true))
                            {
                                case CredentialTypes.UserAccount:
                                    MapUserAccountCredentials(reader, host);
                                    break;

                                case CredentialTypes.Network:
                                    MapNetworkCredential(reader, host);
                                    break;
                            }
                        }
                        // Only the first row is used; the method returns from inside the loop.
                        return host;
                    }
                }
            }

            // Reached only when the reader had no row for the Id.
            return null;
        }

        /// <summary>
        /// Finds the first non-removed host with this address and attaches its credential; returns
        /// null when none matches.
        /// </summary>
        public ReplicationHost GetByAddress(string hostAddress)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectFromTable(Schema.ReplicationHost.TableName);
            queryBuilder.SelectAllColumns();
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.ReplicationHost.TableName, Schema.ReplicationHost.CredentialFk.Name);
            queryBuilder.AddWhere(Schema.ReplicationHost.Removed.Name, Comparison.Equals, false);
            queryBuilder.AddWhere(Schema.ReplicationHost.HostAddress.Name, Comparison.Equals, hostAddress);

            var query = queryBuilder.BuildQuery(nameof(GetByAddress));
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var host = new ReplicationHost();
                        Map(reader, host);

                        var credentialType = database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]);
                        if (!string.IsNullOrEmpty(credentialType))
                        {
                            switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), credentialType, true))
                            {
                                case CredentialTypes.UserAccount:
                                    MapUserAccountCredentials(reader, host);
                                    break;

                                case CredentialTypes.Network:
                                    MapNetworkCredential(reader, host);
                                    break;
                            }
                        }
                        // If several non-removed hosts share the address, the first row the reader
                        // returns is used.
                        return host;
                    }
                }
            }

            // No non-removed host had this address.
            return null;
        }

        /// <summary>
        /// Deletes the host row by Id after removing the credential it owns, and returns true when
        /// a row was deleted.
        /// </summary>
        public bool Delete(string hostId)
        {
            // Loads the host, including its mapped credential, so the credential can be deleted
            // before the row that refers to it.
            var host = Get(hostId);

            // A credential is deleted only when the host has a key, the joined credential was
            // mapped, and the host does not use the management server connection, so a cluster's
            // shared credential stays for the other hosts.
            if (!string.IsNullOrWhiteSpace(host.CredentialFk) && host.Credential != null && !host.UseManagementServerConnection)
            {
                var credentialsRepo = (ICredentials)RepositoryProvider.GetRepository<ICredentials>();
                credentialsRepo.Delete(host.Credential.ID);
            }

            // This is a real DELETE of the row, not the Removed flag that the read methods filter
            // on.
            var queryBuilderCluster = database.GetQueryBuilder();
            queryBuilderCluster.QueryType = QueryType.Delete;
            queryBuilderCluster.SelectFromTable(Schema.ReplicationHost.TableName);
            queryBuilderCluster.SelectCount();
            queryBuilderCluster.AddWhere(Schema.ReplicationHost.HostId.Name, Comparison.Equals, hostId);

            var query = queryBuilderCluster.BuildQuery(nameof(Delete));
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                // True when at least one row with the Id was deleted.
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Same as the Id overload but uses the object as given; its Credential must already be
        /// filled (for example by one of the Get methods), or the credential row is left in place.
        /// </summary>
        public bool Delete(ReplicationHost host)
        {
            // Same ownership check as the other overload: shared cluster credentials are never
            // deleted here.
            if (!string.IsNullOrWhiteSpace(host.CredentialFk) && host.Credential != null && !host.UseManagementServerConnection)
            {
                var credentialsRepo = (ICredentials)RepositoryProvider.GetRepository<ICredentials>();
                credentialsRepo.Delete(host.Credential.ID);
            }

            var queryBuilderCluster = database.GetQueryBuilder();
            queryBuilderCluster.QueryType = QueryType.Delete;
            queryBuilderCluster.SelectFromTable(Schema.ReplicationHost.TableName);
            queryBuilderCluster.SelectCount();
            queryBuilderCluster.AddWhere(Schema.ReplicationHost.HostId.Name, Comparison.Equals, host.Id);

            var query = queryBuilderCluster.BuildQuery(nameof(Delete));
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Builds a user-account credential from the joined credential columns of the current row
        /// and stores it on the host.
        /// </summary>
        protected void MapUserAccountCredentials(IDataRecord record, ReplicationHost host)
        {
            var protectedDatasRepo = (IProtectedDatas)RepositoryProvider.GetRepository<IProtectedDatas>();
            var password = "";
            // The password column is not the password itself; when it is not empty it is passed to
            // the protected-data repository and the returned Value is used, and an empty column
            // gives an empty password.
            var encPassword = database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]);
            if (!string.IsNullOrEmpty(encPassword))
            {
                password = protectedDatasRepo.GetValue(encPassword).Value;
            }

            host.Credential = new UserAccountCredential(
                database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
                password,
                HashType.NoHash,
                0,
                true);
        }

        /// <summary>
        /// Same as MapUserAccountCredentials, but builds a network credential and also reads the
        /// domain column.
        /// </summary>
        protected void MapNetworkCredential(IDataRecord record, ReplicationHost host)
        {
            var protectedDatasRepo = (IProtectedDatas)RepositoryProvider.GetRepository<IProtectedDatas>();
            var password = "";
            var encPassword = database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]);
            if (!string.IsNullOrEmpty(encPassword))
            {
                password = protectedDatasRepo.GetValue(encPassword).Value;
            }

            host.Credential = new NetworkCredential(
                database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
                password,
                database.ParseDataRowMember<string>(record[Schema.Credential.Domain.Name]));
        }

        /// <summary>
        /// Changes only the accessibility status column of one host; returns false when no row has
        /// the Id.
        /// </summary>
        public bool SetHostAccessibiltyStatus(string hostId, HostAccessibilityStatus hostAccessibilityStatus)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.ReplicationHost.TableName);
            queryBuilder.Updates = new Dictionary<string, dynamic>
            {
                { Schema.ReplicationHost.AccessibilityStatus.Name, (int)hostAccessibilityStatus },
            };
            queryBuilder.AddWhere(Schema.ReplicationHost.HostId.Name, Comparison.Equals, hostId);

            var query = queryBuilder.BuildQuery(nameof(SetHostAccessibiltyStatus));
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Changes only the stored operating system type of one host, saved as its integer value;
        /// returns false when no row has the Id.
        /// </summary>
        public bool UpdateHostOperatingSystemType(string hostId, HostOperatingSystemType hostOperatingSystemType)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.ReplicationHost.TableName);
            queryBuilder.Updates = new Dictionary<string, dynamic>
            {
                { Schema.ReplicationHost.HostOperatingSystem.Name, (int)hostOperatingSystemType },
            };
            queryBuilder.AddWhere(Schema.ReplicationHost.HostId.Name, Comparison.Equals, hostId);

            var query = queryBuilder.BuildQuery(nameof(UpdateHostOperatingSystemType));
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                return cmd.ExecuteNonQuery() > 0;
            }
        }
    }

}
