/*
 * Keeps the store service's configuration in an SQLite file through the ThinDB Database base
 * class. It defines a schema of backup locations, pool membership and per-type detail tables, plus
 * a step-by-step schema upgrade and a service ID stored through the base key/value indexer. Each
 * location is one BackupLocations row plus, for most types, one detail row that shares its Id;
 * pool members point back to their pool through PoolId and are ranked in PoolMembers. Read methods
 * are lazy iterators that map rows to row objects, and every insert first rejects an empty ID and
 * then demands exactly one affected row. Azure connection strings and SAS token maps pass through
 * the ProtectedData helper: encrypted on insert, decrypted on read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Lannoto.Common.ThinDB;
using Lannoto.Store.Contracts;
using Lannoto.Store.Services.Server.Config.Helper;
using Lannoto.Store.Services.Server.Config.Wrappers;
using Lannoto.Store.Services.Server.Traces;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.Serialization;

namespace Lannoto.Store.Services.Server.Config
{
    internal class ConfigDatabase : Database
    {
        private readonly ITraceSource Tracer = ServiceTracing.Tracer;

        public const string Filename = "StoreServiceConfig.altdb";
        /// <summary>
        /// UpgradeSchema lifts an older version one step at a time and throws unless it ends
        /// exactly at this value, so this constant and the upgrade steps must move together.
        /// </summary>
        public const uint CurrentSchemaVersion = 3;

        /// <summary>
        /// The one helper used by both the Azure and SAS insert and read paths, so a value is
        /// decrypted by the same object that encrypted it.
        /// </summary>
        private readonly ProtectedData protectedData;

        public ConfigDatabase(string path) : base(path)
        {
            if (this.protectedData == null)
            {
                this.protectedData = new ProtectedData();                
            }
        }

        /// <summary>
        /// Full current schema. Every detail table uses the BackupLocations Id as its own primary
        /// key, and the foreign keys declare ON DELETE/UPDATE CASCADE so that removing or renaming
        /// a location carries over to its detail row, its PoolMembers row and any member rows whose
        /// PoolId names it. All Ids are GUID text compared with NOCASE.
        /// </summary>
        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            return new DatabaseSchemaItem[]
            {
                new DatabaseSchemaItem("BackupLocations", "BackupLocations", DatabaseSchemaItemType.Table,
                @"CREATE TABLE BackupLocations (
                    Id                 TEXT PRIMARY KEY COLLATE NOCASE NOT NULL,
                    BackupLocationType INTEGER NOT NULL,
                    Name               COLLATE NOCASE UNIQUE,
                    PoolId TEXT REFERENCES BackupLocations (Id) ON DELETE CASCADE ON UPDATE CASCADE COLLATE NOCASE
                )"),

                new DatabaseSchemaItem("PoolMembers", "PoolMembers", DatabaseSchemaItemType.Table,
                @"CREATE TABLE PoolMembers (
                    Id       TEXT    PRIMARY KEY COLLATE NOCASE
                        REFERENCES BackupLocations (Id) ON DELETE CASCADE
                                                        ON UPDATE CASCADE
                                                        NOT NULL,
                    Priority INTEGER NOT NULL
                )"),

                new DatabaseSchemaItem("FolderBackupLocations", "FolderBackupLocations", DatabaseSchemaItemType.Table,
                @"CREATE TABLE FolderBackupLocations (
                    Id   TEXT PRIMARY KEY REFERENCES BackupLocations (Id) ON DELETE CASCADE ON UPDATE CASCADE NOT NULL COLLATE NOCASE,
                    Path TEXT COLLATE NOCASE NOT NULL
                )"),

                new DatabaseSchemaItem("AzureBackupLocations", "AzureBackupLocations", DatabaseSchemaItemType.Table,
                @"CREATE TABLE AzureBackupLocations (
                    Id                TEXT PRIMARY KEY REFERENCES BackupLocations (Id) ON DELETE CASCADE ON UPDATE CASCADE NOT NULL COLLATE NOCASE,
                    ConnectionString  TEXT COLLATE NOCASE UNIQUE NOT NULL
                )"),

                new DatabaseSchemaItem("AzureSasBackupLocations", "AzureSasBackupLocations", DatabaseSchemaItemType.Table,
                @"CREATE TABLE AzureSasBackupLocations (
                    Id                TEXT PRIMARY KEY REFERENCES BackupLocations (Id) ON DELETE CASCADE ON UPDATE CASCADE NOT NULL COLLATE NOCASE,
                    SasTokens         TEXT COLLATE NOCASE UNIQUE NOT NULL
                )")
            };
        }

        protected override uint GetSchemaVersion()
        {
            return CurrentSchemaVersion;
        }

        /// <summary>
        /// Each block handles one version and raises previousVersion, so later blocks see the new
        /// value. For example, 1 creates AzureBackupLocations, becomes 2, then creates
        /// AzureSasBackupLocations and becomes 3. Starting at 2 runs only the second block.
        /// </summary>
        protected override void UpgradeSchema(uint previousVersion)
        {
            if (previousVersion == 1)
            {
                this.Tracer.Info("Upgrading schema from version 1 to 2");
                SQLiteCommand sqlCreateAzureBackupLocations = this.PrepareSql(
                    @"CREATE TABLE AzureBackupLocations (
                Id                TEXT PRIMARY KEY REFERENCES BackupLocations (Id) ON DELETE CASCADE ON UPDATE CASCADE NOT NULL COLLATE NOCASE,
                ConnectionString  TEXT COLLATE NOCASE UNIQUE NOT NULL)");
                sqlCreateAzureBackupLocations.ExecuteNonQuery();
                previousVersion = previousVersion + 1;
                this.Tracer.Info($"Database version now is {previousVersion}.");
            }

            if (previousVersion == 2)
            {
                this.Tracer.Info("Upgrading schema from version 2 to 3");
                SQLiteCommand sqlCreateAzureSasBackupLocations = this.PrepareSql(
                    @"CREATE TABLE AzureSasBackupLocations (
                Id                TEXT PRIMARY KEY REFERENCES BackupLocations (Id) ON DELETE CASCADE ON UPDATE CASCADE NOT NULL COLLATE NOCASE,
                SasTokens         TEXT COLLATE NOCASE UNIQUE NOT NULL)");
                sqlCreateAzureSasBackupLocations.ExecuteNonQuery();
                previousVersion = previousVersion + 1;
                this.Tracer.Info($"Database version now is {previousVersion}.");
            }

            // Any start value the steps cannot lift to 3 lands here. For example, 0 or 5 skips
            // both blocks and throws.
            if (previousVersion != CurrentSchemaVersion)
            {
                throw new NotSupportedException($"Upgrade from version {previousVersion} is not supported yet.");
            }
        }

        /// <summary>
        /// Key under which the service ID is kept through the base class indexer, as GUID text.
        /// </summary>
        public const string ServiceIdKey = "StoreServiceId";

        /// <summary>
        /// Guid.Empty means the value has not been read from the database yet.
        /// </summary>
        private Guid cachedStoreServiceId;
        public Guid StoreServiceId
        {
            get
            {
                // The first get reads the key and parses it. Later gets return the cached value
                // without touching the database.
                if (this.cachedStoreServiceId == Guid.Empty)
                {
                    // Guid.Parse throws if the stored text is not a valid GUID.
                    this.cachedStoreServiceId = Guid.Parse(this[ServiceIdKey]);
                }
                return this.cachedStoreServiceId;
            }
            set
            {
                // Writing the value the cache already holds does nothing. Setting Guid.Empty
                // before the first read therefore writes nothing either.
                if (this.cachedStoreServiceId != value)
                {
                    this.Tracer.Info($"Setting service ID {value}");
                    this[ServiceIdKey] = value.ToString();
                    this.cachedStoreServiceId = value;
                }
            }
        }

        protected override void PostCreateInitialization()
        {
            base.PostCreateInitialization();

            // Runs after the base initialization. It goes through the setter, so a new random ID
            // is both stored under ServiceIdKey and cached.
            this.StoreServiceId = Guid.NewGuid();
        }

        /// <summary>
        /// Lazy iterator: the query runs only when enumeration starts, and the reader is disposed
        /// when enumeration finishes or the enumerator is disposed.
        /// </summary>
        public IEnumerable<BackupLocation> GetBackupLocations()
        {
            SQLiteCommand getLocationsSql = this.PrepareSql(
@"SELECT Id, BackupLocationType, Name, PoolId FROM BackupLocations");
            using (SQLiteDataReader reader = getLocationsSql.ExecuteReader())
            {
                while (reader.Read())
                {
                    // A NULL PoolId becomes Guid.Empty. This mirrors Insert, which stores
                    // Guid.Empty as NULL, so Guid.Empty means "not in a pool".
                    yield return new BackupLocation
                    {
                        Id = Guid.Parse(reader.GetString(0)),
                        BackupLocationType = (BackupLocationType)reader.GetInt32(1),
                        Name = reader.IsDBNull(2) ? null : reader.GetString(2),
                        PoolId = reader.IsDBNull(3) ? Guid.Empty : Guid.Parse(reader.GetString(3))
                    };
                }
            }
        }

        /// <summary>
        /// Lazy iterator over Local and Network paths, keyed by the same Id as the location's
        /// BackupLocations row.
        /// </summary>
        public IEnumerable<FolderBackupLocation> GetFolderBackupLocations()
        {
            SQLiteCommand getLocationsSql = this.PrepareSql(
@"SELECT FolderBackupLocations.Id, Path FROM FolderBackupLocations");
            using (SQLiteDataReader reader = getLocationsSql.ExecuteReader())
            {
                while (reader.Read())
                {
                    yield return new FolderBackupLocation
                    {
                        Id = reader.GetGuid(0),
                        Path = reader.GetString(1)
                    };
                }
            }
        }

        public IEnumerable<AzureBackupLocation> GetAzureBackupLocations()
        {
            SQLiteCommand getLocationsSql = this.PrepareSql(
@"SELECT AzureBackupLocations.Id, ConnectionString FROM AzureBackupLocations");
            using (SQLiteDataReader reader = getLocationsSql.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The column holds encrypted text, so the decrypted connection string exists
                    // only in the returned object.
                    yield return new AzureBackupLocation
                    {
                        Id = reader.GetGuid(0),
                        ConnectionString = this.protectedData.Decrypt(reader.GetString(1))
                    };
                }
            }
        }

        /// <summary>
        /// Each row holds an encrypted JSON map from RealmResource to token string. Reading it
        /// reverses Insert: decrypt first, then deserialize.
        /// </summary>
        public IEnumerable<AzureSasBackupLocation> GetAzureSasBackupLocations()
        {
            SQLiteCommand getLocationsSql = this.PrepareSql(
@"SELECT AzureSasBackupLocations.Id, SasTokens FROM AzureSasBackupLocations");
            using (SQLiteDataReader reader = getLocationsSql.ExecuteReader())
            {
                while (reader.Read())
                {
                    var locationId = reader.GetGuid(0);
                    var sasTokens = this.protectedData.Decrypt(reader.GetString(1));
                    yield return new AzureSasBackupLocation
                    {
                        Id = locationId,
                        SasTokens = JsonSerializerHelper.DeserializeFromString<IDictionary<RealmResource, string>>(sasTokens)
                    };
                }
            }
        }

        /// <summary>
        /// Lazy iterator yielding each member's location Id with its priority. Priorities are
        /// numbered from 1 within a pool by ConfigManager.
        /// </summary>
        public IEnumerable<Wrappers.PoolMember> GetPoolMembers()
        {
            SQLiteCommand getLocationsSql = this.PrepareSql(
@"SELECT Id, Priority FROM PoolMembers");
            using (SQLiteDataReader reader = getLocationsSql.ExecuteReader())
            {
                while (reader.Read())
                {
                    yield return new Wrappers.PoolMember
                    {
                        BackupLocationId = Guid.Parse(reader.GetString(0)),
                        Priority = reader.GetInt32(1)
                    };
                }
            }
        }

        /// <summary>
        /// Writes only the common row. The caller must insert the matching detail row after it,
        /// because detail tables reference this Id.
        /// </summary>
        public void Insert(BackupLocation location)
        {
            if (location.Id == Guid.Empty)
            {
                throw new ArgumentException("Location ID cannot be empty");
            }

            // Only these five types have a detail table or pool handling. Any other enum value
            // throws before anything is written.
            if (location.BackupLocationType != BackupLocationType.Network
                && location.BackupLocationType != BackupLocationType.DriveRotation
                && location.BackupLocationType != BackupLocationType.Local
                && location.BackupLocationType != BackupLocationType.Azure
                && location.BackupLocationType != BackupLocationType.AzureSas)
            {
                throw new NotSupportedException($"Backup location type not supported: {location.BackupLocationType}");
            }

            // PoolId Guid.Empty is stored as NULL. This keeps the self-reference valid and lets
            // TryDeleteBackupLocation select top-level rows with PoolId IS NULL.
            using (SQLiteCommand insertLocationSql = this.PrepareSql(
                "INSERT INTO BackupLocations (Id, BackupLocationType, Name, PoolId) VALUES (@Id, @BackupLocationType, @Name, @PoolId)",
                new SqlParameter("@Id", DbType.String, location.Id),
                new SqlParameter("@BackupLocationType", DbType.Int32, (int)location.BackupLocationType),
                new SqlParameter("@Name", DbType.String, location.Name),
                new SqlParameter("@PoolId", DbType.String, location.PoolId == Guid.Empty ? (object)null : location.PoolId)))
            {
                int rowsAffected = insertLocationSql.ExecuteNonQuery();
                // Anything other than exactly one inserted row is treated as a failure and throws.
                if (rowsAffected != 1)
                {
                    throw new InvalidOperationException($"INSERT affected {rowsAffected} rows instead of 1");
                }
            }
        }

        public void Insert(FolderBackupLocation location)
        {
            if (location.Id == Guid.Empty)
            {
                throw new ArgumentException("Location ID cannot be empty");
            }

            int rowsAffected = this.PrepareSql(
                "INSERT INTO FolderBackupLocations (Id, Path) VALUES (@Id, @Path)",
                new SqlParameter("@Id", DbType.String, location.Id),
                new SqlParameter("@Path", DbType.String, location.Path)).ExecuteNonQuery();
            if (rowsAffected != 1)
            {
                throw new InvalidOperationException($"INSERT affected {rowsAffected} rows instead of 1");
            }
        }

        /// <summary>
        /// The connection string is encrypted before it reaches the parameter, so only ciphertext
        /// is stored.
        /// </summary>
        public void Insert(AzureBackupLocation location)
        {
            if (location.Id == Guid.Empty)
            {
                throw new ArgumentException("Location ID cannot be empty");
            }

            int rowsAffected = this.PrepareSql(
                "INSERT INTO AzureBackupLocations (Id, ConnectionString) VALUES (@Id, @ConnectionString)",
                new SqlParameter("@Id", DbType.String, location.Id),
                new SqlParameter("@ConnectionString", DbType.String, this.protectedData.Encrypt(location.ConnectionString))).ExecuteNonQuery();
            if (rowsAffected != 1)
            {
                throw new InvalidOperationException($"INSERT affected {rowsAffected} rows instead of 1");
            }
        }

        public void Insert(AzureSasBackupLocation location)
        {
            if (location.Id == Guid.Empty)
            {
                throw new ArgumentException("Location ID cannot be empty");
            }
            // The token map is turned into JSON and then encrypted, the reverse of
            // GetAzureSasBackupLocations.
            var serializedSasTokens = JsonSerializerHelper.SerializeToString(location.SasTokens);
            int rowsAffected = this.PrepareSql(
                "INSERT INTO AzureSasBackupLocations (Id, SasTokens) VALUES (@Id, @SasTokens)",
                new SqlParameter("@Id", DbType.String, location.Id),
                new SqlParameter("@SasTokens", DbType.String, this.protectedData.Encrypt(serializedSasTokens))).ExecuteNonQuery();
            if (rowsAffected != 1)
            {
                throw new InvalidOperationException($"INSERT affected {rowsAffected} rows instead of 1");
            }
        }

        /// <summary>
        /// The guard checks BackupLocationId, while the row is written with Id.
        /// </summary>
        public void Insert(Wrappers.PoolMember poolMember)
        {
            if (poolMember.BackupLocationId == Guid.Empty)
            {
                throw new ArgumentException("Location ID cannot be empty");
            }

            int rowsAffected = this.PrepareSql(
                "INSERT INTO PoolMembers (Id, Priority) VALUES (@Id, @Priority)",
                new SqlParameter("@Id", DbType.String, poolMember.Id),
                new SqlParameter("@Priority", DbType.Int32, poolMember.Priority)).ExecuteNonQuery();
            if (rowsAffected != 1)
            {
                throw new InvalidOperationException($"INSERT affected {rowsAffected} rows instead of 1");
            }
        }

        /// <summary>
        /// Deletes only a top-level row (PoolId IS NULL). Passing a pool member's Id matches
        /// nothing and returns false. Deleting a pool relies on the declared cascades to remove its
        /// member and detail rows.
        /// </summary>
        public bool TryDeleteBackupLocation(Guid backupLocationId)
        {
            var rowsAffected = this.PrepareSql(
                "DELETE FROM BackupLocations WHERE Id=@Id AND PoolId IS NULL",
                new SqlParameter("@Id", DbType.String, backupLocationId)).ExecuteNonQuery();
            // Id is the primary key, so a well-formed table yields 0 or 1; any other count throws
            // instead of returning.
            if (rowsAffected < 0 || rowsAffected > 1)
            {
                throw new InvalidOperationException($"DELETE affected {rowsAffected} rows");
            }
            return rowsAffected == 1;
        }
    }
}
