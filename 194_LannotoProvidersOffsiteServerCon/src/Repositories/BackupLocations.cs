// ReSharper disable DoNotCallOverridableMethodsInConstructor

using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Credential = Lannoto.Vmb.SharedContracts.Data.Config.Credential;
using HashType = Lannoto.Vmb.SharedContracts.Data.Config.HashType;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;

namespace Lannoto.Providers.OffsiteServer.Config.Repositories
{
    /// <summary>
    /// Stores backup locations in a database and rebuilds them from rows, choosing the object type
    /// from each row's location-type column: local, network, server or data store. Every query is
    /// put together with the database's query builder and run as a command from the inherited
    /// context. The shared Map fills the ID and description, and a per-type mapper fills the rest.
    /// Credentials live in their own table: reads left-join that table and fetch passwords from the
    /// protected-data repository by stored ID. Create, Update and Delete first write or remove the
    /// credential through the credentials repository, so the credential ID is known before the
    /// location row that refers to it is written.
    /// </summary>
    public class BackupLocations : Repository<BackupLocation>, Contracts.OffsiteServer.Interfaces.Config.IBackupLocations
    {
        /// <summary>
        /// Source of query builders and of the ParseDataRowMember calls that turn raw column values
        /// into typed fields; the constructor sets it once and rejects null.
        /// </summary>
        private readonly IDatabase database;

        /// <summary>
        /// The base constructor receives the context and repository provider, which the methods
        /// below use as Context (commands, tracer) and RepositoryProvider (credential,
        /// protected-data and user-account-location repositories).
        /// </summary>
        public BackupLocations(IDatabaseContext context, IDatabase database, Contracts.OffsiteServer.Interfaces.Config.IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            // The base constructor has already run by this point, so only this argument is checked
            // here; every later use of the field can assume it is set.
            if (database == null)
                throw new ArgumentNullException(nameof(database));

            this.database = database;
        }

        /// <summary>
        /// Base hook that fills the two columns every location type shares; each read path calls it
        /// before the type-specific mapper, and in GetActiveOffsite it is the only mapper applied
        /// to local rows.
        /// </summary>
        protected override void Map(IDataRecord record, BackupLocation backupLocation)
        {
            backupLocation.ID = database.ParseDataRowMember<string>(record[Helpers.Schema.BackupLocation.BackupLocationId.Name]);
            backupLocation.Description = database.ParseDataRowMember<string>(record[Helpers.Schema.BackupLocation.Description.Name]);
        }

        /// <summary>
        /// Besides the volume columns, this reads credential columns through MapNetworkCredentials,
        /// so the record must come from a query that joined the credential table, as both Get
        /// overloads do.
        /// </summary>
        private void MapLocal(IDataRecord record, LocalBackupLocation localBackupLocation)
        {
            localBackupLocation.VolumeName = database.ParseDataRowMember<string>(record[Helpers.Schema.BackupLocation.VolumeName.Name]);
            localBackupLocation.VolumeSerialNumber = database.ParseDataRowMember<string>(record[Helpers.Schema.BackupLocation.VolumeSerialNumber.Name]);
            localBackupLocation.SetDeviceId(database.ParseDataRowMember<string>(record[Helpers.Schema.BackupLocation.DeviceId.Name]));
            localBackupLocation.FileSystem = database.ParseDataRowMember<string>(record[Helpers.Schema.BackupLocation.FileSystem.Name]);
            localBackupLocation.Directory = database.ParseDataRowMember<string>(record[Helpers.Schema.BackupLocation.Directory.Name]);
            // Size is parsed as a 64-bit value, matching the long written back by
            // MapBackupLocationValues.
            localBackupLocation.Size = database.ParseDataRowMember<long>(record[Helpers.Schema.BackupLocation.Size.Name]);
            // MapNetworkCredentials always builds a new object, so SharedAsCredentials is non-null
            // after a read even when the left join found no credential row.
            localBackupLocation.SharedAsCredentials = MapNetworkCredentials(record);
        }

        /// <summary>
        /// Data store rows carry only a volume name beyond the shared columns; their Name, written
        /// on insert, is not read back here.
        /// </summary>
        private void MapDataStore(IDataRecord record, DataStoreBackupLocation dataStoreBackupLocation)
        {
            dataStoreBackupLocation.VolumeName = database.ParseDataRowMember<string>(record[Helpers.Schema.BackupLocation.VolumeName.Name]);
        }

        /// <summary>
        /// Used where the query joins no credential table (GetActiveOffsite), so it must not touch
        /// credential columns the way MapNetwork does.
        /// </summary>
        private void MapNetworkWithoutCredentials(IDataRecord record, NetworkBackupLocation networkBackupLocation)
        {
            networkBackupLocation.UncPath = database.ParseDataRowMember<string>(record[Helpers.Schema.BackupLocation.UncPath.Name]);
        }

