/*
 * Reads and writes backup location rows in an SQLite-backed configuration store. Each row becomes
 * a Local, Network, Server, Cloud or S3 object, picked by its stored location type. Every query is
 * built through the database's IQueryBuilder and run on a command from the shared Context. Reads
 * fill the common fields with Map and then call a type-specific Map method, which decrypts the
 * joined credential columns through the IProtectedDatas repository. Create, Update and Delete
 * first create, update or delete the linked credential through the ICredentials repository, and
 * only then touch the backup location row itself.
 */
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Common.Tracing.Sources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Store.Contracts;
using BackupLocationParentHost = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationParentHost;
using Schema = Lannoto.Providers.Config.Helpers.Schema;
using BackupLocation = Lannoto.Providers.Config.Helpers.Schema.BackupLocation;
using Credential = Lannoto.Providers.Config.Helpers.Schema.Credential;
using Host = Lannoto.Providers.Config.Helpers.Schema.Host;
using RetentionPolicy = Lannoto.Providers.Config.Helpers.Schema.RetentionPolicy;
using BackupLocationPool = Lannoto.Providers.Config.Helpers.Schema.BackupLocationPool;
using VirtualMachineOffsiteLocationPool = Lannoto.Providers.Config.Helpers.Schema.VirtualMachineOffsiteLocationPool;
using ImmutableBackupLocationAtRisk = Lannoto.Contracts.Data.Config.ImmutableBackupLocationAtRisk;
using System.Data.SQLite;
using System.Text.RegularExpressions;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Repository for the backup location table. Every public operation builds one query with a
    /// fresh query builder and runs it on its own command from Context. Credential, host and
    /// protected-data handling is handed to other repositories obtained from RepositoryProvider.
    /// </summary>
    public class BackupLocations : Repository<Vmb.SharedContracts.Data.Config.BackupLocation>, IBackupLocations, IBackupLocationsRead
    {
        /// <summary>
        /// Supplies the query builders and the ParseDataRowMember conversions. It is set only in
        /// the constructor and is never null afterwards.
        /// </summary>
        private readonly IDatabase database;

        /// <summary>
        /// The context and repository provider go to the base Repository, which exposes them as
        /// Context and RepositoryProvider. Those are used here for commands, tracing and sibling
        /// repositories.
        /// </summary>
        public BackupLocations(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(context, repositoryProvider)
        {
            // Only the database argument is checked here, so a null database fails at construction
            // rather than at the first query.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            this.database = database;
        }


        /// <summary>
        /// Fills the fields shared by every location type from one joined row. Each read path calls
        /// this before the type-specific Map method. The type-specific method may overwrite fields
        /// set here, as MapImmutable does with IsImmutable for Cloud and S3.
        /// </summary>
        protected override void Map(IDataRecord record, Vmb.SharedContracts.Data.Config.BackupLocation backupLocation)
        {
            backupLocation.ID = database.ParseDataRowMember<string>(record[BackupLocation.BackupLocationId.Name]);
            backupLocation.Description = database.ParseDataRowMember<string>(record[BackupLocation.Description.Name]);
            backupLocation.BackupLocationPoolId = database.ParseDataRowMember<string>(record[BackupLocation.BackupLocationPoolFk.Name]);
            backupLocation.Priority = database.ParseDataRowMember<int>(record[BackupLocation.Priority.Name]);
            backupLocation.CredentialFk = database.ParseDataRowMember<string>(record[BackupLocation.CredentialFk.Name]);
            // IsImmutable is read first because it decides whether the retention column is
            // consulted at all.
            backupLocation.IsImmutable = database.ParseDataRowMember<bool>(record[BackupLocation.IsImmutable.Name]);
            if (backupLocation.IsImmutable)
            {
                // The retention days come from the left-joined retention policy table, not from
                // the backup location table. The value is read as int? because a row may have no
                // matching policy. Non-immutable locations keep the default value of
                // ImmutableRetentionDays.
                backupLocation.ImmutableRetentionDays = database.ParseDataRowMember<int?>(record[RetentionPolicy.RetentionDays.Name]);
            }
        }

        /// <summary>
        /// Loads one backup location by ID and returns it as its concrete subtype. The query uses
        /// the same two left joins as the list methods, so the credential and retention columns are
        /// present for Map. It returns on the first row read.
        /// </summary>
        public Vmb.SharedContracts.Data.Config.BackupLocation Get(string backupLocationId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTables(BackupLocation.TableName);
            // The credential join lets the Map methods read the username, password, domain and
            // credential ID from the same row. A location without a credential still yields a row,
            // with empty credential columns, because this is a left join.
            queryBuilder.AddJoin(Contracts.Data.Database.Enums.JoinType.LeftJoin, Credential.TableName, Credential.CredentialId.Name, Contracts.Data.Database.Enums.Comparison.Equals, BackupLocation.TableName, BackupLocation.CredentialFk.Name, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault);
            // The retention policy join provides RetentionDays for immutable locations in Map. As
            // a left join, it does not drop locations that have no policy.
            queryBuilder.AddJoin(Contracts.Data.Database.Enums.JoinType.LeftJoin, Schema.RetentionPolicy.TableName, Schema.RetentionPolicy.Id.Name, Contracts.Data.Database.Enums.Comparison.Equals, BackupLocation.TableName, BackupLocation.RetentionPolicyId.Name, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault);
            queryBuilder.AddWhere(BackupLocation.BackupLocationId.Name, Contracts.Data.Database.Enums.Comparison.Equals, backupLocationId);
            string query = queryBuilder.BuildQuery("Get");

            using(IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using(IDataReader reader = command.ExecuteReader())
                {
                    // Only the first row matters, because every case of the switch either returns
                    // or throws inside the loop.
                    while (reader.Read())
                    {
                        // The stored type selects the subtype. MapBackupLocationValues writes this
                        // column as the enum name (for example "Cloud"), and the value is parsed
                        // back here.
                        Vmb.SharedContracts.Data.Config.LocationType locationType = database.ParseDataRowMember<Vmb.SharedContracts.Data.Config.LocationType>(reader[BackupLocation.LocationType.Name], true);

                        switch (locationType)
                        {
                            // Local locations need one extra query after mapping to resolve the
                            // host they are connected to.
                            case Vmb.SharedContracts.Data.Config.LocationType.Local:
                                LocalBackupLocation localBackupLocation = new LocalBackupLocation();
                                Map(reader, localBackupLocation);
                                MapLocal(reader, localBackupLocation);
                                // The host foreign key is read from this row before
                                // GetConnectedToHostDetails opens its own command. An empty key
                                // yields a null ConnectedToHost.
                                string connectedToHostFk = database.ParseDataRowMember<string>(reader[BackupLocation.ConnectedToHostFk.Name]);
                                localBackupLocation.ConnectedToHost = GetConnectedToHostDetails(connectedToHostFk, localBackupLocation);
                                return localBackupLocation;
                            case Vmb.SharedContracts.Data.Config.LocationType.Network:
                                NetworkBackupLocation networkBackupLocation = new NetworkBackupLocation();
                                Map(reader, networkBackupLocation);
                                MapNetwork(reader, networkBackupLocation);
                                return networkBackupLocation;
                            case Vmb.SharedContracts.Data.Config.LocationType.Server:
                                ServerBackupLocation serverBackupLocation = new ServerBackupLocation();
                                Map(reader, serverBackupLocation);
                                MapServer(reader, serverBackupLocation);
                                return serverBackupLocation;
                            case Vmb.SharedContracts.Data.Config.LocationType.Cloud:
                                CloudBackupLocation cloudBackupLocation = new CloudBackupLocation();
                                Map(reader, cloudBackupLocation);
                                MapCloud(reader, cloudBackupLocation);
                                return cloudBackupLocation;
                            case Vmb.SharedContracts.Data.Config.LocationType.S3:
                                S3BackupLocation s3BackupLocation = new S3BackupLocation();
                                Map(reader, s3BackupLocation);
                                MapS3(reader, s3BackupLocation);
                                return s3BackupLocation;
                            // A location type that parses but has no case here stops the read with
                            // a coded exception, instead of returning a half-filled base object.
                            default:
                                throw new Exception("ALTERR_CONFIGREPOS_015");
                        }
                    }
                }
            }
            
            // Reached only when the query returns no rows, so an unknown ID throws rather than
            // returning null. Delete depends on this, because it calls Get first.
            throw new Exception("ALTERR_CONFIGREPOS_016");
        }
        
        /// <summary>
        /// Returns every backup location, built the same way as the single-item Get but collected
        /// into a list. An empty table returns an empty list. A single row with an unhandled type
        /// aborts the whole call with ALTERR_CONFIGREPOS_017.
        /// </summary>
        public IEnumerable<Vmb.SharedContracts.Data.Config.BackupLocation> Get()
        {
            List<Vmb.SharedContracts.Data.Config.BackupLocation> backupLocations = new List<Vmb.SharedContracts.Data.Config.BackupLocation>();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            queryBuilder.AddJoin(Contracts.Data.Database.Enums.JoinType.LeftJoin, Credential.TableName, Credential.CredentialId.Name, Contracts.Data.Database.Enums.Comparison.Equals, BackupLocation.TableName, BackupLocation.CredentialFk.Name, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault);
            queryBuilder.AddJoin(Contracts.Data.Database.Enums.JoinType.LeftJoin, Schema.RetentionPolicy.TableName, Schema.RetentionPolicy.Id.Name, Contracts.Data.Database.Enums.Comparison.Equals, BackupLocation.TableName, BackupLocation.RetentionPolicyId.Name, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault);
            string query = queryBuilder.BuildQuery("Get");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Vmb.SharedContracts.Data.Config.LocationType locationType = database.ParseDataRowMember<Vmb.SharedContracts.Data.Config.LocationType>(reader[BackupLocation.LocationType.Name], true);

                        switch (locationType)
                        {
                            // Each Local row triggers a separate host query through
                            // GetConnectedToHostDetails. N local rows therefore cost N additional
                            // queries while this reader is still open.
                            case Vmb.SharedContracts.Data.Config.LocationType.Local:
                                LocalBackupLocation localBackupLocation = new LocalBackupLocation();
                                Map(reader, localBackupLocation);
                                MapLocal(reader, localBackupLocation);
                                string connectedToHostFk = database.ParseDataRowMember<string>(reader[BackupLocation.ConnectedToHostFk.Name]);
                                localBackupLocation.ConnectedToHost = GetConnectedToHostDetails(connectedToHostFk, localBackupLocation);
                                backupLocations.Add(localBackupLocation);
                                break;
                            case Vmb.SharedContracts.Data.Config.LocationType.Network:
                                NetworkBackupLocation networkBackupLocation = new NetworkBackupLocation();
                                Map(reader, networkBackupLocation);
                                MapNetwork(reader, networkBackupLocation);
                                backupLocations.Add(networkBackupLocation);
                                break;
                            case Vmb.SharedContracts.Data.Config.LocationType.Server:
                                ServerBackupLocation serverBackupLocation = new ServerBackupLocation();
                                Map(reader, serverBackupLocation);
                                MapServer(reader, serverBackupLocation);
                                backupLocations.Add(serverBackupLocation);
                                break;
                            case Vmb.SharedContracts.Data.Config.LocationType.Cloud:
                                CloudBackupLocation cloudBackupLocation = new CloudBackupLocation();
                                Map(reader, cloudBackupLocation);
                                MapCloud(reader, cloudBackupLocation);
                                backupLocations.Add(cloudBackupLocation);
                                break;
                            case Vmb.SharedContracts.Data.Config.LocationType.S3:
                                S3BackupLocation s3BackupLocation = new S3BackupLocation();
                                Map(reader, s3BackupLocation);
                                MapS3(reader, s3BackupLocation);
                                backupLocations.Add(s3BackupLocation);
                                break;
                            default:
                                throw new Exception("ALTERR_CONFIGREPOS_017");
                        }
                    }
                }
            }

            // The list is filled eagerly while the reader is open, so callers get a materialised
            // collection that does not depend on the command.
            return backupLocations;
        }

        /// <summary>
        /// Returns the locations of one pool, ordered by Priority ascending, using the same
        /// per-type mapping as Get(). DeleteByPoolId relies on this method to find the credentials
        /// it must remove. An unknown pool ID gives an empty list.
        /// </summary>
        public IEnumerable<Vmb.SharedContracts.Data.Config.BackupLocation> GetByPoolId(string poolId)
        {
            List<Vmb.SharedContracts.Data.Config.BackupLocation> backupLocations = new List<Vmb.SharedContracts.Data.Config.BackupLocation>();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            queryBuilder.AddJoin(Contracts.Data.Database.Enums.JoinType.LeftJoin, Credential.TableName, Credential.CredentialId.Name, Contracts.Data.Database.Enums.Comparison.Equals, BackupLocation.TableName, BackupLocation.CredentialFk.Name, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault);
            queryBuilder.AddJoin(Contracts.Data.Database.Enums.JoinType.LeftJoin, Schema.RetentionPolicy.TableName, Schema.RetentionPolicy.Id.Name, Contracts.Data.Database.Enums.Comparison.Equals, BackupLocation.TableName, BackupLocation.RetentionPolicyId.Name, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault);
            queryBuilder.AddWhere(BackupLocation.BackupLocationPoolFk.Name, Contracts.Data.Database.Enums.Comparison.Equals, poolId);
            // Sorting by Priority puts the lowest number first. For example, priorities 3, 1 and 2
            // come back as 1, 2, 3.
            queryBuilder.AddOrderBy(BackupLocation.Priority.Name, Contracts.Data.Database.Enums.Sorting.Ascending, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault);
            string query = queryBuilder.BuildQuery("GetByPoolId");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Vmb.SharedContracts.Data.Config.LocationType locationType = database.ParseDataRowMember<Vmb.SharedContracts.Data.Config.LocationType>(reader[BackupLocation.LocationType.Name], true);

                        switch (locationType)
                        {
                            case Vmb.SharedContracts.Data.Config.LocationType.Local:
                                LocalBackupLocation localBackupLocation = new LocalBackupLocation();
                                Map(reader, localBackupLocation);
                                MapLocal(reader, localBackupLocation);
                                string connectedToHostFk = database.ParseDataRowMember<string>(reader[BackupLocation.ConnectedToHostFk.Name]);
                                localBackupLocation.ConnectedToHost = GetConnectedToHostDetails(connectedToHostFk, localBackupLocation);
                                backupLocations.Add(localBackupLocation);
                                break;
                            case Vmb.SharedContracts.Data.Config.LocationType.Network:
                                NetworkBackupLocation networkBackupLocation = new NetworkBackupLocation();
                                Map(reader, networkBackupLocation);
                                MapNetwork(reader, networkBackupLocation);
                                backupLocations.Add(networkBackupLocation);
                                break;
                            case Vmb.SharedContracts.Data.Config.LocationType.Server:
                                ServerBackupLocation serverBackupLocation = new ServerBackupLocation();
                                Map(reader, serverBackupLocation);
                                MapServer(reader, serverBackupLocation);
                                backupLocations.Add(serverBackupLocation);
                                break;
                            case Vmb.SharedContracts.Data.Config.LocationType.Cloud:
                                CloudBackupLocation cloudBackupLocation = new CloudBackupLocation();
                                Map(reader, cloudBackupLocation);
                                MapCloud(reader, cloudBackupLocation);
                                backupLocations.Add(cloudBackupLocation);
                                break;
                            case Vmb.SharedContracts.Data.Config.LocationType.S3:
                                S3BackupLocation s3BackupLocation = new S3BackupLocation();
                                Map(reader, s3BackupLocation);
                                MapS3(reader, s3BackupLocation);
                                backupLocations.Add(s3BackupLocation);
                                break;
                            default:
                                // An unhandled location type aborts the whole listing with this
                                // code. Rows read before it are discarded with the local list.
                                throw new Exception("ALTERR_CONFIGREPOS_018");
                        }
                    }
                }
            }

            return backupLocations;
        }

        /// <summary>
        /// Despite its parameter name, this checks a pool: it returns true when at least one
        /// location in that pool has a non-null connected-host key. Only the host key column is
        /// selected, because just the existence of a row matters.
        /// </summary>
        public bool IsConnectedToHost(string poolId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            queryBuilder.SelectColumn(BackupLocation.ConnectedToHostFk.Name);
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            queryBuilder.AddWhere(BackupLocation.BackupLocationPoolFk.Name, Contracts.Data.Database.Enums.Comparison.Equals, poolId);
            // The null passed here is the comparison value, asking the query builder to exclude
            // rows whose connected-host key is null.
            queryBuilder.AddWhere(BackupLocation.ConnectedToHostFk.Name, Contracts.Data.Database.Enums.Comparison.NotEquals, null);
            string query = queryBuilder.BuildQuery("IsConnectedToHost");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using(IDataReader reader = command.ExecuteReader())
                {
                    // Returns at the first row. The loop body never runs twice, and an empty
                    // result falls through to false.
                    while (reader.Read())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the Local locations whose SharedAsPath matches the given path under a LIKE
        /// comparison. Only the credential table is joined, because local locations are written
        /// with IsImmutable false and so Map never reads the retention column for them.
        /// </summary>
        public IEnumerable<LocalBackupLocation> GetBySharedPath(string sharedPath)
        {
            List<LocalBackupLocation> backupLocations = new List<LocalBackupLocation>();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            queryBuilder.AddJoin(Contracts.Data.Database.Enums.JoinType.LeftJoin, Credential.TableName, Credential.CredentialId.Name, Contracts.Data.Database.Enums.Comparison.Equals, BackupLocation.TableName, BackupLocation.CredentialFk.Name, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault);
            queryBuilder.AddWhere(BackupLocation.SharedAsPath.Name, Contracts.Data.Database.Enums.Comparison.Like, sharedPath, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault);
            // The type filter compares against the enum name as text, matching how
            // MapBackupLocationValues stores LocationType with Enum.GetName.
            queryBuilder.AddWhere(BackupLocation.LocationType.Name, Contracts.Data.Database.Enums.Comparison.Equals, LocationType.Local.ToString());
            string query = queryBuilder.BuildQuery("GetBySharedPath");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using(IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Every row is mapped as Local without a type switch, which holds only
                        // because of the LocationType filter above.
                        LocalBackupLocation localBackupLocation = new LocalBackupLocation();
                        Map(reader, localBackupLocation);
                        MapLocal(reader, localBackupLocation);
                        string connectedToHostFk = database.ParseDataRowMember<string>(reader[BackupLocation.ConnectedToHostFk.Name]);
                        localBackupLocation.ConnectedToHost = GetConnectedToHostDetails(connectedToHostFk, localBackupLocation);
                        backupLocations.Add(localBackupLocation);
                    }
                }
            }

            return backupLocations;
        }

        /// <summary>
        /// For a list of VMs, finds the immutable backup locations those VMs use through their
        /// offsite location pools. The result is one entry per location, listing every affected VM.
        /// A null list throws from the LINQ Select before any query runs.
        /// </summary>
        public List<ImmutableBackupLocationAtRisk> GetImmutableBackupLocationsAtRisk(List<Contracts.Data.HostManagement.VirtualMachineSummaryImmutableAtRisk> vmsAtRisk)
        {
            List<ImmutableBackupLocationAtRisk> backupLocationsAtRisk = new List<ImmutableBackupLocationAtRisk>();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            // Only the columns needed for the result are selected. Columns for other location
            // types are not read here, so this reader cannot be passed to the Map methods.
            queryBuilder.SelectColumns(
                BackupLocation.BackupLocationId.Name,
                BackupLocation.LocationType.Name,
                BackupLocation.VolumeName.Name,
                RetentionPolicy.RetentionDays.Name,
                VirtualMachineOffsiteLocationPool.VirtualMachineFk.Name);
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            // The retention policy join supplies RetentionDays, which becomes
            // ImmutableRetentionDays on each result.
            queryBuilder.AddJoin(Contracts.Data.Database.Enums.JoinType.LeftJoin, RetentionPolicy.TableName, RetentionPolicy.Id.Name, Contracts.Data.Database.Enums.Comparison.Equals, BackupLocation.TableName, BackupLocation.RetentionPolicyId.Name, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault);
            // The pool join chain links each location to the VMs through the table that assigns
            // VMs to offsite location pools. One location row can produce one result row per
            // assigned VM.
            queryBuilder.AddJoin(Contracts.Data.Database.Enums.JoinType.LeftJoin, BackupLocationPool.TableName, BackupLocationPool.BackupLocationPoolId.Name, Contracts.Data.Database.Enums.Comparison.Equals, BackupLocation.TableName, BackupLocation.BackupLocationPoolFk.Name, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault);
            queryBuilder.AddJoin(Contracts.Data.Database.Enums.JoinType.LeftJoin, VirtualMachineOffsiteLocationPool.TableName, VirtualMachineOffsiteLocationPool.BackupLocationPoolFk.Name,
                Contracts.Data.Database.Enums.Comparison.Equals, BackupLocationPool.TableName, BackupLocationPool.BackupLocationPoolId.Name, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault);

            // Builds the IN list as single-quoted literals joined with commas, with embedded
            // quotes doubled. For example, IDs a1 and o'x become 'a1','o''x'. A null VM ID becomes
            // ''. An empty input list yields an empty string.
            string vmIds = string.Join(",", vmsAtRisk.Select(s => "'" + (s.VirtualMachineId ?? string.Empty).Replace("'", "''") + "'" ));
            // FullName is used here, unlike Name elsewhere, presumably so the builder can tell the
            // VM foreign key apart in a query that joins four tables. The IN comparison receives
            // the prepared literal list from the line above.
            queryBuilder.AddWhere(VirtualMachineOffsiteLocationPool.VirtualMachineFk.FullName, Contracts.Data.Database.Enums.Comparison.In, vmIds);
            // Only locations flagged immutable are returned, even when a listed VM uses other
            // locations in the same pool.
            queryBuilder.AddWhere(BackupLocation.IsImmutable.FullName, Contracts.Data.Database.Enums.Comparison.Equals, true);
            string query = queryBuilder.BuildQuery("GetImmutableBackupLocationsAtRisk");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each row yields a single-VM entry. RetentionDays is read as a
                        // non-nullable int here, unlike the int? used in Map.
                        ImmutableBackupLocationAtRisk immutableBackupLocation = new ImmutableBackupLocationAtRisk
                        {
                            BackupLocationId = database.ParseDataRowMember<string>(reader[BackupLocation.BackupLocationId.Name]),
                            ImmutableRetentionDays = database.ParseDataRowMember<int>(reader[RetentionPolicy.RetentionDays.Name]),
                            VmIdsAtRisk = new List<string> { database.ParseDataRowMember<string>(reader[VirtualMachineOffsiteLocationPool.VirtualMachineFk.Name]) }
                        };

                        Vmb.SharedContracts.Data.Config.LocationType locationType = database.ParseDataRowMember<Vmb.SharedContracts.Data.Config.LocationType>(reader[BackupLocation.LocationType.Name], true);
                        // Only Cloud and S3 locations are accepted. Their bucket or container name
                        // is stored in the VolumeName column. A row of any other type throws
                        // ALTERR_CONFIGREPOS_026 and abandons the whole result.
                        if (locationType == Vmb.SharedContracts.Data.Config.LocationType.Cloud || locationType == Vmb.SharedContracts.Data.Config.LocationType.S3)
                        {
                            immutableBackupLocation.BucketName = database.ParseDataRowMember<string>(reader[BackupLocation.VolumeName.Name]);
                            backupLocationsAtRisk.Add(immutableBackupLocation);
                        }
                        else
                            throw new Exception("ALTERR_CONFIGREPOS_026");
                    }
                }
            }

            // Group by backup location and aggregate all VMs at risk under that backup location
            return backupLocationsAtRisk
                .GroupBy(c => c.BackupLocationId)
                .Select(backupLocationGroup =>
                {
                    // The bucket name and retention days come from the first row of the group,
                    // because they belong to the location and repeat on each of its rows. For
                    // example, rows (L1, vmA), (L1, vmB) and (L2, vmA) become L1 with [vmA, vmB]
                    // and L2 with [vmA].
                    var backupLocation = backupLocationGroup.First();
                    return new ImmutableBackupLocationAtRisk
                    {
                        BucketName = backupLocation.BucketName,
                        BackupLocationId = backupLocationGroup.Key,
                        ImmutableRetentionDays = backupLocation.ImmutableRetentionDays,
                        VmIdsAtRisk = backupLocationGroup
                            .SelectMany(vm => vm.VmIdsAtRisk)
                            .ToList()
                    };

                })
            .ToList();
        }

        // Map methods follow

        private void MapHost(IDataRecord record, Vmb.SharedContracts.Data.Config.Host host)
        {
            // Copies the host columns of the row into the given Host. The order matters:
            // MapAuthenticationToken runs after this and may replace the token set here with its
            // decrypted form.
            host.ID = database.ParseDataRowMember<string>(record[Host.HostId.Name]);
            host.HostName = database.ParseDataRowMember<string>(record[Host.HostName.Name]);
            // HostType is parsed by name, ignoring case. A null or unrecognised value makes
            // Enum.Parse throw, which ends the whole location read.
            host.HostType = (HostType)Enum.Parse(typeof(HostType), database.ParseDataRowMember<string>(record[Host.HostType.Name]), true);
            host.HostLabel = database.ParseDataRowMember<string>(record[Host.HostLabel.Name]);
            host.HostAddress = database.ParseDataRowMember<string>(record[Host.HostAddress.Name]);
            // Ports are stored as one string separated by pipes. For example, "443|902" becomes
            // the list [443, 902]. An empty or null column gives a null list. A non-numeric part
            // makes Convert.ToInt32 throw FormatException.
            host.HostPorts = !string.IsNullOrEmpty(database.ParseDataRowMember<string>(record[Host.HostPorts.Name])) ? database.ParseDataRowMember<string>(record[Host.HostPorts.Name]).Split('|').ToList().ConvertAll<int>(Convert.ToInt32) : null;
            host.SsoAddress = database.ParseDataRowMember<string>(record[Host.HostSsoAddress.Name]);
            host.UseManagementServerConnection = database.ParseDataRowMember<bool>(record[Host.UseManagementServerConnection.Name]);
            // The flag is stored as an integer. Convert.ToBoolean turns 0 into false and any other
            // value into true.
            host.AutoBackupAllVms = Convert.ToBoolean(database.ParseDataRowMember<int>(record[Host.AutoBackupAllVms.Name]));
            // This is the raw column value. MapAuthenticationToken later replaces it when the
            // column decrypts to a non-empty token.
            host.AuthenticationToken = database.ParseDataRowMember<string>(record[Host.AuthenticationToken.Name]);
            host.EncryptionKeyOverride = database.ParseDataRowMember<string>(record[Host.EncryptionKeyOverride.Name]);
            host.ManagedByBackupAgentId = database.ParseDataRowMember<string>(record[Host.ManagedByBackupAgentFk.Name]);

            // Management server connection details come from the hosts repository. That repository
            // is given the partly filled host, so every column mapped above must be set before
            // this call.
            RepositoryProvider.GetRepository<Contracts.Interfaces.Config.Repositories.IHosts>().SetManagementServerConnectionDetailsForHost(host);
        }

        /// <summary>
        /// Builds a username/password credential for the host from the joined credential columns.
        /// The stored password is decrypted through the protected-data repository, and an empty
        /// stored value stays an empty string.
        /// </summary>
        private void MapHostUserAccountCredentials(IDataRecord record, Vmb.SharedContracts.Data.Config.Host host)
        {
            IProtectedDatas protectedCredentialsRepo = RepositoryProvider.GetRepository<IProtectedDatas>();
            string clearPassword = "";
            string encryptedPassword = database.ParseDataRowMember<string>(record[Credential.Password.Name]);
            if (!string.IsNullOrEmpty(encryptedPassword))
            {
                clearPassword = protectedCredentialsRepo.GetValue(encryptedPassword).Value;
            }

            host.Credentials = new UserAccountCredential(
                database.ParseDataRowMember<string>(record[Credential.CredentialId.Name]),
                database.ParseDataRowMember<string>(record[Credential.Username.Name]),
                clearPassword);
        }

        /// <summary>
        /// Same as the user account variant, but it also reads the Domain column and produces a
        /// NetworkCredential.
        /// </summary>
        private void MapHostNetworkCredential(IDataRecord record, Vmb.SharedContracts.Data.Config.Host host)
        {
            IProtectedDatas protectedCredentialsRepo = RepositoryProvider.GetRepository<IProtectedDatas>();
            string clearPassword = "";
            string encryptedPassword = database.ParseDataRowMember<string>(record[Credential.Password.Name]);
            if (!string.IsNullOrEmpty(encryptedPassword))
            {
                clearPassword = protectedCredentialsRepo.GetValue(encryptedPassword).Value;
            }

            host.Credentials = new NetworkCredential(
                database.ParseDataRowMember<string>(record[Credential.CredentialId.Name]),
                database.ParseDataRowMember<string>(record[Credential.Username.Name]),
                clearPassword,
                database.ParseDataRowMember<string>(record[Credential.Domain.Name]));
        }

        /// <summary>
        /// Replaces the host's authentication token with its decrypted value. If the stored token
        /// is empty, or decrypts to an empty string, the value that MapHost copied from the column
        /// is kept.
        /// </summary>
        private void MapAuthenticationToken(IDataRecord record, Vmb.SharedContracts.Data.Config.Host host)
        {
            string encryptedToken = database.ParseDataRowMember<string>(record[Host.AuthenticationToken.Name]);
            IProtectedDatas protectedCredentialsRepo = RepositoryProvider.GetRepository<IProtectedDatas>();
            if (!string.IsNullOrEmpty(encryptedToken))
            {
                var clearToken = protectedCredentialsRepo.GetValue(encryptedToken).Value;
                if (!string.IsNullOrEmpty(clearToken))
                {
                    host.AuthenticationToken = clearToken;
                }
            }
        }

        /// <summary>
        /// Loads the host a local backup location is connected to, with its decrypted token and
        /// credential, and returns it as a BackupLocationParentHost copy. An empty host ID returns
        /// null without querying. The localBackupLocation argument is not read.
        /// </summary>
        private BackupLocationParentHost GetConnectedToHostDetails(string hostId, LocalBackupLocation localBackupLocation)
        {
            if (string.IsNullOrEmpty(hostId))
            {
                return null;
            }

            // The host is created before the query. If no row matches the ID, this empty Host is
            // still copied and returned, so the result is not null.
            Vmb.SharedContracts.Data.Config.Host host = new Vmb.SharedContracts.Data.Config.Host();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Host.TableName);
            queryBuilder.AddJoin(Contracts.Data.Database.Enums.JoinType.LeftJoin, Credential.TableName, Credential.CredentialId.Name, Contracts.Data.Database.Enums.Comparison.Equals, Host.TableName, Host.CredentialFk.Name, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault);
            queryBuilder.AddWhere(Host.HostId.Name, Contracts.Data.Database.Enums.Comparison.Equals, hostId);
            string query = queryBuilder.BuildQuery("GetConnectedToHostDetails");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    // Should several rows match, each is mapped onto the same Host, and the values
                    // from the last row win.
                    while (reader.Read())
                    {
                        MapHost(reader, host);
                        MapAuthenticationToken(reader, host);
                        // The credential type comes from the left-joined credential table. A host
                        // without a credential leaves the column empty, and Credentials stays
                        // unset.
                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Credential.Type.Name])))
                        {
                            // The type is parsed by name, ignoring case. Parsed types other than
                            // UserAccount and Network fall through the switch, and no credential
                            // is mapped.
                            switch ((CredentialTypes)Enum.Parse(typeof(CredentialTypes), database.ParseDataRowMember<string>(reader[Credential.Type.Name]), true))
                            {
                                case CredentialTypes.UserAccount:
                                    MapHostUserAccountCredentials(reader, host);
                                    break;
                                case CredentialTypes.Network:
                                    MapHostNetworkCredential(reader, host);
                                    break;
                            }
                        }
                    }
                }
            }
            
            return Vmb.SharedContracts.Data.Config.Host.CopyAsBackupLocationParentHost(host);
        }

        /// <summary>
        /// Inserts a backup location and returns its new ID. First, for the concrete subtype, it
        /// creates the linked credential if one is supplied and not already stored. Any ID already
        /// on the object is replaced by a new GUID, so this cannot be used to re-insert a location
        /// under a known ID.
        /// </summary>
        public string Create(Vmb.SharedContracts.Data.Config.BackupLocation backupLocation)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            bool success;

            // Create Credential if needed
            ICredentials credentialRepository = RepositoryProvider.GetRepository<ICredentials>();
            // The switch is on the declared LocationType, and each case checks the runtime subtype
            // too. An object whose type and class disagree skips credential handling.
            // MapBackupLocationValues would still cast it later and fail.
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    Context.Tracer.Debug("Backup location to be created is a Local Backup Location", this);

                    if (backupLocation is LocalBackupLocation localBackupLocation)
                    {
                        // Local locations keep their credential in SharedAsCredentials, not
                        // Credential. A null SharedAsCredentials is skipped here, but
                        // MapBackupLocationValues later reads its ID and would throw.
                        if (localBackupLocation.SharedAsCredentials != null && !string.IsNullOrEmpty(localBackupLocation.SharedAsCredentials.ToString()))
                        {
                            if (string.IsNullOrEmpty(localBackupLocation.SharedAsCredentials.ID))
                            {
                                // A credential without an ID gets a new GUID before it is stored.
                                // The location row then references this ID through CredentialFk.
                                localBackupLocation.SharedAsCredentials.ID = Guid.NewGuid().ToString();
                            }

                            // The existence check lets several locations share one credential:
                            // only the first Create stores it, and later ones just reference its
                            // ID.
                            if (!credentialRepository.Exists(localBackupLocation.SharedAsCredentials.ID))
                            {
                                credentialRepository.Create(localBackupLocation.SharedAsCredentials);
                            }
                        }
                    }
                    break;
                case LocationType.Network:
                    Context.Tracer.Debug("Backup location to be created is a Network Backup Location", this);

                    if (backupLocation is NetworkBackupLocation networkBackupLocation)
                    {
                        if (networkBackupLocation.Credential != null && !string.IsNullOrEmpty(networkBackupLocation.Credential.ToString()))
                        {
                            if (string.IsNullOrEmpty(networkBackupLocation.Credential.ID))
                            {
                                networkBackupLocation.Credential.ID = Guid.NewGuid().ToString();
                            }

                            if (!credentialRepository.Exists(networkBackupLocation.Credential.ID))
                            {
                                credentialRepository.Create(networkBackupLocation.Credential);
                            }
                        }
                    }
                    break;
                case LocationType.Server:
                    Context.Tracer.Debug("Backup location to be created is a Server Backup Location", this);

                    if (backupLocation is ServerBackupLocation serverBackupLocation)
                    {
                        if (serverBackupLocation.Credential != null && !string.IsNullOrEmpty(serverBackupLocation.Credential.ToString()))
                        {
                            if (string.IsNullOrEmpty(serverBackupLocation.Credential.ID))
                            {
                                serverBackupLocation.Credential.ID = Guid.NewGuid().ToString();
                            }

                            if (!credentialRepository.Exists(serverBackupLocation.Credential.ID))
                            {
                                credentialRepository.Create(serverBackupLocation.Credential);
                            }
                        }
                    }
                    break;
                case LocationType.Cloud:
                    Context.Tracer.Debug("Backup location to be created is a Cloud Backup Location", this);

                    if (backupLocation is CloudBackupLocation cloudBackupLocation)
                    {
                        if (cloudBackupLocation.Credential != null && !string.IsNullOrEmpty(cloudBackupLocation.Credential.ToString()))
                        {
                            if (string.IsNullOrEmpty(cloudBackupLocation.Credential.ID))
                            {
                                cloudBackupLocation.Credential.ID = Guid.NewGuid().ToString();
                            }

                            if (!credentialRepository.Exists(cloudBackupLocation.Credential.ID))
                            {
                                credentialRepository.Create(cloudBackupLocation.Credential);
                            }
                        }
                    }
                    break;
                case LocationType.S3:
                    Context.Tracer.Debug("Backup location to be created is a S3 Backup Location", this);

                    if (backupLocation is S3BackupLocation s3BackupLocation)
                    {
                        if (s3BackupLocation.Credential != null && !string.IsNullOrEmpty(s3BackupLocation.Credential.ToString()))
                        {
                            if (string.IsNullOrEmpty(s3BackupLocation.Credential.ID))
                            {
                                s3BackupLocation.Credential.ID = Guid.NewGuid().ToString();
                            }

                            if (!credentialRepository.Exists(s3BackupLocation.Credential.ID))
                            {
                                credentialRepository.Create(s3BackupLocation.Credential);
                            }
                        }
                    }
                    break;
            }

            // Generate Backup Location ID
            backupLocation.ID = Guid.NewGuid().ToString();

            // Create the Backup Location
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            // The insert runs after credential creation, so the CredentialFk written by
            // MapBackupLocationValues points at a stored credential. If the insert throws, the
            // credentials created above stay in place.
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Insert;
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            queryBuilder.Inserts = MapBackupLocationValues(backupLocation);
            string query = queryBuilder.BuildQuery("Create");

            using(IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                // success is true whenever ExecuteNonQuery returns, because its integer result
                // always parses back as an int. A failing insert surfaces as an exception from
                // ExecuteNonQuery instead.
                success = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int _);
            }
            

            if (!success)
            {
                Context.Tracer.Debug("Backup location could not be created - Command failed", this);
                // The same ALTERR code style as the read methods, with no ID appended.
                throw new Exception("ALTERR_CONFIGREPOS_019");
            }

            Context.Tracer.Debug($"Backup location ID {backupLocation.ID} has been created", this);

            return backupLocation.ID;
        }

        /// <summary>
        /// Counts the rows of the backup location pool table, not of the backup location table. It
        /// returns true when at least one pool row exists.
        /// </summary>
        public bool HasBackupLocations()
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            queryBuilder.SelectCount();
            queryBuilder.SelectFromTable(BackupLocationPool.TableName);
            string query = queryBuilder.BuildQuery("HasBackupLocations");

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                // ExecuteScalar returns the single count value. Convert.ToInt32 turns it into an
                // int for the comparison with zero.
                int value = Convert.ToInt32(command.ExecuteScalar());
                return value > 0;
            }
        }

        /// <summary>
        /// Creates each location in order and returns their new IDs in the same order. ToList
        /// forces every Create to run now, not lazily when the caller enumerates. An exception
        /// stops at that item, and earlier items stay created.
        /// </summary>
        public IEnumerable<string> Create(IEnumerable<Vmb.SharedContracts.Data.Config.BackupLocation> backupLocations)
        {
            return backupLocations.Select(Create).ToList();
        }

        /// <summary>
        /// Rewrites all columns of an existing location by ID and updates its credential first.
        /// Unless allowPoolId is true, a location that carries a pool ID is rejected before
        /// anything is written. Pool membership is otherwise changed through
        /// AssignPoolToBackupLocation and UnassignPoolFromBackupLocation.
        /// </summary>
        public void Update(Vmb.SharedContracts.Data.Config.BackupLocation backupLocation, bool allowPoolId = false)
        {
            if (!allowPoolId)
            {
                // An empty string counts as no pool, matching the empty value that
                // UnassignPoolFromBackupLocation writes.
                if (!string.IsNullOrEmpty(backupLocation.BackupLocationPoolId))
                {
                    throw new Exception("ALTERR_CONFIGREPOS_020");
                }
            }

            string methodName = MethodBase.GetCurrentMethod().Name;

            bool success;

            // Update Credential if needed
            ICredentials credentialRepository = RepositoryProvider.GetRepository<ICredentials>();
            // Local and Server create a credential when its ID is empty and update it otherwise.
            // Network, Cloud and S3 pass their credential straight to Update, whatever its ID.
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    Context.Tracer.Debug("Backup location to be updated is a Local Backup Location", this);

                    if (backupLocation is LocalBackupLocation localBackupLocation)
                    {
                        if (localBackupLocation.SharedAsCredentials != null && !string.IsNullOrEmpty(localBackupLocation.SharedAsCredentials.ToString()))
                        {
                            // A credential without an ID is new, so it is created with a new ID.
                            if (string.IsNullOrEmpty(localBackupLocation.SharedAsCredentials.ID))
                            {
                                // The new ID is assigned before Create, so the credential row and
                                // the location's CredentialFk get the same value.
                                localBackupLocation.SharedAsCredentials.ID = Guid.NewGuid().ToString();
                                credentialRepository.Create(localBackupLocation.SharedAsCredentials);
                            }
                            else
                            {
                                credentialRepository.Update(localBackupLocation.SharedAsCredentials);
                            }
                        }
                    }
                    break;
                case LocationType.Network:
                    Context.Tracer.Debug("Backup location to be updated is a Network Backup Location", this);

                    if (backupLocation is NetworkBackupLocation networkBackupLocation)
                    {
                        if (networkBackupLocation.Credential != null && !string.IsNullOrEmpty(networkBackupLocation.Credential.ToString()))
                        {
                            credentialRepository.Update(networkBackupLocation.Credential);
                        }
                    }
                    break;
                case LocationType.Server:
                    Context.Tracer.Debug("Backup location to be updated is a Server Backup Location", this);

                    if (backupLocation is ServerBackupLocation serverBackupLocation)
                    {
                        if (serverBackupLocation.Credential != null && !string.IsNullOrEmpty(serverBackupLocation.Credential.ToString()))
                        {
                            if (string.IsNullOrEmpty(serverBackupLocation.Credential.ID))
                            {
                                serverBackupLocation.Credential.ID = Guid.NewGuid().ToString();
                                credentialRepository.Create(serverBackupLocation.Credential);
                            }
                            else
                            {
                                credentialRepository.Update(serverBackupLocation.Credential);
                            }
                        }
                    }
                    break;
                case LocationType.Cloud:
                    Context.Tracer.Debug("Backup location to be updated is a Cloud Backup Location", this);

                    if (backupLocation is CloudBackupLocation cloudBackupLocation)
                    {
                        if (cloudBackupLocation.Credential != null && !string.IsNullOrEmpty(cloudBackupLocation.Credential.ToString()))
                        {
                            credentialRepository.Update(cloudBackupLocation.Credential);
                        }
                    }
                    break;
                case LocationType.S3:
                    Context.Tracer.Debug("Backup location to be updated is a S3 Backup Location", this);

                    if (backupLocation is S3BackupLocation s3BackupLocation)
                    {
                        if (s3BackupLocation.Credential != null && !string.IsNullOrEmpty(s3BackupLocation.Credential.ToString()))
                        {
                            credentialRepository.Update(s3BackupLocation.Credential);
                        }
                    }
                    break;
            }

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Update;
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            // MapBackupLocationValues also resets IsImmutable to false for types other than Cloud
            // and S3, and writes every type-specific column, so fields left unset on the object
            // overwrite stored values.
            queryBuilder.Updates = MapBackupLocationValues(backupLocation);
            queryBuilder.AddWhere(BackupLocation.BackupLocationId.Name, Contracts.Data.Database.Enums.Comparison.Equals, backupLocation.ID);
            string query = queryBuilder.BuildQuery("Update");

            using(IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                // As in Create, success is true whenever the command returns, including when no
                // row has the given ID.
                success = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int _);
            }
            

            if (!success)
            {
                Context.Tracer.Debug("Backup location could not be updated - Command failed", this);
                throw new Exception("ALTERR_CONFIGREPOS_021");
            }

            Context.Tracer.Debug($"Backup location ID {backupLocation.ID} has been updated", this);
        }

        /// <summary>
        /// Updates each location through the single-item Update with allowPoolId left false. A
        /// location carrying a pool ID throws ALTERR_CONFIGREPOS_020 and stops the loop, while
        /// earlier items stay updated.
        /// </summary>
        public void Update(IEnumerable<Vmb.SharedContracts.Data.Config.BackupLocation> backupLocations)
        {
            foreach (var backupLocation in backupLocations)
            {
                Update(backupLocation);
            }
        }

        /// <summary>
        /// Points one location's CredentialFk at the given credential ID without checking that the
        /// credential exists. The exception code has the location ID appended after "|^|".
        /// </summary>
        public void SetCredentials(string backupLocationId, string credentialId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Update;
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            // The update also writes BackupLocationId, but with the same value the WHERE clause
            // matches, so the key does not change.
            queryBuilder.Updates = MapCredentialValues(backupLocationId, credentialId);
            queryBuilder.AddWhere(BackupLocation.BackupLocationId.Name, Contracts.Data.Database.Enums.Comparison.Equals, backupLocationId);
            string query = queryBuilder.BuildQuery("SetCredentials");

            bool success;
            using(IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                success = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int _);
            }

            if (!success)
            {
                Context.Tracer.Debug($"Credential ID of Backup Location ID: {backupLocationId} could not be set to: {credentialId} - Command Failed", this);

                throw new Exception("ALTERR_CONFIGREPOS_022|^|" + backupLocationId);
            }

            Context.Tracer.Debug($"Credential ID of Backup Location ID: {backupLocationId} has been set to: {credentialId}", this);
        }

        /// <summary>
        /// Sets the pool foreign key of one location. This is the path for pool changes that Update
        /// refuses unless allowPoolId is true.
        /// </summary>
        public void AssignPoolToBackupLocation(string poolId, string backupLocationId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Update;
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            queryBuilder.Updates = MapPoolBackupLocationValues(poolId, backupLocationId);
            queryBuilder.AddWhere(BackupLocation.BackupLocationId.Name, Contracts.Data.Database.Enums.Comparison.Equals, backupLocationId);

            
            string query = queryBuilder.BuildQuery("AssignPoolToBackupLocation");

            bool success;
            using(IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                success = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int _);
            }
            

            if (!success)
            {
                Context.Tracer.Debug($"Pool ID of Backup Location ID: {backupLocationId} could not be set to: {poolId} - Command Failed", this);

                throw new Exception("ALTERR_CONFIGREPOS_023|^|" + backupLocationId);
            }

            Context.Tracer.Debug($"Pool ID of Backup Location ID: {backupLocationId} has been set to: {poolId}", this);
        }

        /// <summary>
        /// Stores the share path and share credential of a local location. The credential is
        /// created when it has no ID and updated otherwise, before the row is written.
        /// SharedAsCredentials must not be null, because its ID is read at once.
        /// </summary>
        public void SetSharingDetails(LocalBackupLocation localBackupLocation)
        {
            // Update or set Credentials
            ICredentials credentialRepository = RepositoryProvider.GetRepository<ICredentials>();
            if (string.IsNullOrEmpty(localBackupLocation.SharedAsCredentials.ID))
            {
                Context.Tracer.Debug("SharedAsCredentials are not set - Creating credentials", this);

                // The generated ID is then written into CredentialFk by
                // MapSharingBackupLocationValues, so the credential and the location reference
                // match.
                localBackupLocation.SharedAsCredentials.ID = Guid.NewGuid().ToString();
                credentialRepository.Create(localBackupLocation.SharedAsCredentials);
            }
            else
            {
                Context.Tracer.Debug("SharedAsCredentials are set - Update credentials", this);

                credentialRepository.Update(localBackupLocation.SharedAsCredentials);
            }

            // Update Location paths and credentials
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Update;
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            // Only the share path and credential key are written, together with the unchanged
            // location ID. Other columns are left as stored.
            queryBuilder.Updates = MapSharingBackupLocationValues(localBackupLocation.ID, localBackupLocation.SharedAsPath, localBackupLocation.SharedAsCredentials.ID);
            queryBuilder.AddWhere(BackupLocation.BackupLocationId.Name, Contracts.Data.Database.Enums.Comparison.Equals, localBackupLocation.ID);
            string query = queryBuilder.BuildQuery("SetSharingDetails");

            bool success;
            using(IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                success = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int _);
            }
            

            if (!success)
            {
                Context.Tracer.Debug($"Sharing details for local backup location ID: {localBackupLocation.ID} could not be set - Command Failed", this);

                throw new Exception("ALTERR_CONFIGREPOS_024|^|" + localBackupLocation.ID);
            }

            Context.Tracer.Debug($"Sharing details for local backup location ID: {localBackupLocation.ID} have been set", this);
        }

        /// <summary>
        /// Clears the share path and credential key of a local location by writing nulls. The
        /// credential record itself is not deleted here. Its failure message and code match
        /// SetSharingDetails.
        /// </summary>
        public void ResetSharingDetails(LocalBackupLocation localBackupLocation)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Update;
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            queryBuilder.Updates = MapSharingBackupLocationValues(localBackupLocation.ID, null, null);
            queryBuilder.AddWhere(BackupLocation.BackupLocationId.Name, Contracts.Data.Database.Enums.Comparison.Equals, localBackupLocation.ID);
            string query = queryBuilder.BuildQuery("ResetSharingDetails");

            bool success;
            using(IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                success = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int _);
            }
            

            if (!success)
            {
                Context.Tracer.Debug($"Sharing details for local backup location ID: {localBackupLocation.ID} could not be set - Command Failed", this);
                throw new Exception("ALTERR_CONFIGREPOS_024|^|" + localBackupLocation.ID);
            }

            Context.Tracer.Debug($"Sharing details for local backup location ID: {localBackupLocation.ID} have been set", this);
        }

        /// <summary>
        /// Applies SetSharingDetails to each location in order. The first failure stops the loop,
        /// and earlier locations keep their new sharing details.
        /// </summary>
        public void SetSharingDetails(IEnumerable<LocalBackupLocation> localBackupLocations)
        {
            foreach (var localBackupLocation in localBackupLocations)
            {
                SetSharingDetails(localBackupLocation);
            }
        }

        /// <summary>
        /// Removes a location from its pool by writing an empty string, not null, into the pool
        /// foreign key. Update's pool check treats that empty string as no pool.
        /// </summary>
        public void UnassignPoolFromBackupLocation(string backupLocationId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Update;
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            queryBuilder.Updates = MapPoolBackupLocationValues(string.Empty, backupLocationId);
            queryBuilder.AddWhere(BackupLocation.BackupLocationId.Name, Contracts.Data.Database.Enums.Comparison.Equals, backupLocationId);
            string query = queryBuilder.BuildQuery("UnassignPoolFromBackupLocation");

            bool success;
            using(IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                success = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int _);
            }
            

            if (!success)
            {
                Context.Tracer.Debug($"Pool for backup location ID: {backupLocationId} could not be unassigned - Command Failed", this);
                throw new Exception("ALTERR_CONFIGREPOS_025|^|" + backupLocationId);
            }

            Context.Tracer.Debug($"Pool for backup location ID: {backupLocationId} has been unassigned", this);
        }
        
        /// <summary>
        /// Deletes one location and, for Network, Server, Cloud and S3, its linked credential. Get
        /// runs first, so an unknown ID throws ALTERR_CONFIGREPOS_016 before anything is removed.
        /// For Local locations, the share credential is not deleted here, although DeleteByPoolId
        /// does collect it.
        /// </summary>
        public void Delete(string backupLocationId)
        {
            var backupLocation = Get(backupLocationId);
            // Delete the credentials
            var credentialRepository = RepositoryProvider.GetRepository<ICredentials>();
            string methodName = MethodBase.GetCurrentMethod().Name;
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    Context.Tracer.Debug("Backup location to be deleted is a Local Backup Location", this);
                    {
                        break;
                    }
                case LocationType.Network:
                    Context.Tracer.Debug("Backup location to be deleted is a Network Backup Location", this);
                    {
                        if (backupLocation is NetworkBackupLocation networkBackupLocation)
                        {
                            if (networkBackupLocation.Credential != null && !string.IsNullOrEmpty(networkBackupLocation.Credential.ToString()))
                            {
                                credentialRepository.Delete(networkBackupLocation.Credential.ID);
                            }
                        }
                        break;
                    }
                case LocationType.Server:
                    Context.Tracer.Debug("Backup location to be deleted is a Server Backup Location", this);
                    {
                        if (backupLocation is ServerBackupLocation serverBackupLocation)
                        {
                            if (serverBackupLocation.Credential != null && !string.IsNullOrEmpty(serverBackupLocation.Credential.ToString()))
                            {
                                credentialRepository.Delete(serverBackupLocation.Credential.ID);
                            }
                        }
                        break;
                    }
                case LocationType.Cloud:
                    Context.Tracer.Debug("Backup location to be deleted is a Cloud Backup Location", this);
                    {
                        if (backupLocation is CloudBackupLocation cloudBackupLocation)
                        {
                            if (cloudBackupLocation.Credential != null && !string.IsNullOrEmpty(cloudBackupLocation.Credential.ToString()))
                            {
                                credentialRepository.Delete(cloudBackupLocation.Credential.ID);
                            }
                        }
                        break;
                    }
                case LocationType.S3:
                    Context.Tracer.Debug("Backup location to be deleted is a S3 Backup Location", this);
                    {
                        if (backupLocation is S3BackupLocation s3BackupLocation)
                        {
                            // The S3 case also requires a non-empty credential ID before calling
                            // Delete. The other cases pass the ID as they find it.
                            if (s3BackupLocation.Credential != null && !string.IsNullOrEmpty(s3BackupLocation.Credential.ToString()) && !string.IsNullOrEmpty(s3BackupLocation.Credential.ID))
                            {
                                credentialRepository.Delete(s3BackupLocation.Credential.ID);
                            }
                        }
                        break;
                    }
            }
            // Finally delete the Location
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            // The location row is deleted after its credential. If the credential deletion throws,
            // the location row stays in place. Reset flags are not removed on this path.
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Delete;
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            queryBuilder.AddWhere(BackupLocation.BackupLocationId.Name, Contracts.Data.Database.Enums.Comparison.Equals, backupLocation.ID);
            string query = queryBuilder.BuildQuery("Delete");

            using(IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                command.ExecuteNonQuery();
                Context.Tracer.Debug($"Backup Location ID: {backupLocationId} has been deleted", this);
            }
        }

        public void Delete(IEnumerable<string> backupLocationIds)
        {
            foreach (string backupLocationId in backupLocationIds)
            {
                Delete(backupLocationId);
            }
        }

        /// <summary>
        /// Deletes every location of a pool along with their credentials and reset flags.
        /// GetByPoolId loads them first so the credential IDs are known before the rows disappear.
        /// Credentials are deleted in one batch after the loop, and the location rows in one
        /// statement keyed by pool.
        /// </summary>
        public void DeleteByPoolId(string poolId)
        {
            ICredentials credentialRepository = RepositoryProvider.GetRepository<ICredentials>();

            var backupLocations = GetByPoolId(poolId);
            var credentialIds = new List<string>();

            string methodName = MethodBase.GetCurrentMethod().Name;

            foreach (Vmb.SharedContracts.Data.Config.BackupLocation backupLocation in backupLocations)
            {
                switch (backupLocation.LocationType)
                {
                    case LocationType.Local:
                        Context.Tracer.Debug("Backup location to be deleted is a Local Backup Location", this);
                        {
                            if (backupLocation is LocalBackupLocation localBackupLocation)
                            {
                                if (localBackupLocation.SharedAsCredentials != null && !string.IsNullOrEmpty(localBackupLocation.SharedAsCredentials.ToString()))
                                {
                                    // Unlike single Delete, the local share credential is
                                    // collected here, so pool deletion removes it.
                                    credentialIds.Add(localBackupLocation.SharedAsCredentials.ID);
                                }
                            }
                            break;
                        }
                    case LocationType.Network:
                        Context.Tracer.Debug("Backup location to be deleted is a Network Backup Location", this);
                        {
                            if (backupLocation is NetworkBackupLocation networkBackupLocation)
                            {
                                if (networkBackupLocation.Credential != null && !string.IsNullOrEmpty(networkBackupLocation.Credential.ToString()))
                                {
                                    credentialIds.Add(networkBackupLocation.Credential.ID);
                                }
                            }
                            break;
                        }
                    case LocationType.Server:
                        Context.Tracer.Debug("Backup location to be deleted is a Server Backup Location", this);
                        {
                            if (backupLocation is ServerBackupLocation serverBackupLocation)
                            {
                                if (serverBackupLocation.Credential != null && !string.IsNullOrEmpty(serverBackupLocation.Credential.ToString()))
                                {
                                    credentialIds.Add(serverBackupLocation.Credential.ID);
                                }
                            }
                            break;
                        }
                    case LocationType.Cloud:
                        Context.Tracer.Debug("Backup location to be deleted is a Cloud Backup Location", this);
                        {
                            if (backupLocation is CloudBackupLocation cloudBackupLocation)
                            {
                                if (cloudBackupLocation.Credential != null && !string.IsNullOrEmpty(cloudBackupLocation.Credential.ToString()))
                                {
                                    credentialIds.Add(cloudBackupLocation.Credential.ID);
                                }
                            }
                            break;
                        }
                    case LocationType.S3:
                        Context.Tracer.Debug("Backup location to be deleted is a S3 Backup Location", this);
                        {
                            if (backupLocation is S3BackupLocation s3BackupLocation)
                            {
                                if (s3BackupLocation.Credential != null && !string.IsNullOrEmpty(s3BackupLocation.Credential.ToString()))
                                {
                                    credentialIds.Add(s3BackupLocation.Credential.ID);
                                }
                            }
                            break;
                        }
                }

                // Reset flags are deleted per location inside the loop, before the credential
                // batch and the final location delete. After the loop, the collected credential
                // IDs are deleted in one call, which is reached even when the list is empty.
                DeleteResetFlagByLocationId(backupLocation);
            }
            // Delete the credentials
            credentialRepository.Delete(credentialIds);

            // Finally delete the Locations
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            // This final delete matches by pool key rather than by the loaded IDs. It also covers
            // any location added to the pool after GetByPoolId ran.
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Delete;
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            queryBuilder.AddWhere(BackupLocation.BackupLocationPoolFk.Name, Contracts.Data.Database.Enums.Comparison.Equals, poolId);
            string query = queryBuilder.BuildQuery("DeleteByPoolId");
            
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                command.ExecuteNonQuery();
                Context.Tracer.Debug($"Backup Locations of Pool ID: {poolId} have been deleted", this);
            }
        }

        /// <summary>
        /// Removes the reset flag rows that reference one location ID. Only DeleteByPoolId calls
        /// it.
        /// </summary>
        private void DeleteResetFlagByLocationId(Vmb.SharedContracts.Data.Config.BackupLocation backupLocation)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.ResetFlag.TableName);
            queryBuilder.AddWhere(Schema.ResetFlag.BackupLocationId.Name, Contracts.Data.Database.Enums.Comparison.Equals, backupLocation.ID);

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryBuilder.BuildQuery("DeleteResetFlagByLocationId");
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the columns that only Local locations use. The share credential is built from the
        /// left-joined credential columns, so a location without one gets a NetworkCredential with
        /// empty values rather than null.
        /// </summary>
        private void MapLocal(IDataRecord record, LocalBackupLocation localBackupLocation)
        {
            localBackupLocation.VolumeName = database.ParseDataRowMember<string>(record[BackupLocation.VolumeName.Name]);
            localBackupLocation.VolumeSerialNumber = database.ParseDataRowMember<string>(record[BackupLocation.VolumeSerialNumber.Name]);
            // The device ID is set through SetDeviceId rather than by direct assignment.
            // MapBackupLocationValues writes it back from the DeviceId property.
            localBackupLocation.SetDeviceId(database.ParseDataRowMember<string>(record[BackupLocation.DeviceId.Name]));
            localBackupLocation.FileSystem = database.ParseDataRowMember<string>(record[BackupLocation.FileSystem.Name]);
            localBackupLocation.Directory = database.ParseDataRowMember<string>(record[BackupLocation.Directory.Name]);
            localBackupLocation.Size = database.ParseDataRowMember<long>(record[BackupLocation.Size.Name]);
            localBackupLocation.SharedAsPath = database.ParseDataRowMember<string>(record[BackupLocation.SharedAsPath.Name]);
            localBackupLocation.SharedAsCredentials = MapNetworkCredentials(record);
        }

        private void MapNetwork(IDataRecord record, NetworkBackupLocation networkBackupLocation)
        {
            networkBackupLocation.UncPath = database.ParseDataRowMember<string>(record[BackupLocation.UncPath.Name]);
            // Network locations use the same network credential shape as a local share, including
            // the domain.
            networkBackupLocation.Credential = MapNetworkCredentials(record);
        }

        private void MapServer(IDataRecord record, ServerBackupLocation serverBackupLocation)
        {
            serverBackupLocation.SeedingThreshold = database.ParseDataRowMember<int>(record[BackupLocation.SeedingThreshold.Name]);
            // Each nullable port column falls back, when it parses to null, to the value the newly
            // constructed ServerBackupLocation already holds.
            serverBackupLocation.ControlPort = database.ParseDataRowMember<int?>(record[BackupLocation.ControlPortV9.Name]) ?? serverBackupLocation.ControlPort;
            serverBackupLocation.DataPort = database.ParseDataRowMember<int?>(record[BackupLocation.DataPortV9.Name]) ?? serverBackupLocation.DataPort;
            serverBackupLocation.ReplicationDataPort = database.ParseDataRowMember<int?>(record[BackupLocation.ReplicationDataPort.Name]) ?? serverBackupLocation.ReplicationDataPort;
            serverBackupLocation.SetServerAddress(database.ParseDataRowMember<string>(record[BackupLocation.ServerAddress.Name]));
            // ServerType is written as an integer by MapBackupLocationValues and parsed back from
            // text here. Enum.Parse also accepts numeric strings, so "1" yields the member whose
            // value is 1.
            serverBackupLocation.ServerType = (ServerBackupLocationType)Enum.Parse(typeof(ServerBackupLocationType), database.ParseDataRowMember<string>(record[BackupLocation.ServerType.Name]), true);
            serverBackupLocation.Credential = MapUserAccountCredentials(record);
        }

        private void MapCloud(IDataRecord record, CloudBackupLocation cloudBackupLocation)
        {
            cloudBackupLocation.Credential = MapUserAccountCredentials(record);
            // Cloud locations reuse the ServerType column for CloudType and the VolumeName column
            // for the container name. The integer stored by MapBackupLocationValues comes back
            // through Enum.Parse, as for servers.
            cloudBackupLocation.CloudType = (CloudBackupLocation.CloudBackupLocationType)Enum.Parse(typeof(CloudBackupLocation.CloudBackupLocationType), database.ParseDataRowMember<string>(record[BackupLocation.ServerType.Name]), true);
            cloudBackupLocation.ContainerName = database.ParseDataRowMember<string>(record[BackupLocation.VolumeName.Name]);

            MapImmutable(record, cloudBackupLocation);
        }

        private void MapS3(IDataRecord record, S3BackupLocation s3BackupLocation)
        {
            s3BackupLocation.Credential = MapS3AccountCredentials(record);
            // S3 reuses VolumeName for the bucket and DeviceId for the region.
            // GetImmutableBackupLocationsAtRisk reads its bucket name from the same VolumeName
            // column.
            s3BackupLocation.BucketName = database.ParseDataRowMember<string>(record[BackupLocation.VolumeName.Name]);
            s3BackupLocation.Region = database.ParseDataRowMember<string>(record[BackupLocation.DeviceId.Name]);
            s3BackupLocation.S3Type = (S3BackupLocationType)Enum.Parse(typeof(S3BackupLocationType), database.ParseDataRowMember<string>(record[BackupLocation.ServerType.Name]), true);

            MapImmutable(record, s3BackupLocation);
        }

        /// <summary>
        /// For Cloud and S3, this sets IsImmutable again from the same column already read in Map,
        /// and loads the retention policy ID, which MapBackupLocationValues writes back.
        /// </summary>
        private void MapImmutable(IDataRecord record, Vmb.SharedContracts.Data.Config.BackupLocation backupLocation)
        {
            backupLocation.IsImmutable = database.ParseDataRowMember<bool>(record[BackupLocation.IsImmutable.Name]);
            backupLocation.RetentionPolicyId = database.ParseDataRowMember<string>(record[BackupLocation.RetentionPolicyId.Name]);
        }

        /// <summary>
        /// S3 keys live in the generic credential columns: the access key in Username and the
        /// secret key in Password. Both are stored encrypted, and each non-empty value is decrypted
        /// separately. Empty values stay as empty strings.
        /// </summary>
        private S3AccountCredential MapS3AccountCredentials(IDataRecord record)
        {
            string clearAccessKey = "";
            string clearSecretKey = "";
            IProtectedDatas protectedCredentialsRepo = RepositoryProvider.GetRepository<IProtectedDatas>();

            string encryptedAccessKey = database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]);
            string encryptedSecretKey = database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]);
            if (!string.IsNullOrEmpty(encryptedAccessKey))
            {
                clearAccessKey = protectedCredentialsRepo.GetValue(encryptedAccessKey).Value;
            }

            if (!string.IsNullOrEmpty(encryptedSecretKey))
            {
                clearSecretKey = protectedCredentialsRepo.GetValue(encryptedSecretKey).Value;
            }

            return new S3AccountCredential(
                database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                clearAccessKey,
                clearSecretKey);
        }

        /// <summary>
        /// Used for Server and Cloud locations. Only the password is decrypted, while the username
        /// is taken as stored.
        /// </summary>
        private UserAccountCredential MapUserAccountCredentials(IDataRecord record)
        {
            string clearPassword = "";
            IProtectedDatas protectedCredentialsRepo = RepositoryProvider.GetRepository<IProtectedDatas>();

            string encryptedPassword = database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]);
            if (!string.IsNullOrEmpty(encryptedPassword))
            {
                clearPassword = protectedCredentialsRepo.GetValue(encryptedPassword).Value;
            }

            return new UserAccountCredential(
                database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
                clearPassword);
        }

        /// <summary>
        /// Used for Network locations and for local share credentials. It adds the Domain column to
        /// the user account fields.
        /// </summary>
        private NetworkCredential MapNetworkCredentials(IDataRecord record)
        {
            string clearPassword = "";
            IProtectedDatas protectedCredentialsRepo = RepositoryProvider.GetRepository<IProtectedDatas>();

            string encryptedPassword = database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]);
            if (!string.IsNullOrEmpty(encryptedPassword))
            {
                clearPassword = protectedCredentialsRepo.GetValue(encryptedPassword).Value;
            }

            return new NetworkCredential(
                database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
                clearPassword,
                database.ParseDataRowMember<string>(record[Schema.Credential.Domain.Name]));
        }
        
        /// <summary>
        /// Column values for a pool change. The location ID is included with its current value, so
        /// the update leaves the key unchanged.
        /// </summary>
        private static Dictionary<string, object> MapPoolBackupLocationValues(string poolId, string backupLocationId)
        {
            return new Dictionary<string, object>()
            {
                { BackupLocation.BackupLocationId.Name, backupLocationId },
                { BackupLocation.BackupLocationPoolFk.Name, poolId }
            };
        }

        /// <summary>
        /// Column values for share changes. ResetSharingDetails passes null for the path and the
        /// credential ID to clear both columns.
        /// </summary>
        private static Dictionary<string, object> MapSharingBackupLocationValues(string backupLocationId, string sharedAsPath, string credentialId)
        {
            return new Dictionary<string, object>()
            {
                { BackupLocation.BackupLocationId.Name, backupLocationId },
                { BackupLocation.SharedAsPath.Name, sharedAsPath },
                { BackupLocation.CredentialFk.Name, credentialId }
            };
        }

        private static Dictionary<string, object> MapCredentialValues(string backupLocationId, string credentialId)
        {
            return new Dictionary<string, object>()
            {
                { BackupLocation.BackupLocationId.Name, backupLocationId },
                { BackupLocation.CredentialFk.Name, credentialId }
            };
        }

        /// <summary>
        /// Builds the full column map for an insert or update. The common columns come first, then
        /// the ones for the concrete type. IsImmutable starts as false and only Cloud and S3
        /// replace it, so saving any other type stores false. The subtype is reached with as, so an
        /// object whose class does not match its LocationType throws NullReferenceException.
        /// </summary>
        private static Dictionary<string, object> MapBackupLocationValues(Vmb.SharedContracts.Data.Config.BackupLocation backupLocation)
        {
            Dictionary<string, object> values = new Dictionary<string, object>()
            {
                { BackupLocation.BackupLocationId.Name, backupLocation.ID },
                { BackupLocation.Description.Name, backupLocation.Description },
                { BackupLocation.BackupLocationPoolFk.Name, backupLocation.BackupLocationPoolId },
                { BackupLocation.Priority.Name, backupLocation.Priority },
                { BackupLocation.LocationType.Name, Enum.GetName(typeof(LocationType), backupLocation.LocationType) },
                { BackupLocation.IsImmutable.Name, false }
            };

            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    {
                        var localBackupLocation = backupLocation as LocalBackupLocation;
                        values.Add(BackupLocation.VolumeSerialNumber.Name, localBackupLocation.VolumeSerialNumber);
                        values.Add(BackupLocation.VolumeName.Name, localBackupLocation.VolumeName);
                        values.Add(BackupLocation.DeviceId.Name, localBackupLocation.DeviceId);
                        values.Add(BackupLocation.Name.Name, localBackupLocation.Name);
                        // This key is the property name "FileSystem" produced by nameof, not a
                        // schema constant. It relies on the column having that exact name.
                        values.Add(nameof(localBackupLocation.FileSystem), localBackupLocation.FileSystem);
                        values.Add(BackupLocation.Directory.Name, localBackupLocation.Directory);
                        values.Add(BackupLocation.Size.Name, localBackupLocation.Size);
                        values.Add(BackupLocation.LastUsedDeviceId.Name, localBackupLocation.LastUsedDeviceId);
                        // A missing connected host writes null, which clears the host link in an
                        // update.
                        values.Add(BackupLocation.ConnectedToHostFk.Name, localBackupLocation.ConnectedToHost != null ? localBackupLocation.ConnectedToHost.ID : null);
                        values.Add(BackupLocation.SharedAsPath.Name, localBackupLocation.SharedAsPath);
                        // Local locations require SharedAsCredentials to be non-null here. Network
                        // uses the null-conditional operator instead, and writes a null key when
                        // there is no credential.
                        values.Add(BackupLocation.CredentialFk.Name, localBackupLocation.SharedAsCredentials.ID);
                        break;
                    }
                case LocationType.Network:
                    {
                        var networkBackupLocation = backupLocation as NetworkBackupLocation;
                        values.Add(BackupLocation.UncPath.Name, networkBackupLocation.UncPath);
                        values.Add(BackupLocation.CredentialFk.Name, networkBackupLocation.Credential?.ID);
                        break;
                    }
                case LocationType.Server:
                    {
                        var serverBackupLocation = backupLocation as ServerBackupLocation;
                        values.Add(BackupLocation.CredentialFk.Name, serverBackupLocation.Credential.ID);
                        values.Add(BackupLocation.ControlPortV9.Name, serverBackupLocation.ControlPort);
                        values.Add(BackupLocation.ReplicationDataPort.Name, serverBackupLocation.ReplicationDataPort);
                        values.Add(BackupLocation.DataPortV9.Name, serverBackupLocation.DataPort);
                        values.Add(BackupLocation.SeedingThreshold.Name, serverBackupLocation.SeedingThreshold);
                        // Server, Cloud and S3 types are stored as their integer values. The Map
                        // methods parse them back with Enum.Parse.
                        values.Add(BackupLocation.ServerType.Name, (int)serverBackupLocation.ServerType);
                        values.Add(BackupLocation.ServerAddress.Name, serverBackupLocation.ServerAddress);
                        break;
                    }
                case LocationType.Cloud:
                    {
                        var cloudBackupLocation = backupLocation as CloudBackupLocation;
                        values.Add(BackupLocation.CredentialFk.Name, cloudBackupLocation.Credential.ID);
                        values.Add(BackupLocation.ServerType.Name, (int)cloudBackupLocation.CloudType);
                        values.Add(BackupLocation.RetentionPolicyId.Name, cloudBackupLocation.RetentionPolicyId);
                        values.Add(BackupLocation.VolumeName.Name, cloudBackupLocation.ContainerName);
                        // The indexer replaces the false set above. Add would throw
                        // ArgumentException because the key already exists.
                        values[Schema.BackupLocation.IsImmutable.Name] = cloudBackupLocation.IsImmutable;
                        break;
                    }
                case LocationType.S3:
                    {
                        var s3BackupLocation = backupLocation as S3BackupLocation;
                        values.Add(BackupLocation.CredentialFk.Name, s3BackupLocation.Credential.ID);
                        values.Add(BackupLocation.ServerType.Name, (int)s3BackupLocation.S3Type);
                        values.Add(BackupLocation.VolumeName.Name, s3BackupLocation.BucketName);
                        values.Add(BackupLocation.DeviceId.Name, s3BackupLocation.Region);
                        values.Add(BackupLocation.RetentionPolicyId.Name, s3BackupLocation.RetentionPolicyId);
                        values[Schema.BackupLocation.IsImmutable.Name] = s3BackupLocation.IsImmutable;
                        break;
                    }
            }

            return values;
        }

        /// <summary>
        /// Sets the server address and both ports for every location in a pool in one update. An
        /// empty pool ID throws before any query. The ports are written as the given strings, and
        /// the result is true when at least one row changed.
        /// </summary>
        public bool SetOffsiteServerIPandPorts(string poolId, string serverAddress, string dataPort, string controlPort)
        {
            if (string.IsNullOrEmpty(poolId))
            {
                throw new Exception("ALTERR_CONFIGREPOS_200");
            }

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Update;
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            queryBuilder.Updates = new Dictionary<string, object>()
            {
                { BackupLocation.ServerAddress.Name, serverAddress },
                { BackupLocation.DataPortV9.Name, dataPort },
                { BackupLocation.ControlPortV9.Name, controlPort }
            };
            queryBuilder.AddWhere(BackupLocation.BackupLocationPoolFk.Name, Contracts.Data.Database.Enums.Comparison.Equals, poolId);

            var query = queryBuilder.BuildQuery("SetOffsiteServerIPandPorts");

            using(IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Moves every location from one pool to another with a single update. It returns false
        /// when no location had the current pool ID. Unlike Update, it applies no pool ID check.
        /// </summary>
        public bool ChangePoolId(string currentPoolId, string newPoolId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Update;
            queryBuilder.SelectFromTable(BackupLocation.TableName);
            queryBuilder.Updates = new Dictionary<string, object>()
            {
                { BackupLocation.BackupLocationPoolFk.Name, newPoolId }
            };
            queryBuilder.AddWhere(BackupLocation.BackupLocationPoolFk.Name, Contracts.Data.Database.Enums.Comparison.Equals, currentPoolId);

            var query = queryBuilder.BuildQuery("ChangePoolId");

            using(IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = query;
                return command.ExecuteNonQuery() > 0;
            }
        }
    }
}
