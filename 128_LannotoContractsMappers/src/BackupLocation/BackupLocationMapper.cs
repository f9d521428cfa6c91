/*
 * Converts backup location and pool data in both directions between the SharedContracts config
 * model and the ConfigCache storage model. On the SharedContracts side each location kind is its
 * own type (local, network, server, cloud, S3). On the ConfigCache side there is one flat
 * BackupLocation row, told apart by LocationType and reusing some columns across kinds. The
 * cache-to-contract direction picks the concrete type from LocationType. The contract-to-cache
 * direction reads LocationType, casts to the matching subtype and stamps the caller's pool id on
 * every row. Connected hosts travel into the cache only as an id, and are rebuilt on the way back
 * either from a passed Host or from a database lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Mappers.BackupLocation
{
    using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;

    public static class BackupLocationMapper
    {
        #region ConfigCache
        /// <summary>
        /// Keeps only the id of the connected host in ConnectedToHostFk, which is null when no host
        /// is attached. Shared-as credentials are converted with CredentialMapper.ToCredential.
        /// Columns used by other kinds, such as UncPath or ServerType, keep their defaults.
        /// </summary>
        public static Contracts.Data.ConfigCache.BackupLocation ToLocalBackupLocation(this LocalBackupLocation location, string poolId)
        {
            return new Contracts.Data.ConfigCache.BackupLocation
            {
                BackupLocationPoolFk = poolId,
                BackupLocationId = location.ID,
                LocationType = LocationType.Local,
                Description = location.Description,
                Priority = location.Priority,
                VolumeName = location.VolumeName,
                VolumeSerialNumber = location.VolumeSerialNumber,
                DeviceId = location.DeviceId,
                Filesystem = location.FileSystem,
                Directory = location.Directory,
                Size = location.Size,
                SharedAsPath = location.SharedAsPath,
                Credential = Credential.CredentialMapper.ToCredential(location.SharedAsCredentials),
                ConnectedToHostFk = location.ConnectedToHost?.ID
            };
        }

        /// <summary>
        /// Uses only the common fields plus Size, UncPath and the converted credential, with
        /// LocationType fixed to Network.
        /// </summary>
        public static Contracts.Data.ConfigCache.BackupLocation ToBackupLocation(this NetworkBackupLocation location,
            string poolId)
        {
            return new Contracts.Data.ConfigCache.BackupLocation
            {
                BackupLocationPoolFk = poolId,
                BackupLocationId = location.ID,
                LocationType = LocationType.Network,
                Description = location.Description,
                Priority = location.Priority,
                Size = location.Size,
                UncPath = location.UncPath,
                Credential = Credential.CredentialMapper.ToCredential(location.Credential)
            };
        }

        /// <summary>
        /// The ServerType enum is stored as its int value, and ToServerBackupLocation casts that
        /// int back.
        /// </summary>
        public static Contracts.Data.ConfigCache.BackupLocation ToBackupLocation(this ServerBackupLocation location,
            string poolId)
        {
            return new Contracts.Data.ConfigCache.BackupLocation
            {
                BackupLocationPoolFk = poolId,
                BackupLocationId = location.ID,
                LocationType = LocationType.Server,
                Description = location.Description,
                Priority = location.Priority,
                Credential = Credential.CredentialMapper.ToCredential(location.Credential),
                ServerType = (int) location.ServerType,
                SeedingThreshold = location.SeedingThreshold,
                ControlPort = location.ControlPort,
                DataPort = location.DataPort,
                ReplicationDataPort = location.ReplicationDataPort,
                ServerAddress = location.ServerAddress
            };
        }
        
        /// <summary>
        /// There are no cloud-specific columns, so the cloud type goes into ServerType as an int
        /// and the container name into VolumeName. ToCloudBackupLocation reads these same columns
        /// back.
        /// </summary>
        public static Contracts.Data.ConfigCache.BackupLocation ToBackupLocation(this CloudBackupLocation location,
            string poolId)
        {
            return new Contracts.Data.ConfigCache.BackupLocation
            {
                BackupLocationPoolFk = poolId,
                BackupLocationId = location.ID,
                LocationType = LocationType.Cloud,
                Description = location.Description,
                Priority = location.Priority,
                Credential = Credential.CredentialMapper.ToCredential(location.Credential),
                ServerType = (int)location.CloudType,
                VolumeName = location.ContainerName,
                IsImmutable = location.IsImmutable,
                ImmutableRetentionDays = location.ImmutableRetentionDays
            };
        }

        /// <summary>
        /// Reuses columns: bucket name goes into VolumeName, region into DeviceId and the S3 type
        /// into ServerType as an int. For example, a bucket "b1" in region "r1" becomes VolumeName
        /// "b1" and DeviceId "r1", and ToS3BackupLocation turns them back into BucketName and
        /// Region.
        /// </summary>
        public static Contracts.Data.ConfigCache.BackupLocation ToBackupLocation(this S3BackupLocation location,
            string poolId)
        {
            return new Contracts.Data.ConfigCache.BackupLocation
            {
                BackupLocationPoolFk = poolId,
                BackupLocationId = location.ID,
                LocationType = LocationType.S3,
                Description = location.Description,
                Priority = location.Priority,
                Credential = Credential.CredentialMapper.ToCredential(location.Credential),
                ServerType = (int)location.S3Type,
                VolumeName = location.BucketName,
                DeviceId = location.Region,
                IsImmutable = location.IsImmutable,
                ImmutableRetentionDays = location.ImmutableRetentionDays
            };
        }

        #endregion



        #region SharedContracts

        /// <summary>
        /// ConnectedToHostFk is not read here, so the host comes only from the optional argument.
        /// Without it ConnectedToHost is null even if the row names a host. The
        /// IConfigCacheDatabase overload of ToBackupLocationPool fills that gap afterwards by
        /// looking the host up.
        /// </summary>
        public static LocalBackupLocation ToLocalBackupLocation(this Contracts.Data.ConfigCache.BackupLocation location,
            Host host = null)
        {
            return new LocalBackupLocation
            {
                BackupLocationPoolId = location.BackupLocationPoolFk,
                ID = location.BackupLocationId,
                Description = location.Description,
                Priority = location.Priority,

                VolumeName = location.VolumeName,
                VolumeSerialNumber = location.VolumeSerialNumber,
                DeviceId = location.DeviceId,
                FileSystem = location.Filesystem,
                Directory = location.Directory,
                Size = location.Size,
                SharedAsPath = location.SharedAsPath,
                SharedAsCredentials = Credential.CredentialMapper.ToNetworkCredential(location.Credential),
                ConnectedToHost = host == null ? null : Host.CopyAsBackupLocationParentHost(host)
            };
        }

        /// <summary>
        /// Mirrors the network forward mapping, converting the stored credential with
        /// ToNetworkCredential.
        /// </summary>
        public static NetworkBackupLocation ToNetworkBackupLocation(this Contracts.Data.ConfigCache.BackupLocation location)
        {
            return new NetworkBackupLocation
            {
                BackupLocationPoolId = location.BackupLocationPoolFk,
                ID = location.BackupLocationId,
                Description = location.Description,
                Priority = location.Priority,

                Size = location.Size,
                UncPath = location.UncPath,
                Credential = Credential.CredentialMapper.ToNetworkCredential(location.Credential)
            };
        }

        /// <summary>
        /// The int in ServerType is cast straight to ServerBackupLocationType, and a C# enum cast
        /// accepts any int value, defined or not. The credential comes back as a user-account
        /// credential.
        /// </summary>
        public static ServerBackupLocation ToServerBackupLocation(this Contracts.Data.ConfigCache.BackupLocation location)
        {
            return new ServerBackupLocation
            {
                BackupLocationPoolId = location.BackupLocationPoolFk,
                ID = location.BackupLocationId,
                Description = location.Description,
                Priority = location.Priority,

                Credential = Credential.CredentialMapper.ToUserAccountCredential(location.Credential),
                ServerType = (ServerBackupLocationType) location.ServerType,
                SeedingThreshold = location.SeedingThreshold,
                ControlPort = location.ControlPort,
                DataPort = location.DataPort,
                ReplicationDataPort = location.ReplicationDataPort,
                ServerAddress = location.ServerAddress
            };
        }

        /// <summary>
        /// Reads the cloud type from ServerType and the container name from VolumeName, matching
        /// the forward cloud mapping.
        /// </summary>
        public static CloudBackupLocation ToCloudBackupLocation(this Contracts.Data.ConfigCache.BackupLocation location)
        {
            return new CloudBackupLocation
            {
                BackupLocationPoolId = location.BackupLocationPoolFk,
                ID = location.BackupLocationId,
                Description = location.Description,
                Priority = location.Priority,

                Credential = Credential.CredentialMapper.ToUserAccountCredential(location.Credential),
                CloudType = (CloudBackupLocation.CloudBackupLocationType) location.ServerType,
                ContainerName = location.VolumeName,
                IsImmutable = location.IsImmutable,
                ImmutableRetentionDays = location.ImmutableRetentionDays
            };
        }

        /// <summary>
        /// Undoes the forward S3 column reuse: VolumeName becomes BucketName, DeviceId becomes
        /// Region, and ServerType is cast to the S3 type.
        /// </summary>
        public static S3BackupLocation ToS3BackupLocation(this Contracts.Data.ConfigCache.BackupLocation location)
        {
            return new S3BackupLocation
            {
                BackupLocationPoolId = location.BackupLocationPoolFk,
                ID = location.BackupLocationId,
                Description = location.Description,
                Priority = location.Priority,

                Credential = Credential.CredentialMapper.ToS3AccountCredential(location.Credential),
                S3Type = (Store.Contracts.S3BackupLocationType) location.ServerType,
                BucketName = location.VolumeName,
                Region = location.DeviceId,
                IsImmutable = location.IsImmutable,
                ImmutableRetentionDays = location.ImmutableRetentionDays
            };
        }

        #region Extensions

        /// <summary>
        /// A null sequence returns null, not an empty list. Each item is mapped with no host, so
        /// local locations come back without ConnectedToHost.
        /// </summary>
        public static List<Vmb.SharedContracts.Data.Config.BackupLocation> ToBackupLocations(
            this IEnumerable<Contracts.Data.ConfigCache.BackupLocation> locations)
        {
            return locations?.Select(s => s.ToBackupLocation()).ToList();
        }

        /// <summary>
        /// Chooses the concrete SharedContracts type from LocationType. For example, a row with
        /// LocationType.Cloud and VolumeName "c" becomes a CloudBackupLocation whose ContainerName
        /// is "c". A null row returns null.
        /// </summary>
        public static Vmb.SharedContracts.Data.Config.BackupLocation ToBackupLocation(this Contracts.Data.ConfigCache.BackupLocation location, Host host = null)
        {
            if (location == null)
            {
                return null;
            }
            
            switch (location.LocationType)
            {
                case LocationType.Local:
                    // Local is the only kind that takes the host argument; the other branches drop
                    // it.
                    return location.ToLocalBackupLocation(host);
                case LocationType.Network:
                    return location.ToNetworkBackupLocation();
                case LocationType.Server:
                    return location.ToServerBackupLocation();
                case LocationType.Cloud:
                    return location.ToCloudBackupLocation();
                case LocationType.S3:
                    return location.ToS3BackupLocation();
                default:
                    // Any LocationType value not listed above ends here with an exception rather
                    // than a partial object.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Copies the pool flags and maps its locations without host information.
        /// pool.BackupLocation has to be non-null, because LINQ Select throws ArgumentNullException
        /// on a null source.
        /// </summary>
        public static BackupLocationPool ToBackupLocationPool(
            this Contracts.Data.ConfigCache.BackupLocationPool pool)
        {
            if (pool == null)
            {
                return null;
            }
            
            var backupLocationPool = new BackupLocationPool
            {
                ID = pool.BackupLocationPoolId,
                IsDefault = pool.IsDefault,
                IsPrimary = pool.IsPrimary,
                IsCMCManaged = pool.IsCMCManaged,
                OffsiteServerId = pool.OffsiteServerId,
                PoolLabel = pool.Label,
                PriorityType = pool.PriorityType,
                BackupLocations = pool.BackupLocation.Select(s => s.ToBackupLocation()).ToList(),
                BackupPriority = pool.BackupPriority
            };

            return backupLocationPool;
        }

        /// <summary>
        /// Converts a BackupLocationPool from ConfigCache into SharedContracts
        /// </summary>
        /// <param name="pool">BackupLocationPool</param>
        /// <param name="configCache">ConfigCache Database</param>
        /// <returns>SharedContract BackupLocationPool</returns>
        public static BackupLocationPool ToBackupLocationPool(
            this Contracts.Data.ConfigCache.BackupLocationPool pool, Contracts.Interfaces.Database.IConfigCacheDatabase configCache)
        {
            if (pool == null)
            {
                return null;
            }

            // Builds the pool with the host-less overload first, then patches ConnectedToHost onto
            // the local locations in the loop below.
            var backupLocationPool = pool.ToBackupLocationPool();
                              
            // Keeps only local rows whose host foreign key has non-whitespace content, since only
            // those can have a connected host to resolve.
            var backupLocationWithHostId = from l in pool.BackupLocation
                where l.LocationType == LocationType.Local && !string.IsNullOrWhiteSpace(l.ConnectedToHostFk)
                select l;
            
            foreach(var backupLocation in backupLocationWithHostId)
            {
                // First throws InvalidOperationException when the cache has no host with that id.
                // The mapped location is then found by matching BackupLocationId and cast to
                // LocalBackupLocation, because the filter above selected only local rows. Its
                // ConnectedToHost is built field by field from the cache host row, and HostPorts
                // is copied into a new list.
                var connectedHost = configCache.Host.First(f => f.Id == backupLocation.ConnectedToHostFk);
                ((LocalBackupLocation) backupLocationPool.BackupLocations.First(f => f.ID == backupLocation.BackupLocationId)).ConnectedToHost = new BackupLocationParentHost()
                {
                    ID = connectedHost.Id,
                    HostName = connectedHost.HostName,
                    HostType = connectedHost.HostType,
                    HostLabel = connectedHost.HostLabel,
                    HostPorts = connectedHost.HostPorts.ToList(),
                    Credentials = Credential.CredentialMapper.ToCredential(connectedHost.Credential),
                    AuthenticationToken = connectedHost.AuthenticationToken,
                    HostAddress = connectedHost.HostAddress,
                    ManagedByBackupAgentId = connectedHost.ManagedByBackupAgentId
                };
            }
            // Local locations whose host key is blank keep a null ConnectedToHost from the first
            // mapping pass.
            return backupLocationPool;
        }

        /// <summary>
        /// A null or empty input gives a new empty list. Otherwise the result is a lazy Select, so
        /// pools are converted again on every enumeration. No host lookups are done here.
        /// </summary>
        public static IEnumerable<BackupLocationPool> ToBackupLocationPools(
            this IEnumerable<Contracts.Data.ConfigCache.BackupLocationPool> pools)
        {
            if (pools == null || !pools.Any())
            {
                return new List<BackupLocationPool>();
            }

            return pools.Select(s => s.ToBackupLocationPool());
        }
        #endregion

        #endregion


        #region Reverse Mapping from SharedContracts to ConfigCache

        /// <summary>
        /// Chooses the forward mapper by LocationType and casts to the matching subtype. If the
        /// runtime type does not match LocationType, the cast throws InvalidCastException. A null
        /// argument fails on the LocationType read, since this overload has no null check.
        /// </summary>
        public static Contracts.Data.ConfigCache.BackupLocation ToBackupLocation(this Vmb.SharedContracts.Data.Config.BackupLocation backupLocation,
            string poolId)
        {
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    return ((LocalBackupLocation) backupLocation).ToLocalBackupLocation(poolId);
                case LocationType.Network:
                    return ((NetworkBackupLocation) backupLocation).ToBackupLocation(poolId);
                case LocationType.Server:
                    return ((ServerBackupLocation) backupLocation).ToBackupLocation(poolId);
                case LocationType.Cloud:
                    return ((CloudBackupLocation) backupLocation).ToBackupLocation(poolId);
                case LocationType.S3:
                    return ((S3BackupLocation) backupLocation).ToBackupLocation(poolId);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        #region Extensions

        /// <summary>
        /// The same poolId is stamped on every row. The result is an eager list, and a null input
        /// throws from Select.
        /// </summary>
        public static List<Contracts.Data.ConfigCache.BackupLocation> ToBackupLocations(
            this List<Vmb.SharedContracts.Data.Config.BackupLocation> backupLocations, string poolId)
        {
            return backupLocations.Select(s => s.ToBackupLocation(poolId)).ToList();
        }

        /// <summary>
        /// Passes pool.ID as the pool id, so every stored row's BackupLocationPoolFk equals the
        /// pool's ID whatever BackupLocationPoolId the location itself carries. Connected hosts are
        /// kept only as ids, through the local mapping.
        /// </summary>
        public static Contracts.Data.ConfigCache.BackupLocationPool ToBackupLocationPool(
            this BackupLocationPool pool)
        {
            var backupLocationPool = new Contracts.Data.ConfigCache.BackupLocationPool
            {
                BackupLocationPoolId = pool.ID,
                IsDefault = pool.IsDefault,
                IsPrimary = pool.IsPrimary,
                IsCMCManaged = pool.IsCMCManaged,
                OffsiteServerId = pool.OffsiteServerId,
                Label = pool.PoolLabel,
                PriorityType = pool.PriorityType,
                BackupLocation = pool.BackupLocations.ToBackupLocations(pool.ID),
                BackupPriority = pool.BackupPriority
            };

            return backupLocationPool;
        }

        /// <summary>
        /// Lazy like the opposite direction, but with no null or empty guard: a null sequence
        /// throws ArgumentNullException from Select.
        /// </summary>
        public static IEnumerable<Contracts.Data.ConfigCache.BackupLocationPool> ToBackupLocationPools(
            this IEnumerable<BackupLocationPool> pools)
        {
            return pools.Select(s => s.ToBackupLocationPool());
        }
        #endregion
        #endregion
    }
}