        /// <summary>
        /// Full network mapping for queries that left-join the credential table; the UNC path comes
        /// from the location row and the credential from the joined columns.
        /// </summary>
        private void MapNetwork(IDataRecord record, NetworkBackupLocation networkBackupLocation)
        {
            networkBackupLocation.UncPath = database.ParseDataRowMember<string>(record[Helpers.Schema.BackupLocation.UncPath.Name]);
            networkBackupLocation.Credential = MapNetworkCredentials(record);
        }

        /// <summary>
        /// The seeding threshold and both ports are parsed as int. ServerType, which
        /// MapBackupLocationValues writes, is not read back here.
        /// </summary>
        private void MapServer(IDataRecord record, ServerBackupLocation serverBackupLocation)
        {

            serverBackupLocation.SeedingThreshold = database.ParseDataRowMember<int>(record[Helpers.Schema.BackupLocation.SeedingThreshold.Name]);
            serverBackupLocation.ControlPort = database.ParseDataRowMember<int>(record[Helpers.Schema.BackupLocation.ControlPort.Name]);
            serverBackupLocation.DataPort = database.ParseDataRowMember<int>(record[Helpers.Schema.BackupLocation.DataPort.Name]);
            serverBackupLocation.SetServerAddress(database.ParseDataRowMember<string>(record[Helpers.Schema.BackupLocation.ServerAddress.Name]));

            // The server credential comes from the same joined credential columns as network
            // credentials, but it is built as a user-account credential without a domain.
            serverBackupLocation.Credential = MapUserAccountCredentials(record);
        }

        /// <summary>
        /// The Password column holds an ID into the protected-data repository, not the password
        /// text. When it is null or empty the password stays "". Otherwise the stored value is
        /// looked up, so Password = "p1" gives GetValue("p1").Value.
        /// </summary>
        private NetworkCredential MapNetworkCredentials(IDataRecord record)
        {
            var password = "";
            // The repository is fetched on every call, even when the row has no protected-data ID
            // and the lookup below is skipped.
            var protectedDataRepo = RepositoryProvider.GetRepository<Contracts.Interfaces.Config.Repositories.IProtectedDatas>();
            var protectedDataId = database.ParseDataRowMember<string>(record[Helpers.Schema.Credential.Password.Name]);
            if (!string.IsNullOrEmpty(protectedDataId))
                password = protectedDataRepo.GetValue(protectedDataId).Value;
            // Constructor argument order is ID, username, password, domain, all taken from the
            // joined credential columns except the password resolved above.
            return new NetworkCredential
            (
                database.ParseDataRowMember<string>(record[Helpers.Schema.Credential.CredentialId.Name]),
                database.ParseDataRowMember<string>(record[Helpers.Schema.Credential.Username.Name]),
                password,
                database.ParseDataRowMember<string>(record[Helpers.Schema.Credential.Domain.Name])
            );
        }

        /// <summary>
        /// Resolves the password the same way as MapNetworkCredentials, but builds a user-account
        /// credential. The domain column is not read, and the last three constructor arguments are
        /// fixed values rather than row data.
        /// </summary>
        private UserAccountCredential MapUserAccountCredentials(IDataRecord record)
        {
            var password = "";
            var protectedDataRepo = RepositoryProvider.GetRepository<Contracts.Interfaces.Config.Repositories.IProtectedDatas>();
            var protectedDataId = database.ParseDataRowMember<string>(record[Helpers.Schema.Credential.Password.Name]);
            if (!string.IsNullOrEmpty(protectedDataId))
                password = protectedDataRepo.GetValue(protectedDataId).Value;
            return new UserAccountCredential
            (
                database.ParseDataRowMember<string>(record[Helpers.Schema.Credential.CredentialId.Name]),
                database.ParseDataRowMember<string>(record[Helpers.Schema.Credential.Username.Name]),
                password,
                HashType.NoHash,
                0,
                true
            );
        }

        #region Get

        /// <summary>
        /// Finds locations of one type that are linked to an active user account. The inner joins
        /// through user-account locations to user accounts drop locations with no linked account,
        /// and a location linked to several matching accounts yields one list entry per matching
        /// row.
        /// </summary>
        public IEnumerable<BackupLocation> GetActiveOffsite(LocationType locationType, string description, string directory, string uncPath)
        {
            // Starts empty, so no matching rows gives an empty list rather than null.
            var backupLocations = new List<BackupLocation>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Helpers.Schema.BackupLocation.TableName);
            // Inner join keyed on the location's ID against the link table's backup-location
            // column; the second join then reaches the user account through the link table's
            // account column.
            var join = new Contracts.Data.Database.Clauses.JoinClause(Contracts.Data.Database.Enums.JoinType.InnerJoin, Helpers.Schema.UserAccountLocations.TableName, Helpers.Schema.UserAccountLocations.BackupLocationId.Name, Contracts.Data.Database.Enums.Comparison.Equals, Helpers.Schema.BackupLocation.TableName, Helpers.Schema.BackupLocation.BackupLocationId.Name);
            queryBuilder.AddJoin(join);
            queryBuilder.AddJoin(Contracts.Data.Database.Enums.JoinType.InnerJoin, Helpers.Schema.UserAccount.TableName, Helpers.Schema.UserAccount.UserAccountId.Name, Contracts.Data.Database.Enums.Comparison.Equals, Helpers.Schema.UserAccountLocations.TableName, Helpers.Schema.UserAccountLocations.UserAccountId.Name);
            
