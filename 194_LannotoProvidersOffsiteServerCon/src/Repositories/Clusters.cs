/*
 * Stores clusters in the Cluster table and keeps each Hyper-V cluster's login credential in the
 * Credential table through the credentials repository. Create and Update first create or update
 * that credential, then write the cluster row with its credential foreign key. The reads left-join
 * Credential, so clusters without one still come back. Each read chooses a credential placeholder
 * from the joined type column and hands the row to Map, which fills the cluster, decrypts the
 * stored password through the protected-data repository and replaces the placeholder with a full
 * credential. Delete removes the credential before the cluster row.
 */
namespace Lannoto.Providers.OffsiteServer.Config.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Contracts.Data.Database.Enums;
    using Contracts.Interfaces.Database;
    using Contracts.OffsiteServer.Data.Config;
    using Contracts.OffsiteServer.Interfaces.Config;
    using Contracts.OffsiteServer.Service.Data.Dto;
    using Helpers;
    using Vmb.SharedContracts.Data.Config;
    using Vmb.SharedContracts.Data.HostManagement;
    using ICredentials = Contracts.Interfaces.Config.Repositories.ICredentials;
    using IProtectedDatas = Contracts.Interfaces.Config.Repositories.IProtectedDatas;

    /// <summary>
    /// Repository for cluster rows; the base class supplies Context and RepositoryProvider, which
    /// every method here uses to run commands and to reach the credentials and protected-data
    /// repositories.
    /// </summary>
    public class Clusters : Repository<Cluster>, IClusters
    {
        /// <summary>
        /// Builds the query text for each operation and converts raw record values to typed ones;
        /// the constructor rejects null, since no method works without it.
        /// </summary>
        private readonly IDatabase database;

        public Clusters(
            IDatabaseContext context,
            IDatabase database,
            IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            this.database = database ?? throw new ArgumentNullException(nameof(database));
        }

        /// <summary>
        /// Fills hostCluster from one joined row; the caller decides whether a credential is read
        /// by setting a placeholder Credential beforehand or leaving it null.
        /// </summary>
        protected override void Map(IDataRecord record, Cluster hostCluster)
        {
            hostCluster.ClusterId = this.database.ParseDataRowMember<string>(record[Schema.Cluster.ClusterId.Name]);
            hostCluster.ClusterName = this.database.ParseDataRowMember<string>(record[Schema.Cluster.ClusterName.Name]);
            hostCluster.ClusterAddress = this.database.ParseDataRowMember<string>(record[Schema.Cluster.ClusterAddress.Name]);
            // Parsed case-insensitively from the column's string form; Create and Update store the
            // enum as an integer, and Enum.Parse also accepts a numeric string such as "1". An
            // unknown name or an empty value throws.
            hostCluster.ClusterType = (ClusterType)Enum.Parse(
                typeof(ClusterType),
                this.database.ParseDataRowMember<string>(record[Schema.Cluster.ClusterType.Name]),
                true);
            var portsRaw = this.database.ParseDataRowMember<string>(record[Schema.Cluster.ClusterPorts.Name]);
            // Ports are stored as one pipe-separated string, so "5985|5986" becomes [5985, 5986];
            // a null or empty column yields null rather than an empty list, and a non-numeric part
            // makes Convert.ToInt32 throw.
            hostCluster.ClusterPorts = !string.IsNullOrEmpty(portsRaw)
                ? portsRaw.Split('|').ToList().ConvertAll(Convert.ToInt32)
                : null;

            // see if a credential is being joined in this query to detemine whether we should return one
            if (hostCluster.Credential == null)
            {
                // Callers set a placeholder only when the joined credential type is present;
                // without one the row carries no credential columns worth reading, so mapping
                // stops here.
                return;
            }
            // Resolved per row, and only when a credential is to be built.
            var protectedDatasRepository = this.RepositoryProvider.GetRepository<IProtectedDatas>();
            var password = "";
            // The password column holds ciphertext; it is decrypted only when non-empty, otherwise
            // the credential gets an empty password.
            var cyphertext = this.database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]);
            if (!string.IsNullOrEmpty(cyphertext))
            {
                password = protectedDatasRepository.GetValue(cyphertext).Value;
            }

            // The placeholder's type picks which credential to build, and the placeholder is then
            // replaced, so none of its fields survive. A type matching neither case leaves the
            // placeholder as it was.
            switch (hostCluster.Credential.CredentialType)
            {
                case CredentialTypes.UserAccount:
                    hostCluster.Credential = new UserAccountCredential(
                        this.database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                        this.database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
                        password);
                    break;
                case CredentialTypes.Network:
                    // Only network credentials carry a domain, read from the joined Credential
                    // columns.
                    hostCluster.Credential = new NetworkCredential(
                        this.database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                        this.database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
                        password,
                        this.database.ParseDataRowMember<string>(record[Schema.Credential.Domain.Name]));
                    break;
            }
        }

        /// <summary>
        /// Inserts a cluster row, first creating or updating the Hyper-V credential it points to;
        /// returns true when the insert affected at least one row.
        /// </summary>
        public bool Create(ClusterDei hostCluster)
        {
            // allow the editing of existing clusters
            if (string.IsNullOrEmpty(hostCluster.ClusterId))
            {
                // A caller-supplied ID is kept; only a missing one gets a new GUID, which is
                // written back onto the passed object.
                hostCluster.ClusterId = Guid.NewGuid().ToString();
            }

            var credentialId = string.Empty;

            // Only Hyper-V clusters get a credential written here; for any other type CredentialFk
            // is stored from whatever CredentialId the caller passed.
            if (hostCluster.ClusterType == ClusterType.HyperV)
            {
                Credential credential = null;
                // This fresh ID survives only on the create path; on the update path it is
                // overwritten with the existing credential ID.
                credentialId = Guid.NewGuid().ToString();
                // An empty domain makes a local user-account credential; any domain makes a
                // network credential.
                if (string.IsNullOrEmpty(hostCluster.Domain))
                {
                    credential = new UserAccountCredential(
                        credentialId,
                        hostCluster.Username,
                        hostCluster.Password);
                }
                else
                {
                    credential = new NetworkCredential(
                        credentialId,
                        hostCluster.Username,
                        hostCluster.Password,
                        hostCluster.Domain);
                }

                var credentialsRepository = this.RepositoryProvider.GetRepository<ICredentials>();
                if (string.IsNullOrWhiteSpace(hostCluster.CredentialId))
                {
                    // if creating a new cluster, create the credential for the cluster
                    credentialsRepository.Create(credential);
                    // Written back so the CredentialFk column inserted below points at the
                    // credential just created.
                    hostCluster.CredentialId = credentialId;
                }
                else
                {
                    // otherwise update the credential based on the credential ID found in ClusterDei
                    credential.ID = hostCluster.CredentialId;
                    credentialsRepository.Update(credential);
                }
            }

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Schema.Cluster.TableName);
            // Ports are joined with '|' to match the split in Map, and null ports become an empty
            // string that Map reads back as null; for example [5985, 5986] is stored as
            // "5985|5986". ClusterType is stored as its integer value.
            queryBuilder.Inserts = new Dictionary<string, object>
            {
                { Schema.Cluster.ClusterId.Name, hostCluster.ClusterId },
                { Schema.Cluster.ClusterAddress.Name, hostCluster.ClusterAddress },
                { Schema.Cluster.ClusterName.Name, hostCluster.ClusterName },
                {
                    Schema.Cluster.ClusterPorts.Name,
                    hostCluster.ClusterPorts != null ? string.Join("|", hostCluster.ClusterPorts) : string.Empty
                },
                { Schema.Cluster.ClusterType.Name, (int)hostCluster.ClusterType },
                { Schema.Cluster.CredentialFk.Name, hostCluster.CredentialId }
            };
            var query = queryBuilder.BuildQuery("Create");
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                var rowsAffected = command.ExecuteNonQuery();
                return rowsAffected > 0;
            }
        }

        /// <summary>
        /// Rewrites the row whose ClusterId matches, handling the Hyper-V credential as Create
        /// does: a blank CredentialId creates and links a new credential, otherwise the existing
        /// one is overwritten. Returns false when no row has that ID, though the credential step
        /// has already run by then.
        /// </summary>
        public bool Update(ClusterDei hostCluster)
        {
            var credentialId = string.Empty;

            if (hostCluster.ClusterType == ClusterType.HyperV)
            {
                Credential credential = null;
                credentialId = Guid.NewGuid().ToString();
                if (string.IsNullOrEmpty(hostCluster.Domain))
                {
                    credential = new UserAccountCredential(
                        credentialId,
                        hostCluster.Username,
                        hostCluster.Password);
                }
                else
                {
                    credential = new NetworkCredential(
                        credentialId,
                        hostCluster.Username,
                        hostCluster.Password,
                        hostCluster.Domain);
                }

                var credentialsRepository = this.RepositoryProvider.GetRepository<ICredentials>();
                if (string.IsNullOrWhiteSpace(hostCluster.CredentialId))
                {
                    // if creating a new cluster, create the credential for the cluster
                    credentialsRepository.Create(credential);
                    hostCluster.CredentialId = credentialId;
                }
                else
                {
                    // otherwise update the credential based on the credential ID found in ClusterDei
                    credential.ID = hostCluster.CredentialId;
                    credentialsRepository.Update(credential);
                }
            }

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.Cluster.TableName);
            // ClusterId is only the filter and is not among the updated columns, so this method
            // never changes a cluster's ID.
            queryBuilder.AddWhere(
                Schema.Cluster.ClusterId.Name,
                Comparison.Equals,
                hostCluster.ClusterId,
                ComparisonMode.SqliteDefault);
            // Same encoding as Create: pipe-joined ports and the integer cluster type.
            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.Cluster.ClusterAddress.Name, hostCluster.ClusterAddress },
                { Schema.Cluster.ClusterName.Name, hostCluster.ClusterName },
                {
                    Schema.Cluster.ClusterPorts.Name,
                    hostCluster.ClusterPorts != null ? string.Join("|", hostCluster.ClusterPorts) : string.Empty
                },
                { Schema.Cluster.ClusterType.Name, (int)hostCluster.ClusterType },
                { Schema.Cluster.CredentialFk.Name, hostCluster.CredentialId }
            };
            var query = queryBuilder.BuildQuery("Update");
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                var rowsAffected = command.ExecuteNonQuery();
                return rowsAffected > 0;
            }
        }

        /// <summary>
        /// Returns the first cluster whose address equals clusterAddress, with its credential if
        /// one is linked, or null when no row matches.
        /// </summary>
        public Cluster GetByClusterAddress(string clusterAddress)
        {
            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Cluster.TableName);
            // A left join keeps clusters with no credential; their credential columns come back
            // empty, which the row loop treats as a local host.
            queryBuilder.AddJoin(
                JoinType.LeftJoin,
                Schema.Credential.TableName,
                Schema.Credential.CredentialId.Name,
                Comparison.Equals,
                Schema.Cluster.TableName,
                Schema.Cluster.CredentialFk.Name,
                ComparisonMode.SqliteDefault);
            queryBuilder.AddWhere(
                Schema.Cluster.ClusterAddress.Name,
                Comparison.Equals,
                clusterAddress,
                ComparisonMode.SqliteDefault);
            var query = queryBuilder.BuildQuery("GetByClusterAddress");
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                using (var record = command.ExecuteReader())
                {
                    while (record.Read())
                    {
                        var foundCluster = new Cluster();
                        // The joined credential type decides which placeholder to set, which in
                        // turn tells Map to read and build a credential.
                        if (!string.IsNullOrEmpty(
                            this.database.ParseDataRowMember<string>(record[Schema.Credential.Type.Name])))
                        {
                            // For a parsed type matching neither case, Map is not called and the
                            // cluster is returned with only default values.
                            switch (
                                (CredentialTypes)Enum.Parse(
                                    typeof(CredentialTypes),
                                    this.database.ParseDataRowMember<string>(record[Schema.Credential.Type.Name]),
                                    true))
                            {
                                case CredentialTypes.UserAccount:
                                    foundCluster.Credential = new UserAccountCredential();
                                    this.Map(record, foundCluster);
                                    break;
                                case CredentialTypes.Network:
                                    foundCluster.Credential = new NetworkCredential();
                                    this.Map(record, foundCluster);
                                    break;
                            }
                        }
                        else
                        {
                            // Local Host
                            this.Map(record, foundCluster);
                        }
                        // Only the first matching row is used; later rows are never read.
                        return foundCluster;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Loads every cluster with its linked credential, one Map call per row; an empty table
        /// yields an empty list, never null.
        /// </summary>
        public List<Cluster> Get()
        {
            var clusters = new List<Cluster>();
            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Cluster.TableName);
            // Same left join as the single-cluster reads, so clusters without a credential are
            // included.
            queryBuilder.AddJoin(
                JoinType.LeftJoin,
                Schema.Credential.TableName,
                Schema.Credential.CredentialId.Name,
                Comparison.Equals,
                Schema.Cluster.TableName,
                Schema.Cluster.CredentialFk.Name,
                ComparisonMode.SqliteDefault);
            var query = queryBuilder.BuildQuery("Get");
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                using (var record = command.ExecuteReader())
                {
                    while (record.Read())
                    {
                        var foundCluster = new Cluster();
                        // Same per-row credential handling as GetByClusterAddress, but each row is
                        // added to the list instead of returned.
                        if (!string.IsNullOrEmpty(
                                this.database.ParseDataRowMember<string>(record[Schema.Credential.Type.Name])))
                        {
                            switch (
                                (CredentialTypes)Enum.Parse(
                                    typeof(CredentialTypes),
                                    this.database.ParseDataRowMember<string>(record[Schema.Credential.Type.Name]),
                                    true))
                            {
                                case CredentialTypes.UserAccount:
                                    foundCluster.Credential = new UserAccountCredential();
                                    this.Map(record, foundCluster);
                                    break;
                                case CredentialTypes.Network:
                                    foundCluster.Credential = new NetworkCredential();
                                    this.Map(record, foundCluster);
                                    break;
                            }
                        }
                        else
                        {
                            // Local Host
                            this.Map(record, foundCluster);
                        }

                        clusters.Add(foundCluster);
                    }
                }
            }

            return clusters;
        }

        /// <summary>
        /// Returns the cluster with the given ID and its credential, or null when none matches;
        /// Delete by ID relies on this to find the credential to remove.
        /// </summary>
        public Cluster Get(string clusterId)
        {
            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Cluster.TableName);
            queryBuilder.AddJoin(
                JoinType.LeftJoin,
                Schema.Credential.TableName,
                Schema.Credential.CredentialId.Name,
                Comparison.Equals,
                Schema.Cluster.TableName,
                Schema.Cluster.CredentialFk.Name,
                ComparisonMode.SqliteDefault);
            queryBuilder.AddWhere(
                Schema.Cluster.ClusterId.Name,
                Comparison.Equals,
                clusterId,
                ComparisonMode.SqliteDefault);
            var query = queryBuilder.BuildQuery("Get");
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                using (var record = command.ExecuteReader())
                {
                    while (record.Read())
                    {
                        var foundCluster = new Cluster();
                        if (!string.IsNullOrEmpty(
                                this.database.ParseDataRowMember<string>(record[Schema.Credential.Type.Name])))
                        {
                            switch (
                                (CredentialTypes)Enum.Parse(
                                    typeof(CredentialTypes),
                                    this.database.ParseDataRowMember<string>(record[Schema.Credential.Type.Name]),
                                    true))
                            {
                                case CredentialTypes.UserAccount:
                                    foundCluster.Credential = new UserAccountCredential();
                                    this.Map(record, foundCluster);
                                    break;
                                case CredentialTypes.Network:
                                    foundCluster.Credential = new NetworkCredential();
                                    this.Map(record, foundCluster);
                                    break;
                            }
                        }
                        else
                        {
                            // Local Host
                            this.Map(record, foundCluster);
                        }
                        // First matching row only.
                        return foundCluster;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Deletes a cluster by ID after loading it, so the linked credential comes from the
        /// database rather than the caller; returns false without changing anything when the ID is
        /// not found.
        /// </summary>
        public bool Delete(string clusterId)
        {
            var foundCluster = this.Get(clusterId);
            if (foundCluster == null)
            {
                return false;
            }

            // The credential is deleted before the cluster row; a cluster loaded without a joined
            // credential type has no Credential and skips this step.
            if (foundCluster.Credential != null)
            {
                this.RepositoryProvider.GetRepository<ICredentials>().Delete(foundCluster.Credential.ID);
            }

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.Cluster.TableName);
            queryBuilder.AddWhere(
                Schema.Cluster.ClusterId.Name,
                Comparison.Equals,
                foundCluster.ClusterId,
                ComparisonMode.SqliteDefault);
            var query = queryBuilder.BuildQuery("Delete");
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                var rowsAffected = command.ExecuteNonQuery();
                // True only when the cluster row itself was removed.
                return rowsAffected > 0;
            }
        }

        /// <summary>
        /// Deletes using the caller's object as given: there is no lookup, so the credential
        /// removed is whatever cluster.Credential holds, and a null credential skips that step.
        /// </summary>
        public bool Delete(Cluster cluster)
        {
            if (cluster.Credential != null)
            {
                this.RepositoryProvider.GetRepository<ICredentials>().Delete(cluster.Credential.ID);
            }

            var queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.Cluster.TableName);
            queryBuilder.AddWhere(
                Schema.Cluster.ClusterId.Name,
                Comparison.Equals,
                cluster.ClusterId,
                ComparisonMode.SqliteDefault);
            var query = queryBuilder.BuildQuery("Delete");
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                var rowsAffected = command.ExecuteNonQuery();
                // True when a row matched cluster.ClusterId; a false result still follows any
                // credential deletion above.
                return rowsAffected > 0;
            }
        }
    }
}
