/*
 * Reads and writes host clusters and their optional login credentials in a SQL configuration
 * database, and links hosts to clusters. Every read uses a query builder to select cluster rows
 * left-joined to the credential table. The credential type on each row picks an empty placeholder
 * credential, and Map then replaces it with a fully built one. Writes turn a flat API cluster
 * object into a column dictionary and save credentials through a separate credentials repository
 * before the cluster row. Host membership is stored on the host table as a cluster foreign key, so
 * register and unregister calls update host rows, not cluster rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

using Credential = Lannoto.Providers.Config.Helpers.Schema.Credential;
using Host = Lannoto.Providers.Config.Helpers.Schema.Host;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Repository for cluster rows; it reaches the credentials, protected data and hosts
    /// repositories through the base class's RepositoryProvider, and uses the injected database for
    /// query building and value parsing.
    /// </summary>
    public class Clusters : Repository<HostClusterBase>, IClusters, IClustersRead
    {
        #region Constructors

        /// <summary>
        /// Initializes a new clusters repository
        /// </summary>
        /// <param name="context">Context containing the database connection</param>
        /// <param name="database">Database containing the query builder</param>
        /// <param name="repositoryProvider">Provider of repositories for cross references</param>
        /// <exception cref="System.ArgumentNullException">Thrown when context object is null</exception>
        /// <exception cref="System.ArgumentNullException">Thrown when database object is null</exception>
        public Clusters(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            // The base constructor is given only the context and provider, so the database
            // argument is checked here.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            // Kept for the object's lifetime and used by every method to build queries and to
            // convert raw column values.
            this.database = database;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Map a cluster record
        /// </summary>
        /// <param name="record">Record to map</param>
        /// <param name="hostCluster">Mapped host cluster</param>        
        protected override void Map(IDataRecord record, HostClusterBase hostCluster)
        {
            // Each column is converted through database.ParseDataRowMember, so the raw values the
            // reader returns never reach the cluster object unconverted.
            hostCluster.ID = database.ParseDataRowMember<string>(record[Schema.Cluster.ClusterId.Name]);
            hostCluster.ClusterName = database.ParseDataRowMember<string>(record[Schema.Cluster.ClusterName.Name]);
            hostCluster.ClusterAddress = database.ParseDataRowMember<string>(record[Schema.Cluster.ClusterAddress.Name]);
            // Enum.Parse with ignoreCase true also accepts a numeric string, which matters because
            // writes store the enum as an int; a stored 2 read back as "2" parses to the member
            // whose value is 2, and an unknown name throws ArgumentException.
            hostCluster.ClusterType = (ClusterType)Enum.Parse(typeof(ClusterType), database.ParseDataRowMember<string>(record[Schema.Cluster.ClusterType.Name]), true);
            hostCluster.SsoAddress = database.ParseDataRowMember<string>(record[Schema.Cluster.ClusterSsoAddress.Name]);
            hostCluster.SsoCertificatePath = database.ParseDataRowMember<string>(record[Schema.Cluster.ClusterSsoCertificatePath.Name]);
            hostCluster.SsoCertificatePrivateKeyPassword = database.ParseDataRowMember<string>(record[Schema.Cluster.ClusterSsoCertificatePrivateKeyPassword.Name]);
            // Both SSO certificate fields are copied as stored; the password column is read as
            // plain text here.
            hostCluster.SsoUseDefaultCertificate = database.ParseDataRowMember<bool>(record[Schema.Cluster.ClusterSsoUseDefaultCertificate.Name]);
            // Ports are stored as one pipe-separated string, the inverse of MapClusterValues; for
            // example "80|443" becomes [80, 443]. An empty or null column gives a null list rather
            // than an empty one, and a non-numeric part makes Convert.ToInt32 throw
            // FormatException.
            hostCluster.ClusterPorts = !string.IsNullOrEmpty(database.ParseDataRowMember<string>(record[Schema.Cluster.ClusterPorts.Name]))
                ? database.ParseDataRowMember<string>(record[Schema.Cluster.ClusterPorts.Name]).Split('|').ToList().ConvertAll(Convert.ToInt32)
                : null;

            // Callers set Credentials to an empty typed instance only when the joined credential
            // row has a type, so a null here means the cluster has no credential and the
            // credential columns are skipped.
            if (hostCluster.Credentials == null)
            {
                return;
            }

            // The password column holds a value that is passed to the protected data repository;
            // only its looked-up Value is placed on the credential.
            var protectedRepository = RepositoryProvider.GetRepository<IProtectedDatas>();

            var password = ""; 

            // With no stored password the credential gets an empty string, not null.
            var pwd = database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]);

            if (!string.IsNullOrEmpty(pwd))
            {
                password = protectedRepository.GetValue(pwd).Value;
            }

            // The placeholder's type decides which concrete credential replaces it; a type other
            // than the two cases leaves the placeholder in place unchanged.
            switch (hostCluster.Credentials.CredentialType)
            {
                // User account credentials are built with HashType.SignedMD5, 0 and true, the same
                // arguments Create and Update pass, so read and written objects match.
                case CredentialTypes.UserAccount:
                    hostCluster.Credentials = new UserAccountCredential(
                        database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                        database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
                        password,
						HashType.SignedMD5,
						0,
						true);
                    break;
                // Network credentials additionally carry the domain column, which the user account
                // branch ignores.
                case CredentialTypes.Network:
                    hostCluster.Credentials = new NetworkCredential(
                        database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                        database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
                        password,
						database.ParseDataRowMember<string>(record[Schema.Credential.Domain.Name]));
                    break;
            }
        }

        /// <summary>
        /// Get a cluster object
        /// </summary>
        /// <param name="clusterId">Cluster Id</param>
        /// <param name="getHosts">Boolean indicating if the hosts list of the cluster should be populated</param>
        /// <returns>Cluster if found; Otherwise, Null</returns>
        public HostCluster Get(string clusterId, bool getHosts = true)
        {
            // A single object is reused for every returned row, so if the join yields several rows
            // the values mapped last overwrite earlier ones.
            var cluster = new HostCluster();

            // Build query
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Cluster.TableName);
            // A left join keeps clusters that have no credential; for those rows the credential
            // columns, including the type, come back empty.
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Cluster.TableName, Schema.Cluster.CredentialFk.Name, ComparisonMode.SqliteDefault);
            // Filters on the cluster id only; the result is normally zero or one row.
            queryBuilder.AddWhere(Schema.Cluster.ClusterId.Name, Comparison.Equals, clusterId, ComparisonMode.SqliteDefault, LogicOperator.And);

            var query = queryBuilder.BuildQuery("Get");

            // Execute
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;

                using (var reader = command.ExecuteReader())
                {
                    // Each row repeats the same credential-type check and mapping pattern as the
                    // list methods below.
                    while (reader.Read())
                    {
                        // An empty type means no joined credential, which sends the row to the
                        // else branch where Credentials stays null and Map skips the credential
                        // columns.
                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
                        {
                            // The type is parsed case-insensitively; a value that names no
                            // CredentialTypes member throws.
                            var credentialType = (CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true);

                            // Only the two known types map the row; any other parsed value maps
                            // nothing for this row, which can leave the cluster empty and make the
                            // method return null.
                            switch (credentialType)
                            {
                                case CredentialTypes.UserAccount:
                                    cluster.Credentials = new UserAccountCredential();
                                    Map(reader, cluster);

                                    if (getHosts)
                                    {
                                        MapHosts(reader, cluster);
                                    }
                                    break;
                                case CredentialTypes.Network:
                                    cluster.Credentials = new NetworkCredential();
                                    Map(reader, cluster);

                                    if (getHosts)
                                    {
                                        MapHosts(reader, cluster);
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            // Cluster without credentials: mapped with Credentials null.
                            Map(reader, cluster);

                            if (getHosts)
                            {
                                MapHosts(reader, cluster);
                            }
                        }
                    }
                }
            }

            // An empty ID means no row was mapped, whether because no row matched or the
            // credential type was not handled, and the caller gets null instead of an empty
            // object.
            if (string.IsNullOrEmpty(cluster.ID))
            {
                cluster = null;
            }

            return cluster;
        }

        /// <summary>
        /// Get all clusters
        /// </summary>
        /// <param name="clusterType">Cluster Type</param>
        /// <returns>Enumerable clusters</returns>
        public IEnumerable<HostCluster> Get(ClusterType clusterType = ClusterType.Unknown)
        {
            // Each row becomes its own HostCluster, so the order follows the reader and no
            // de-duplication is done.
            var list = new List<HostCluster>();

            // Build query
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Cluster.TableName);
            // Same left join as the single-cluster Get, so clusters without credentials are still
            // listed.
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Cluster.TableName, Schema.Cluster.CredentialFk.Name, ComparisonMode.SqliteDefault);

            // Add filter
            if (clusterType != ClusterType.Unknown)
            {
                // The filter compares against the integer value of the enum. ClusterType.Unknown
                // returns every cluster.
                queryBuilder.AddWhere(Schema.Cluster.ClusterType.Name, Comparison.Equals, (int)clusterType, ComparisonMode.SqliteDefault, LogicOperator.And);
            }

            // Built after the optional filter so it is part of the SQL text.
            var query = queryBuilder.BuildQuery("Get");

            // Execute
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;

                using (var reader = command.ExecuteReader())
                {
                    // Every row here also loads hosts through MapHosts, which runs one extra
                    // hosts-repository query per cluster.
                    while (reader.Read())
                    {
                        // Rows with an unhandled credential type fall through the switch and are
                        // left out of the list.
                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
                        {
                            var credentialType = (CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true);

                            // The new HostCluster gets a typed placeholder credential so Map knows
                            // which concrete credential to build.
                            switch (credentialType)
                            {
                                case CredentialTypes.UserAccount:
                                    var cluster = new HostCluster { Credentials = new UserAccountCredential() };
                                    Map(reader, cluster);
                                    MapHosts(reader, cluster);
                                    list.Add(cluster);

                                    break;
                                case CredentialTypes.Network:
                                    var cluster2 = new HostCluster { Credentials = new NetworkCredential()};
                                    Map(reader, cluster2);
                                    MapHosts(reader, cluster2);
                                    list.Add(cluster2);
                                    break;
                            }
                        }
                        else
                        {
                            // No credential row: the cluster is added with Credentials null and
                            // its hosts loaded.
                            var cluster = new HostCluster();
                            Map(reader, cluster);
                            MapHosts(reader, cluster);
                            list.Add(cluster);
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Get all clusters
        /// </summary>
        /// <param name="clusterType">Cluster Type</param>
        /// <returns>Enumerable clusters</returns>
        public IEnumerable<HostCluster> GetDetailsOnly(ClusterType clusterType = ClusterType.Unknown)
        {
            // Same query and row handling as Get(ClusterType), but without MapHosts, so Hosts
            // stays at its default and no hosts query runs.
            var list = new List<HostCluster>();

            // Build query
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Cluster.TableName);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Cluster.TableName, Schema.Cluster.CredentialFk.Name, ComparisonMode.SqliteDefault);

            // Add filter
            if (clusterType != ClusterType.Unknown)
            {
                // As in Get(ClusterType), the enum is compared as its integer value and Unknown
                // skips the filter.
                queryBuilder.AddWhere(Schema.Cluster.ClusterType.Name, Comparison.Equals, (int)clusterType, ComparisonMode.SqliteDefault, LogicOperator.And);
            }

            var query = queryBuilder.BuildQuery("GetDetailsOnly");

            // Execute
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;

                using (var reader = command.ExecuteReader())
                {
                    // One HostCluster per row; an unhandled credential type drops the row.
                    while (reader.Read())
                    {
                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
                        {
                            var credentialType = (CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true);

                            // Only the two known credential types add a cluster from this branch.
                            switch (credentialType)
                            {
                                case CredentialTypes.UserAccount:
                                    var cluster = new HostCluster { Credentials = new UserAccountCredential() };
                                    Map(reader, cluster);
                                    list.Add(cluster);

                                    break;
                                case CredentialTypes.Network:
                                    var cluster2 = new HostCluster { Credentials = new NetworkCredential() };
                                    Map(reader, cluster2);
                                    list.Add(cluster2);
                                    break;
                            }
                        }
                        else
                        {
                            // Cluster without credentials, added without hosts.
                            var cluster = new HostCluster();
                            Map(reader, cluster);
                            list.Add(cluster);
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Get cluster(s) that hosts belong to
        /// </summary>
        /// <param name="hostNames">Host Names</param>
        /// <returns>Enumerable clusters</returns>
        public IEnumerable<HostClusterBase> Get(List<string> hostNames)
        {
            // The inner host join returns one row per matching host, so a cluster holding several
            // named hosts appears several times in list; filteredList keeps one of each.
            var list = new List<HostClusterBase>();
            var filteredList = new List<HostClusterBase>();

            // Build query
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.Cluster.TableName);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.Cluster.TableName, Schema.Cluster.CredentialFk.Name, ComparisonMode.SqliteDefault);
            // The inner join drops clusters with no host row, and the ON clause links the host's
            // cluster foreign key to the cluster id.
            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.Host.TableName, Schema.Host.ClusterFk.Name, Comparison.Equals, Schema.Cluster.TableName, Schema.Cluster.ClusterId.Name, ComparisonMode.SqliteDefault);
            // WHERE Host.HostName IN ('<hostName1>','<hostName2>','etc') AND Cluster.ClusterType <> 3
            queryBuilder.AddWhere(Schema.Host.HostName, Comparison.In, string.Join(",", hostNames.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()), LogicOperator.And);
            queryBuilder.AddWhere(Schema.Cluster.ClusterType, Comparison.NotEquals, (int)ClusterType.Numi, LogicOperator.And);

            var query = queryBuilder.BuildQuery("Get");

            // Execute
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;

                using (var reader = command.ExecuteReader())
                {
                    // Rows are mapped as HostClusterBase, so no hosts are loaded here.
                    while (reader.Read())
                    {
                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
                        {
                            var credentialType = (CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true);

                            switch (credentialType)
                            {
                                case CredentialTypes.UserAccount:
                                    var cluster = new HostClusterBase { Credentials = new UserAccountCredential() };
                                    Map(reader, cluster);
                                    list.Add(cluster);

                                    break;
                                case CredentialTypes.Network:
                                    var cluster2 = new HostClusterBase { Credentials = new NetworkCredential() };
                                    Map(reader, cluster2);
                                    list.Add(cluster2);
                                    break;
                            }
                        }
                        else
                        {
                            var cluster = new HostClusterBase();
                            Map(reader, cluster);
                            list.Add(cluster);
                        }
                    }
                }
            }

            // Keeps the first object seen per cluster ID and drops later ones, comparing IDs
            // without regard to case; for example rows for hosts h1 and h2 both in cluster C give
            // one entry for C.
            foreach (var hostCluster in list)
            {
                // Any is a linear scan, so this is quadratic in the number of rows returned.
                if (!filteredList.Any(x => x.ID.Equals(hostCluster.ID, StringComparison.OrdinalIgnoreCase)))
                {
                    filteredList.Add(hostCluster);
                }
            }

            return filteredList;
        }

        /// <summary>
        /// Create a Host Cluster
        /// </summary>
        /// <param name="hostCluster">Host Cluster details</param>
        /// <returns>Cluster's GUID</returns>
        /// <exception cref="System.Exception">Thrown when the command failed to execute</exception>
        public string Create(HostClusterDei hostCluster)
        {
            // Set from the insert's result below and decides between returning the id and
            // throwing.
            var isUpdated = false;

            // Create credentials
            string credentialsId = string.Empty;
            Lannoto.Vmb.SharedContracts.Data.Config.Credential credentials = null;

            // A credential is created only when a username is given; with no username
            // CredentialsId is left as passed in and no credential row is written.
            if (!string.IsNullOrEmpty(hostCluster.Username))
            {
                credentialsId = Guid.NewGuid().ToString();
                // An empty domain chooses a user account credential and a non-empty one a network
                // credential, the same rule Update uses.
                if (string.IsNullOrEmpty(hostCluster.Domain))
                {
                    credentials = new UserAccountCredential(
                        credentialsId,
                        hostCluster.Username,
                        hostCluster.Password,						
						HashType.SignedMD5,
						0,
						true);
                }
                else
                {
                    credentials = new NetworkCredential(
                        credentialsId,
                        hostCluster.Username,
                        hostCluster.Password,
                        hostCluster.Domain);
                }
            }

            // Holds only when the username branch above ran and generated a new id.
            if (!string.IsNullOrEmpty(credentialsId))
            {
                var repository = this.RepositoryProvider.GetRepository<ICredentials>();

                // The credential row is written before the cluster row so the cluster's credential
                // foreign key points at an existing id; it is not removed if the cluster insert
                // later throws.
                repository.Create(credentials, "");

                hostCluster.CredentialsId = credentialsId;
            }

            // A new GUID is always assigned, replacing any Id the caller set, and is also written
            // back onto the passed object.
            hostCluster.Id = Guid.NewGuid().ToString();

            // Build query
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Schema.Cluster.TableName);

            // Must come after CredentialsId and Id are set, since MapClusterValues reads both into
            // the insert columns.
            queryBuilder.Inserts = MapClusterValues(hostCluster);

            var query = queryBuilder.BuildQuery("Create");

            // Execute
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
				var numberOfRowsAffected = 0;
                // ExecuteNonQuery returns the affected row count as an int; it is formatted and
                // parsed back, so isUpdated is set whenever the command returns, while a failing
                // command throws out of this method instead.
                isUpdated = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out numberOfRowsAffected);
            }

            // On success the generated id is returned so callers can refer to the new cluster.
            if (isUpdated)
            {
                Context.Tracer.Debug($"Cluster ID {hostCluster.Id} has been created", this, "Create");

                return hostCluster.Id;
            }

            Context.Tracer.Debug($"Cluster ID {hostCluster.Id} could not be created - Command Failed", this, "Create");

            // The message is an error code string rather than readable text.
            throw new Exception("ALTERR_CONFIGREPOS_028");
        }

        /// <summary>
        /// Create a Host Cluster(s)
        /// </summary>
        /// <param name="hostClusters">Host Cluster details</param>
        /// <returns>Enumerable GUIDs of the hosts</returns>
        public IEnumerable<string> Create(IEnumerable<HostClusterDei> hostClusters)
        {
            // Creates one cluster at a time through Create and materialises the ids with ToList,
            // so every insert runs before the method returns and the first failure stops the rest.
            return hostClusters.Select(Create).ToList();
        }

        /// <summary>
        /// Update a Host Cluster
        /// </summary>
        /// <param name="hostCluster">Host</param>
        /// <exception cref="System.Exception">Thrown when the command failed to execute</exception>
        public void Update(HostClusterDei hostCluster)
        {
            // Set from the update command's result and checked before the success trace.
            var isUpdated = false;

            // Update credentials
            Lannoto.Vmb.SharedContracts.Data.Config.Credential credential = string.IsNullOrEmpty(hostCluster.Domain)
                ? new UserAccountCredential(
                    hostCluster.CredentialsId,
                    hostCluster.Username,
                    hostCluster.Password,					
					HashType.SignedMD5,
					0,
					true)
                : new NetworkCredential(
                    hostCluster.CredentialsId,
                    hostCluster.Username,
                    hostCluster.Password,
                    hostCluster.Domain);

            // The credential is always built, but stored only when the cluster already has a
            // CredentialsId; a cluster without one gets no new credential through Update, even if
            // a username is supplied.
            if (!string.IsNullOrEmpty(credential.ID))
            {
                var repository = this.RepositoryProvider.GetRepository<ICredentials>();

                repository.Update(credential, "");
            }

            // The same column mapping as Create is reused for the update, so every mapped column
            // is overwritten, including ports and the credential foreign key.
            var queryBuilder = this.database.GetQueryBuilder();

            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.Cluster.TableName);

            // Because MapClusterValues writes null for an empty CredentialsId, an update with no
            // credential id clears the cluster's credential link.
            queryBuilder.Updates = MapClusterValues(hostCluster);

            // The row is chosen by hostCluster.Id, which is also written into the ClusterId column
            // by the mapped values.
            queryBuilder.AddWhere(Schema.Cluster.ClusterId, Comparison.Equals, hostCluster.Id, LogicOperator.And);

            var query = queryBuilder.BuildQuery("Update");

            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
				var numberOfRowsAffected = 0;
                // Same row-count parse as in Create; a failing command surfaces as an exception
                // from ExecuteNonQuery.
                isUpdated = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out numberOfRowsAffected);
            }

            if (!isUpdated)
            {
                Context.Tracer.Debug($"Cluster ID {hostCluster.Id} could not be updated", this, "Update");

                throw new Exception("ALTERR_CONFIGREPOS_029");
            }

            Context.Tracer.Debug($"Cluster ID {hostCluster.Id} has been updated", this, "Update");
        }

        /// <summary>
        /// Update cluster(s)
        /// </summary>
        /// <param name="clusters">Clusters to update</param>
        public void Update(IEnumerable<HostClusterDei> clusters)
        {
            // Updates run one by one in input order; an exception from any cluster stops the loop
            // with the earlier updates already applied.
            foreach (var cluster in clusters)
            {
                Update(cluster);
            }
        }

        /// <summary>
        /// Delete a cluster
        /// </summary>
        /// <param name="clusterId">Cluster details</param>
        /// <exception cref="System.ArgumentNullException">Thrown when the ID is null/empty</exception>
        /// <exception cref="System.Exception">Thrown when cluster with the ID could not be found</exception>
        public void Delete(string clusterId)
        {
            // Empty is treated like null and reported as ArgumentNullException.
            if (string.IsNullOrEmpty(clusterId))
            {
                throw new ArgumentNullException("clusterId");
            }

            // Loads the cluster, with its hosts, to confirm it exists and to find its credential
            // id before anything is removed.
            var cluster = Get(clusterId);

            if (cluster == null)
            {
                throw new Exception($"ALTERR_CONFIGREPOS_030|^|{clusterId}");
            }

            // Delete credentials (if any) as cluster deletion will remove the associated credentialsId link
            if (cluster.Credentials != null)
            {
                // The credential is deleted first, using the id Map built from the joined
                // credential row.
                var repository = this.RepositoryProvider.GetRepository<ICredentials>();
                repository.Delete(cluster.Credentials.ID);
            }

            // Build query
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.Cluster.TableName);
            // Filters on cluster.ID from the loaded record rather than the argument, so the
            // deleted row is the one Get found.
            queryBuilder.AddWhere(Schema.Cluster.ClusterId.Name, Comparison.Equals, cluster.ID, ComparisonMode.SqliteDefault, LogicOperator.And);

            var query = queryBuilder.BuildQuery("Delete");

            // Execute
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                // The affected row count is not checked here; the existence check above stands in
                // for it.
                command.ExecuteNonQuery();

                // Host rows are detached only after the cluster row is deleted, by clearing their
                // cluster foreign key; if this throws, the cluster and its credential are already
                // gone.
                UnregisterAllHosts(clusterId);
            }

            Context.Tracer.Debug($"Cluster ID {clusterId} deleted and all hosts have been unregistered", this, "Delete");
        }

        /// <summary>
        /// Delete clusters
        /// </summary>
        /// <param name="clusterIds">Enumerable with the ids of the clusters to delete</param>
        public void Delete(IEnumerable<string> clusterIds)
        {
            // Deletes in input order; a missing or empty id throws and stops the remaining
            // deletes.
            foreach (var clusterId in clusterIds)
            {
                Delete(clusterId);
            }
        }

        /// <summary>
        /// Registers host(s) on a host cluser
        /// </summary>
        /// <param name="hostIds">Host Id or Ids</param>
        /// <param name="clusterId">Cluster Id</param>
        /// <exception cref="System.ArgumentNullException">Thrown when any parameter is null</exception>
        /// <exception cref="System.Exception">Thrown when the command failed to execute</exception>
        public void Register(IEnumerable<string> hostIds, string clusterId)
        {
            // Both arguments are checked before any query is built.
            if (hostIds == null)
            {
                throw new ArgumentNullException("hostIds");
            }

            if (string.IsNullOrEmpty(clusterId))
            {
                throw new ArgumentNullException("clusterId");
            }

            var isUpdated = false;
            // Materialised once because the ids are enumerated twice, for the IN list and for the
            // trace loop, and a lazy sequence could yield different items the second time.
            IList<string> hosts = hostIds as IList<string> ?? hostIds.ToList();

            // Build query
            IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.Host.TableName);

            // Registration only sets the host's cluster foreign key; a host already in another
            // cluster is moved to this one.
            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.Host.ClusterFk.Name, clusterId }
            };				

            // Each id is wrapped in single quotes with inner quotes doubled and the parts joined
            // by commas; for example ["a", "o'b"] becomes 'a','o''b', and a null id becomes ''.
            queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.In, string.Join(",", hosts.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()), ComparisonMode.SqliteDefault, LogicOperator.And);

            var query = queryBuilder.BuildQuery("Register");

            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
				var numberOfRowsAffected = 0;
                // The row count is parsed but not compared with the number of ids, so ids that
                // match no host do not cause an error.
                isUpdated = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out numberOfRowsAffected);
            }

            if (!isUpdated)
            {
                Context.Tracer.Debug($"Registration on Cluster ID: {clusterId} Command Failed", this, "Register");

                throw new Exception("ALTERR_CONFIGREPOS_031|^|" + clusterId);
            }

            // One trace line per requested id, whether or not a host row actually matched.
            foreach (var id in hosts)
            {
                Context.Tracer.Debug($"Host ID: {id} has been registered to Cluster ID: {clusterId}", this, "Register");
            }
        }

        /// <summary>
        /// Unregister host(s) from host cluser
        /// </summary>
        /// <param name="hostIds">Host Id or Ids</param>
        /// <param name="clusterId">Cluster Id</param>
        /// <exception cref="System.ArgumentNullException">Thrown when any parameter is null</exception>
        /// <exception cref="System.Exception">Thrown when the command failed to execute</exception>
        public void Unregister(IEnumerable<string> hostIds, string clusterId)
        {
            if (hostIds == null)
            {
                throw new ArgumentNullException("hostIds");
            }

            if (string.IsNullOrEmpty(clusterId))
            {
                throw new ArgumentNullException("clusterId");
            }

            var isUpdated = false;
            // Materialised once for the same reason as in Register; an array input is used as is.
            string[] hosts = hostIds as string[] ?? hostIds.ToArray();

            // Build query
            IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.Host.TableName);

            // Unregistering writes an empty string to the host's cluster foreign key, not null,
            // the same value UnregisterAllHosts writes.
            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.Host.ClusterFk.Name, string.Empty }
            };				

            // Both conditions are ANDed, so only hosts currently in this cluster are detached; a
            // listed host that belongs to another cluster is left alone.
            queryBuilder.AddWhere(Schema.Host.ClusterFk.Name, Comparison.Equals, clusterId, ComparisonMode.SqliteDefault, LogicOperator.And);
            // The IN list is built with the same quoting as Register.
            queryBuilder.AddWhere(Schema.Host.HostId.Name, Comparison.In, string.Join(",", hosts.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()), ComparisonMode.SqliteDefault, LogicOperator.And);

            var query = queryBuilder.BuildQuery("Unregister");

            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                var numberOfRowsAffected = 0;
                var results = command.ExecuteNonQuery();
                isUpdated = int.TryParse(results.ToString(CultureInfo.InvariantCulture), out numberOfRowsAffected);
            }

            if (!isUpdated)
            {
                Context.Tracer.Debug($"Unregistration on Cluster ID: {clusterId} Command Failed", this, "Unregister");

                throw new Exception("ALTERR_CONFIGREPOS_032|^|" + clusterId);
            }

            foreach (var id in hosts)
            {
                Context.Tracer.Debug($"Host ID: {id} has been unregistered from Cluster ID: {clusterId}", this, "Unregister");
            }
        }

        /// <summary>
        /// Unregister all hosts from host cluser
        /// </summary>
        /// <param name="clusterId">Cluster Id</param>
        /// <exception cref="System.ArgumentNullException">Thrown when parameter is null</exception>
        public void UnregisterAllHosts(string clusterId)
        {
            // Delete reaches this method with an id it has already checked, but direct callers are
            // checked here.
            if (string.IsNullOrEmpty(clusterId))
            {
                throw new ArgumentNullException("clusterId");
            }

            // Build query
            IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.Host.TableName);

            // Every host pointing at the cluster gets an empty cluster foreign key.
            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.Host.ClusterFk.Name, string.Empty }
            };			

            // The filter is on the host's cluster foreign key only, so the call also succeeds when
            // the cluster has no hosts.
            queryBuilder.AddWhere(Schema.Host.ClusterFk.Name, Comparison.Equals, clusterId, ComparisonMode.SqliteDefault, LogicOperator.And);

            var query = queryBuilder.BuildQuery("UnregisterAllHosts");

            // Execute
            var isUpdated = false;
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                var numberOfRowsAffected = 0;
                isUpdated = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out numberOfRowsAffected);
            }

            // Verify
            if (!isUpdated)
            {
                Context.Tracer.Debug($"Failed to unregister all hosts of Cluster ID: {clusterId}", this, "UnregisterAllHosts");

                throw new Exception("ALTERR_CONFIGREPOS_033|^|" + clusterId);
            }

            Context.Tracer.Debug($"All hosts from ClusterID: {clusterId} have been unregistered", this, "UnregisterAllHosts");
        }

        /// <summary>
        /// Map data for cluster insert/update 
        /// </summary>
        /// <param name="cluster">api cluster details</param>
        /// <returns>Mapped data</returns>
        private static Dictionary<string, object> MapClusterValues(HostClusterDei cluster)
        {
            // Produces the column-to-value map used for both insert and update. Ports are joined
            // with '|' using invariant culture, for example [80, 443] becomes "80|443", the format
            // Map splits; null ports stay null. The type is stored as its int value, and an empty
            // CredentialsId is stored as null rather than an empty string.
            var link = new Dictionary<string, object>
            {
                { Schema.Cluster.ClusterId.Name, cluster.Id },
                { Schema.Cluster.ClusterName.Name, cluster.ClusterName },
                { Schema.Cluster.ClusterAddress.Name, cluster.ClusterAddress },
                { Schema.Cluster.ClusterSsoAddress.Name, cluster.SsoAddress },
                { Schema.Cluster.ClusterPorts.Name, cluster.ClusterPorts != null ? string.Join("|", (cluster.ClusterPorts.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray())) : null },
                { Schema.Cluster.ClusterType.Name, (int) cluster.ClusterType },
                { Schema.Cluster.CredentialFk.Name, !string.IsNullOrEmpty(cluster.CredentialsId) ? cluster.CredentialsId : null },
                { Schema.Cluster.ClusterSsoCertificatePath.Name, cluster.SsoCertificatePath },
                { Schema.Cluster.ClusterSsoCertificatePrivateKeyPassword.Name, cluster.SsoCertificatePrivatePassword },
                { Schema.Cluster.ClusterSsoUseDefaultCertificate.Name, cluster.SsoUseDefaultCertificate},
            };

            return link;
        }

        /// <summary>
        /// Map the hosts of a host cluster
        /// </summary>
        /// <param name="record">Record</param>
        /// <param name="cluster">Host cluster</param>
        protected void MapHosts(IDataRecord record, HostCluster cluster)
        {
            // Hosts come from a separate hosts-repository query by cluster id, not from the
            // current record, so record is not read here.
            var repository = this.RepositoryProvider.GetRepository<IHosts>();
            // The cast requires GetByClusterId to return a List of Host; any other IEnumerable
            // implementation would throw InvalidCastException.
            cluster.Hosts = (List<Lannoto.Vmb.SharedContracts.Data.Config.Host>)repository.GetByClusterId(cluster.ID, false);
        }
        #endregion Methods

        /// <summary>
        /// Assigned only in the constructor after the null check, so no method sees it null.
        /// </summary>
        private readonly IDatabase database;
    }
}