            // The stored type is the enum member's name (Create writes it with Enum.GetName), and
            // ToString yields the same name for a defined value, so LocationType.Network matches
            // rows stored as "Network".
            queryBuilder.AddWhere(Helpers.Schema.BackupLocation.LocationType.Name, Contracts.Data.Database.Enums.Comparison.Equals, locationType.ToString(), Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault, Contracts.Data.Database.Enums.LogicOperator.And);
            queryBuilder.AddWhere(Helpers.Schema.UserAccount.Active.Name, Contracts.Data.Database.Enums.Comparison.Equals, true, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault, Contracts.Data.Database.Enums.LogicOperator.And);

            // Extra filters depend on the type: local filters on description and directory,
            // network on the UNC path, and any other type on just type and active flag. Arguments
            // that do not apply to the requested type are ignored.
            if (locationType == LocationType.Local)
            {
                queryBuilder.AddWhere(Helpers.Schema.BackupLocation.Description.Name, Contracts.Data.Database.Enums.Comparison.Equals, description, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault, Contracts.Data.Database.Enums.LogicOperator.And);
                queryBuilder.AddWhere(Helpers.Schema.BackupLocation.Directory.Name, Contracts.Data.Database.Enums.Comparison.Equals, directory, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault, Contracts.Data.Database.Enums.LogicOperator.And);
            }
            if (locationType == LocationType.Network)
            {
                queryBuilder.AddWhere(Helpers.Schema.BackupLocation.UncPath.Name, Contracts.Data.Database.Enums.Comparison.Equals, uncPath, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault, Contracts.Data.Database.Enums.LogicOperator.And);
            }


            string query = queryBuilder.BuildQuery(MethodBase.GetCurrentMethod().Name);
            // Command and reader are both disposed by the using blocks, even when a row throws
            // during mapping.
            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The type is read again from each row to pick the object to build; the
                        // where clause already limits rows to the requested type.
                        var locationTestType = database.ParseDataRowMember<LocationType>(reader[Helpers.Schema.BackupLocation.LocationType.Name], true);
                        switch (locationTestType)
                        {
                            // Only local and network rows can be built here, and a row of any
                            // other type reaches the default branch and throws.
                            case LocationType.Local:
                                var localBackupLocation = new LocalBackupLocation();
                                // Local rows get only ID and description here; volume fields and
                                // shared-as credentials keep whatever the new object's defaults
                                // are.
                                Map(reader, localBackupLocation);
                                backupLocations.Add(localBackupLocation);
                                break;
                            case LocationType.Network:
                                var networkBackupLocation = new NetworkBackupLocation();
                                Map(reader, networkBackupLocation);
                                // The credential-free mapper is needed because this query's joins
                                // bring in no credential columns.
                                MapNetworkWithoutCredentials(reader, networkBackupLocation);
                                backupLocations.Add(networkBackupLocation);
                                break;
                            default:
                                throw new Exception("Unknown LocationType");
                        }
                    }
                }
            }
            return backupLocations;
        }

        /// <summary>
        /// Gets a single backup location from the database
        /// </summary>
        /// <param name="backupLocationId"></param>
        /// <returns></returns>
        public BackupLocation Get(string backupLocationId)
        {
            // An empty ID is rejected with the same ArgumentNullException as null.
            if (string.IsNullOrEmpty(backupLocationId))
                throw new ArgumentNullException(nameof(backupLocationId));

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Helpers.Schema.BackupLocation.TableName);
            // Left join, so a location with no credential row is still returned, with the
            // credential columns empty.
            queryBuilder.AddJoin(Contracts.Data.Database.Enums.JoinType.LeftJoin, Helpers.Schema.Credential.TableName,
                Helpers.Schema.Credential.CredentialId.Name, Contracts.Data.Database.Enums.Comparison.Equals,
                Helpers.Schema.BackupLocation.TableName, Helpers.Schema.BackupLocation.CredentialFk.Name);
            // The filter is on the location's own ID, so at most the rows for that one location
            // come back.
            queryBuilder.AddWhere(Helpers.Schema.BackupLocation.BackupLocationId.Name, Contracts.Data.Database.Enums.Comparison.Equals, backupLocationId);

            string query = queryBuilder.BuildQuery(MethodBase.GetCurrentMethod().Name);
            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    // Returns from inside the loop on the first row read, so only the first
                    // matching row is ever mapped.
                    while (reader.Read())
                    {
                        var locationType = database.ParseDataRowMember<LocationType>(reader[Helpers.Schema.BackupLocation.LocationType.Name], true);
                        switch (locationType)
                        {
                            case LocationType.Local:
                                var localBackupLocation = new LocalBackupLocation();
                                Map(reader, localBackupLocation);
                                MapLocal(reader, localBackupLocation);
                                // ConnectedToHost is set to null on every local read and is not
                                // taken from the row.
                                localBackupLocation.ConnectedToHost = null;
                                return localBackupLocation;
                            case LocationType.Network:
                                {
                                    var networkBackupLocation = new NetworkBackupLocation();
                                    Map(reader, networkBackupLocation);
                                    MapNetwork(reader, networkBackupLocation);
                                    return networkBackupLocation;
                                }
                            // Server rows use MapServer, which needs the joined credential columns
                            // as well as the port and address columns.
                            case LocationType.Server:
                                {
                                    var serverBackupLocation = new ServerBackupLocation();
                                    Map(reader, serverBackupLocation);
                                    MapServer(reader, serverBackupLocation);
                                    return serverBackupLocation;
                                }
                            case LocationType.DataStore:
                                {
                                    var dataStoreBackupLocation = new DataStoreBackupLocation();
                                    Map(reader, dataStoreBackupLocation);
                                    MapDataStore(reader, dataStoreBackupLocation);
                                    return dataStoreBackupLocation;
                                }
                            // A type with no case here, such as the replication types Create
                            // accepts, throws instead of returning a partial object.
                            default:
                                throw new Exception("Unknown location type");
                        }
                    }
                }
            }
            // Reached only when the query returns no row, so an unknown ID throws here and null is
            // never returned.
            throw new Exception("Exception when retrieving BackupLocation");
        }

        /// <summary>
        /// Gets all backup locations and can also be filtered to supply only active backup locations
        /// based on the user accounts that are not disabled
        /// </summary>
        /// <param name="activeOnly"></param>
        /// <returns></returns>
        public IEnumerable<BackupLocation> Get(bool activeOnly = false)
        {
            // Filled in reader order and returned as a list, even when empty.
            var backupLocations = new List<BackupLocation>();
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Helpers.Schema.BackupLocation.TableName);
            // Left join to credentials so locations without one still appear; MapLocal, MapNetwork
            // and MapServer read these columns.
            queryBuilder.AddJoin(Contracts.Data.Database.Enums.JoinType.LeftJoin, Helpers.Schema.Credential.TableName,
                Helpers.Schema.Credential.CredentialId.Name, Contracts.Data.Database.Enums.Comparison.Equals, Helpers.Schema.BackupLocation.TableName,
                Helpers.Schema.BackupLocation.CredentialFk.Name);
            // With activeOnly, locations are joined through user-account locations to user
            // accounts and kept only where the account is active.
            if (activeOnly)
            {
                // The link-table join matches on the backup-location column, and the sub-join
                // clause adds a comparison on the replication location column against the same
                // location ID.
                var join = new Contracts.Data.Database.Clauses.JoinClause(Contracts.Data.Database.Enums.JoinType.LeftJoin,
                    Helpers.Schema.UserAccountLocations.TableName, Helpers.Schema.UserAccountLocations.BackupLocationId.Name,
                    Contracts.Data.Database.Enums.Comparison.Equals, Helpers.Schema.BackupLocation.TableName,
                    Helpers.Schema.BackupLocation.BackupLocationId.Name);
                join.AddSubJoinClause(Helpers.Schema.UserAccountLocations.TableName,
                    Helpers.Schema.UserAccountLocations.ReplicationBackupLocationId.Name,
                    Contracts.Data.Database.Enums.Comparison.Equals, Helpers.Schema.BackupLocation.TableName,
                    Helpers.Schema.BackupLocation.BackupLocationId.Name, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault, false);
                queryBuilder.AddJoin(join);
                queryBuilder.AddJoin(Contracts.Data.Database.Enums.JoinType.LeftJoin, Helpers.Schema.UserAccount.TableName,
                    Helpers.Schema.UserAccount.UserAccountId.Name, Contracts.Data.Database.Enums.Comparison.Equals,
                    Helpers.Schema.UserAccountLocations.TableName, Helpers.Schema.UserAccountLocations.UserAccountId.Name);
                // Rows where the left joins found no account have no active value equal to true
                // and are dropped, and a location linked to several active accounts can appear
                // once per matching row.
                queryBuilder.AddWhere(Helpers.Schema.UserAccount.Active.Name, Contracts.Data.Database.Enums.Comparison.Equals, true, Contracts.Data.Database.Enums.ComparisonMode.SqliteDefault, Contracts.Data.Database.Enums.LogicOperator.And);
            }

            string query = queryBuilder.BuildQuery(MethodBase.GetCurrentMethod().Name);
            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each row's type picks the object to build and its mapper, the same
                        // choice Get(string) makes, except that matches are collected instead of
                        // returned.
                        var locationType = database.ParseDataRowMember<LocationType>(reader[Helpers.Schema.BackupLocation.LocationType.Name], true);
                        switch (locationType)
                        {
                            case LocationType.Local:
                                var localBackupLocation = new LocalBackupLocation();
                                Map(reader, localBackupLocation);
                                MapLocal(reader, localBackupLocation);
                                // As in Get(string), ConnectedToHost is cleared rather than read
                                // from the row.
                                localBackupLocation.ConnectedToHost = null;
                                backupLocations.Add(localBackupLocation);
                                break;
                            case LocationType.Network:
                                var networkBackupLocation = new NetworkBackupLocation();
                                Map(reader, networkBackupLocation);
                                MapNetwork(reader, networkBackupLocation);
                                backupLocations.Add(networkBackupLocation);
                                break;
                            case LocationType.Server:
                                var serverBackupLocation = new ServerBackupLocation();
                                Map(reader, serverBackupLocation);
                                MapServer(reader, serverBackupLocation);
                                backupLocations.Add(serverBackupLocation);
                                break;
                            case LocationType.DataStore:
                                var dataStoreBackupLocation = new DataStoreBackupLocation();
                                Map(reader, dataStoreBackupLocation);
                                MapDataStore(reader, dataStoreBackupLocation);
                                backupLocations.Add(dataStoreBackupLocation);
                                break;
                            // Any type without a case, including the replication types, aborts the
                            // whole read with an exception, and no partial list is returned.
                            default:
                                throw new Exception("Unknown LocationType");
                        }
                    }
                }
            }
            return backupLocations;
        }
        #endregion

        #region Create
        /// <summary>
        /// This method will create the backup location that is
        /// supplied as an argument.
        /// </summary>
        /// <param name="backupLocation">BackupLocation parameters</param>
        /// <returns></returns>
        public string Create(BackupLocation backupLocation)
        {
            // Only a null argument is rejected; an empty ID is allowed and replaced with a new
            // GUID below.
            if (backupLocation == null)
                throw new ArgumentNullException(nameof(backupLocation));
            
            // Credentials are written through their own repository before the location row, so the
            // credential ID is set by the time MapBackupLocationValues copies it into
            // CredentialFk.
            var credentialRepository = RepositoryProvider.GetRepository<Contracts.Interfaces.Config.Repositories.ICredentials>();
            // The switch uses the LocationType property while the "as" casts use the runtime type;
            // if they disagree, the cast gives null and the credential step is skipped.
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    Context.Tracer.Debug("Backup location to be created is a Local Backup Location", this);
                    var localBackupLocation = backupLocation as LocalBackupLocation;
                    // A credential is saved only when it exists and its string form is non-empty;
                    // otherwise no credential row is made, and the CredentialFk written later is
                    // null.
                    if (localBackupLocation != null && localBackupLocation.SharedAsCredentials != null && !string.IsNullOrEmpty(localBackupLocation.SharedAsCredentials.ToString()))
                    {
                        // The new ID is written onto the caller's credential object, so after
                        // Create the caller holds the ID that was stored, e.g. an empty ID becomes
                        // a fresh GUID string.
                        if (string.IsNullOrEmpty(localBackupLocation.SharedAsCredentials.ID))
                            localBackupLocation.SharedAsCredentials.ID = Guid.NewGuid().ToString();
                        // Create is called even when the credential already had an ID, so a
                        // credential whose ID already exists in the credentials repository is sent
                        // to Create again rather than updated.
                        credentialRepository.Create(localBackupLocation.SharedAsCredentials);
                    }
                    break;
                case LocationType.Server:
                    Context.Tracer.Debug("Backup location to be created is a Server Backup Location", this);
                    var serverBackupLocation = backupLocation as ServerBackupLocation;
                    // Server credentials follow the same rule as local ones. When the server
                    // credential is null this is skipped, but MapBackupLocationValues then reads
                    // Credential.ID without a null check.
                    if (serverBackupLocation != null && serverBackupLocation.Credential != null && !string.IsNullOrEmpty(serverBackupLocation.Credential.ToString()))
                    {
                        if (string.IsNullOrEmpty(serverBackupLocation.Credential.ID))
                            serverBackupLocation.Credential.ID = Guid.NewGuid().ToString();
                        credentialRepository.Create(serverBackupLocation.Credential);
                    }
                    break;
                case LocationType.Network:
                    Context.Tracer.Debug("Backup location to be created is a Network Backup Location", this);
                    var networkBackupLocation = backupLocation as NetworkBackupLocation;
                    if (networkBackupLocation != null && networkBackupLocation.Credential != null && !string.IsNullOrEmpty(networkBackupLocation.Credential.ToString()))
                    {
                        if (string.IsNullOrEmpty(networkBackupLocation.Credential.ID))
                            networkBackupLocation.Credential.ID = Guid.NewGuid().ToString();
                        credentialRepository.Create(networkBackupLocation.Credential);
                    }
                    break;
                // Replication and data store locations have no credential, so only the location
                // row is written for them.
                case LocationType.PrimaryReplication:
                    // do nothing
                    break;
                case LocationType.ReplicationMirror:
                    // do nothing
                    break;
                case LocationType.DataStore:
                    // do nothing
                    break;
            }

            // Assigned on the caller's object and also returned, so the caller can read the ID
            // either way.
            if (string.IsNullOrEmpty(backupLocation.ID))
                backupLocation.ID = Guid.NewGuid().ToString();
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Insert;
            queryBuilder.SelectFromTable(Helpers.Schema.BackupLocation.TableName);
            // The same column map feeds Update, so insert and update always write the same set of
            // columns for a given type.
            queryBuilder.Inserts = MapBackupLocationValues(backupLocation);
            var query = queryBuilder.BuildQuery(MethodBase.GetCurrentMethod().Name);



            bool result;
            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                // A zero affected-row count still parses as an integer, so this flag does not
                // report an insert that matched nothing; errors from the command arrive as
                // exceptions instead.
                result = int.TryParse(command.ExecuteNonQuery().ToString(), out int numRows);
            }

            if (!result)
            {
                Context.Tracer.Debug("BackupLocation could not be created", this);
                throw new Exception("BackupLocation could not be created");
            }

            // Logged only after the insert command has returned without throwing.
            Context.Tracer.Debug("BackupLocation ID: " + backupLocation.ID + " created", this);
            return backupLocation.ID;
        }

        /// <summary>
        /// Builds the column-to-value map used for both insert and update. Three shared columns
        /// come first, and each type adds its own; any type without a case, such as the replication
        /// types, writes only the shared three.
        /// </summary>
        private Dictionary<string, dynamic> MapBackupLocationValues(BackupLocation backupLocation)
        {
            var baseValues = new Dictionary<string, dynamic>
            {
                {Helpers.Schema.BackupLocation.BackupLocationId.Name, backupLocation.ID},
                {Helpers.Schema.BackupLocation.Description.Name, backupLocation.Description},
                {Helpers.Schema.BackupLocation.LocationType.Name, Enum.GetName(typeof(LocationType),backupLocation.LocationType) }
            };
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    // Direct casts throw InvalidCastException when the object's runtime type does
                    // not match its LocationType, unlike the "as" casts in Create and Update.
                    var localBackupLocation = (LocalBackupLocation)backupLocation;
                    baseValues.Add(Helpers.Schema.BackupLocation.VolumeSerialNumber.Name, localBackupLocation.VolumeSerialNumber);
                    baseValues.Add(Helpers.Schema.BackupLocation.VolumeName.Name, localBackupLocation.VolumeName);
                    baseValues.Add(Helpers.Schema.BackupLocation.DeviceId.Name, localBackupLocation.DeviceId);
                    baseValues.Add(Helpers.Schema.BackupLocation.Name.Name, localBackupLocation.Name);
                    baseValues.Add(Helpers.Schema.BackupLocation.FileSystem.Name, localBackupLocation.FileSystem);
                    baseValues.Add(Helpers.Schema.BackupLocation.Directory.Name, localBackupLocation.Directory);
                    baseValues.Add(Helpers.Schema.BackupLocation.Size.Name, localBackupLocation.Size);
                    baseValues.Add(Helpers.Schema.BackupLocation.LastUsedDeviceId.Name, localBackupLocation.LastUsedDeviceId);
                    // The null-conditional gives a null foreign key when no shared-as credential
                    // is set; Create and Update run first, so any credential that was saved
                    // already has its ID here.
                    baseValues.Add(Helpers.Schema.BackupLocation.CredentialFk.Name, localBackupLocation.SharedAsCredentials?.ID);
                    break;
                case LocationType.Network:
                    var networkBackupLocation = (NetworkBackupLocation)backupLocation;
                    baseValues.Add(Helpers.Schema.BackupLocation.UncPath.Name, networkBackupLocation.UncPath);
                    // Same null-conditional rule for network credentials: no credential means a
                    // null foreign key.
                    baseValues.Add(Helpers.Schema.BackupLocation.CredentialFk.Name, networkBackupLocation.Credential?.ID);
                    break;
                case LocationType.Server:
                    var serverBackupLocation = (ServerBackupLocation)backupLocation;
                    baseValues.Add(Helpers.Schema.BackupLocation.ControlPort.Name, serverBackupLocation.ControlPort);
                    // Server locations must carry a credential object, because Credential.ID is
                    // read without a null check and a null credential throws here.
                    baseValues.Add(Helpers.Schema.BackupLocation.CredentialFk.Name, serverBackupLocation.Credential.ID);
                    baseValues.Add(Helpers.Schema.BackupLocation.DataPort.Name, serverBackupLocation.DataPort);
                    baseValues.Add(Helpers.Schema.BackupLocation.SeedingThreshold.Name, serverBackupLocation.SeedingThreshold);
                    // ServerType is stored as its integer value, unlike LocationType, which is
                    // stored by name.
                    baseValues.Add(Helpers.Schema.BackupLocation.ServerType.Name, (int)serverBackupLocation.ServerType);
                    baseValues.Add(Helpers.Schema.BackupLocation.ServerAddress.Name, serverBackupLocation.ServerAddress);
                    break;
                case LocationType.DataStore:
                    var dataStoreBackupLocation = (DataStoreBackupLocation)backupLocation;
                    baseValues.Add(Helpers.Schema.BackupLocation.VolumeName.Name, dataStoreBackupLocation.VolumeName);
                    // Data store rows also write Name, which MapDataStore does not read back.
                    baseValues.Add(Helpers.Schema.BackupLocation.Name.Name, dataStoreBackupLocation.Name);
                    break;
            }
            return baseValues;
        }


        /// <summary>
        /// This method will insert the multiple backup locations that are
        /// supplied as an argument into the database.
        /// </summary>
        /// <param name="backupLocations">Array of BackupLocation parameters</param>
        /// <returns></returns>
        public IEnumerable<string> Create(IEnumerable<BackupLocation> backupLocations)
        {
            // ToList runs every Create at once and in order. The first failure stops the loop, and
            // rows inserted for earlier items stay in place.
            return backupLocations.Select(Create).ToList();
        }
        #endregion

        #region Update
        /// <summary>
        /// This method will update the backup location that is
        /// supplied as an argument.
        /// </summary>
        /// <param name="backupLocation">BackupLocation parameters</param>
        public void Update(BackupLocation backupLocation)
        {
            // Unlike Create, an empty ID is an error here, because the ID is the where-clause key
            // for the update.
            if (backupLocation == null)
                throw new ArgumentNullException(nameof(backupLocation));
            if (string.IsNullOrEmpty(backupLocation.ID))
                throw new Exception("BackupLocation ID cannot be null or empty during Update");

            // Credentials are saved before the location row so the foreign key written by
            // MapBackupLocationValues points at a stored credential.
            var credentialRepository = RepositoryProvider.GetRepository<Contracts.Interfaces.Config.Repositories.ICredentials>();

            // For local and server locations, a credential with no ID gets a new GUID and is
            // created, and one with an ID is updated. Data store and replication types write no
            // credential.
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    Context.Tracer.Debug("Backup location to be updated is a Local Backup Location", this);
                    var localBackupLocation = backupLocation as LocalBackupLocation;
                    if (localBackupLocation != null && localBackupLocation.SharedAsCredentials != null && !string.IsNullOrEmpty(localBackupLocation.SharedAsCredentials.ToString()))
                    {
                        if (string.IsNullOrEmpty(localBackupLocation.SharedAsCredentials.ID))
                        {
                            localBackupLocation.SharedAsCredentials.ID = Guid.NewGuid().ToString();
                            credentialRepository.Create(localBackupLocation.SharedAsCredentials);
                        }
                        else
                            credentialRepository.Update(localBackupLocation.SharedAsCredentials);
                    }
                    break;
                case LocationType.Server:
                    Context.Tracer.Debug("Backup location to be updated is a Server Backup Location", this);
                    var serverBackupLocation = backupLocation as ServerBackupLocation;
                    if (serverBackupLocation != null  && serverBackupLocation.Credential != null && !string.IsNullOrEmpty(serverBackupLocation.Credential.ToString()))
                    {
                        if (string.IsNullOrEmpty(serverBackupLocation.Credential.ID))
                        {
                            serverBackupLocation.Credential.ID = Guid.NewGuid().ToString();
                            credentialRepository.Create(serverBackupLocation.Credential);
                        }
                        else
                            credentialRepository.Update(serverBackupLocation.Credential);
                    }
                    break;
                case LocationType.Network:
                    Context.Tracer.Debug("Backup location to be updated is a Network Backup Location", this);
                    var networkBackupLocation = backupLocation as NetworkBackupLocation;
                    // The network branch tests the ID first: a credential with no ID is created
                    // even when its string form is empty, while one with an ID is updated only
                    // when its string form is non-empty.
                    if (networkBackupLocation?.Credential != null && string.IsNullOrEmpty(networkBackupLocation.Credential.ID))
                    {
                        networkBackupLocation.Credential.ID = Guid.NewGuid().ToString();
                        credentialRepository.Create(networkBackupLocation.Credential);
                    }
                    else if (networkBackupLocation?.Credential != null && !string.IsNullOrEmpty(networkBackupLocation.Credential.ToString()))
                        credentialRepository.Update(networkBackupLocation.Credential);
                    break;
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Update;
            queryBuilder.SelectFromTable(Helpers.Schema.BackupLocation.TableName);
            // The same map as Create, so every mapped column is overwritten, including the ID
            // column, which is set to the value in the where clause.
            queryBuilder.Updates = MapBackupLocationValues(backupLocation);
            queryBuilder.AddWhere(Helpers.Schema.BackupLocation.BackupLocationId.Name, Contracts.Data.Database.Enums.Comparison.Equals, backupLocation.ID);

            var query = queryBuilder.BuildQuery(MethodBase.GetCurrentMethod().Name);
            bool result;
            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                // As in Create, any integer result passes, including zero rows for an ID with no
                // stored row.
                result = int.TryParse(command.ExecuteNonQuery().ToString(), out int numRows);
            }

            if (!result)
            {
                Context.Tracer.Debug("BackupLocation could not be updated", this);
                throw new Exception("BackupLocation could not be updated");
            }

            Context.Tracer.Debug("BackupLocation ID: " + backupLocation.ID + " updated", this);
        }

        /// <summary>
        /// This method will update the multiple backup locations that are
        /// supplied as an argument in the database.
        /// </summary>
        /// <param name="backupLocations">Array of BackupLocation parameters</param>
        public void Update(IEnumerable<BackupLocation> backupLocations)
        {
            // Updates run one at a time and stop at the first exception, and earlier updates are
            // not undone.
            foreach (var backupLocation in backupLocations)
            {
                Update(backupLocation);
            }
        }
        #endregion

        #region Delete
        /// <summary>
        /// This method will delete the backup location that is supplied
        /// as an argument from the database.
        /// </summary>
        /// <param name="backupLocationId">Backup Location ID string</param>
        public void Delete(string backupLocationId)
        {
            // Empty IDs are rejected with the same exception type as null.
            if (string.IsNullOrEmpty(backupLocationId))
                throw new ArgumentNullException(nameof(backupLocationId));

            // The location is loaded first to learn its type and credential ID. Get throws when no
            // row matches, so an unknown ID surfaces as that exception.
            var backupLocation = Get(backupLocationId);
            if (backupLocation == null)
                throw new NullReferenceException("BackupLocation ID " + backupLocationId + " not found");

            var credentialRepository = RepositoryProvider.GetRepository<Contracts.Interfaces.Config.Repositories.ICredentials>();

            // The linked credential is removed before the location row. Data store and replication
            // locations have no credential step.
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    Context.Tracer.Debug("Backup location to be deleted is a Local Backup Location", this);
                    var localBackupLocation = backupLocation as LocalBackupLocation;
                    // The credential object after Get is built from left-joined columns, so
                    // whether a delete is issued depends on its string form being non-empty.
                    if (localBackupLocation != null && localBackupLocation.SharedAsCredentials != null && !string.IsNullOrEmpty(localBackupLocation.SharedAsCredentials.ToString()))
                        credentialRepository.Delete(localBackupLocation.SharedAsCredentials.ID);
                    break;
                case LocationType.Network:
                    Context.Tracer.Debug("Backup location to be deleted is a Network Backup Location", this);
                    var networkBackupLocation = backupLocation as NetworkBackupLocation;
                    if (networkBackupLocation != null && networkBackupLocation.Credential != null && !string.IsNullOrEmpty(networkBackupLocation.Credential.ToString()))
                        credentialRepository.Delete(networkBackupLocation.Credential.ID);
                    break;
                case LocationType.Server:
                    Context.Tracer.Debug("Backup location to be deleted is a Server Backup Location", this);
                    var serverBackupLocation = backupLocation as ServerBackupLocation;
                    if (serverBackupLocation != null && serverBackupLocation.Credential != null && !string.IsNullOrEmpty(serverBackupLocation.Credential.ToString()))
                        credentialRepository.Delete(serverBackupLocation.Credential.ID);
                    break;
            }

            // Before the row is removed, the user-account-locations repository is called with this
            // location's ID and an empty string as the replacement location.
            var userAccountLocationsRepository = RepositoryProvider.GetRepository<Contracts.OffsiteServer.Interfaces.Config.IUserAccountLocations>();
            userAccountLocationsRepository.ChangeBackupLocationFromUserAccount(backupLocationId, "");

            // The delete is keyed on the ID of the loaded location, which matched backupLocationId
            // in the Get query.
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Delete;
            queryBuilder.SelectFromTable(Helpers.Schema.BackupLocation.TableName);
            queryBuilder.AddWhere(Helpers.Schema.BackupLocation.BackupLocationId.Name, Contracts.Data.Database.Enums.Comparison.Equals, backupLocation.ID);

            string query = queryBuilder.BuildQuery(MethodBase.GetCurrentMethod().Name);
            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                // The affected-row count is not checked; the trace line below is written once the
                // command returns without throwing.
                command.ExecuteNonQuery();
                Context.Tracer.Debug("BackupLocation ID: " + backupLocationId + " has been deleted", this);
            }
        }

        /// <summary>
        /// This method will delete the multiple backuplocation ids
        /// that are supplied as a param
        /// </summary>
        /// <param name="backupLocationIds">Collection of BackupLocation ids</param>
        public void Delete(IEnumerable<string> backupLocationIds)
        {
            // Deletes run in sequence, and the first failure stops the rest, leaving earlier
            // deletions in place.
            foreach (var backupLocationId in backupLocationIds)
            {
                Delete(backupLocationId);
            }
        }
        #endregion
    }
}
