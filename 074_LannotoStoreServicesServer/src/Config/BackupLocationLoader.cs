/*
 * Builds backup location objects from the configuration database and keeps each one, keyed by id,
 * for the life of the loader. Each wrapper table is read once, on first use, under the monitor
 * passed in by the caller, and then served from an array. Load finds the row for an id, checks
 * that its pool membership agrees with the pool argument, and builds a concrete location from the
 * matching type-specific row. Drive rotation pools get a deferred member sequence that loads each
 * member through Load with the pool attached, so members reach the cache only when that sequence
 * is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using BackupLocation = Lannoto.Store.Contracts.Locations.BackupLocation;

namespace Lannoto.Store.Services.Server.Config
{
    class BackupLocationLoader
    {
        /// <summary>
        /// Cache of built locations by id, filled by Load and returned as is from
        /// LoadBackupLocations, so that caller holds the same dictionary that later loads add to.
        /// </summary>
        private readonly Dictionary<Guid, BackupLocation> locations = new Dictionary<Guid, BackupLocation>();
        private IList<Wrappers.BackupLocation> backupLocationWrappers;
        private IList<Wrappers.FolderBackupLocation> folderLocationWrappers;
        private IList<Wrappers.AzureBackupLocation> azureLocationWrappers;
        private IList<Wrappers.AzureSasBackupLocation> azureSasLocationWrappers;
        private IList<Wrappers.PoolMember> poolMemberWrappers;
        private readonly ConfigDatabase configDatabase;
        /// <summary>
        /// Lock object supplied by the caller, so the same monitor can guard other users of
        /// configDatabase; every lazy table read below takes it.
        /// </summary>
        private object configDatabaseMonitor;

        public BackupLocationLoader(ConfigDatabase configDatabase, object configDatabaseMonitor)
        {
            this.configDatabase = configDatabase;
            this.configDatabaseMonitor = configDatabaseMonitor;
        }

        public IEnumerable<Wrappers.BackupLocation> GetBackupLocationWrappers()
        {
            // Double-checked lazy read: the outer test skips the lock once the array exists, and
            // the inner test stops a thread that waited on the lock from reading the table again.
            // ToArray materializes the rows so later enumerations do not query the database.
            if (backupLocationWrappers == null)
            {
                lock (configDatabaseMonitor)
                {
                    if (backupLocationWrappers == null)
                    {
                        backupLocationWrappers = configDatabase.GetBackupLocations().ToArray();
                    }
                }
            }
            return backupLocationWrappers;
        }

        private Wrappers.BackupLocation GetBackupLocationWrapper(Guid id)
        {
            // Single throws InvalidOperationException when no row, or more than one row, has the
            // id, so an unknown id fails here instead of yielding null.
            return GetBackupLocationWrappers().Single(blw => blw.Id == id);
        }

        private IEnumerable<Wrappers.FolderBackupLocation> GetFolderLocationWrappers()
        {
            if (folderLocationWrappers == null)
            {
                lock (configDatabaseMonitor)
                {
                    if (folderLocationWrappers == null)
                    {
                        folderLocationWrappers = configDatabase.GetFolderBackupLocations().ToArray();
                    }
                }
            }
            return folderLocationWrappers;
        }

        private IEnumerable<Wrappers.AzureBackupLocation> GetAzureLocationWrappers()
        {
            if (azureLocationWrappers == null)
            {
                lock (configDatabaseMonitor)
                {
                    if (azureLocationWrappers == null)
                    {
                        azureLocationWrappers = configDatabase.GetAzureBackupLocations().ToArray();
                    }
                }
            }
            return azureLocationWrappers;
        }

        private IEnumerable<Wrappers.AzureSasBackupLocation> GetAzureSasLocationWrappers()
        {
            if (azureSasLocationWrappers == null)
            {
                lock (configDatabaseMonitor)
                {
                    if (azureSasLocationWrappers == null)
                    {
                        azureSasLocationWrappers = configDatabase.GetAzureSasBackupLocations().ToArray();
                    }
                }
            }
            return azureSasLocationWrappers;
        }

        private Wrappers.FolderBackupLocation GetFolderLocationWrapper(Guid id)
        {
            return GetFolderLocationWrappers().Single(blw => blw.Id == id);
        }

        private Wrappers.AzureBackupLocation GetAzureLocationWrapper(Guid id)
        {
            return GetAzureLocationWrappers().Single(blw => blw.Id == id);
        }

        private Wrappers.AzureSasBackupLocation GetAzureSasLocationWrapper(Guid id)
        {
            return GetAzureSasLocationWrappers().Single(blw => blw.Id == id);
        }

        private IEnumerable<Wrappers.PoolMember> GetPoolMemberWrappers()
        {
            if (poolMemberWrappers == null)
            {
                lock (configDatabaseMonitor)
                {
                    if (poolMemberWrappers == null)
                    {
                        poolMemberWrappers = configDatabase.GetPoolMembers().ToArray();
                    }
                }
            }
            return poolMemberWrappers;
        }

        private Wrappers.PoolMember GetPoolMemberWrapper(Guid backupLocationId)
        {
            // Member rows are matched by BackupLocationId; a pool location with no member row, or
            // with two, makes Single throw.
            return GetPoolMemberWrappers().Single(pmw => pmw.BackupLocationId == backupLocationId);
        }

        private IEnumerable<Guid> GetPoolMemberBackupLocationIds(Guid poolId)
        {
            // Orders a pool's members by Priority ascending, breaking ties by Guid order; for
            // example priorities 2, 1, 1 give the two priority-1 members first, in id order, then
            // the priority-2 one. The query is deferred and runs again each time the result is
            // enumerated.
            return GetBackupLocationWrappers()
                .Where(blw => blw.PoolId == poolId)
                .Select(blw => new { blw, pmw = GetPoolMemberWrapper(blw.Id) })
                .OrderBy(x => x.pmw.Priority)
                .ThenBy(x => x.blw.Id)
                .Select(x => x.blw.Id);
        }

        public BackupLocation Load(Guid locationId, BackupLocationPool pool = null)
        {
            // A cached location is returned without checking the pool argument, so the membership
            // checks below run only on the first load of an id.
            if (locations.TryGetValue(locationId, out BackupLocation loc))
            {
                return loc;
            }

            Wrappers.BackupLocation wrapper = GetBackupLocationWrapper(locationId);

            // sanity check nesting pool
            if (wrapper.IsPoolMember)
            {
                // A pool member may only be loaded with its own pool passed in, which is how the
                // pool's member sequence calls this method; loading a member directly with no pool
                // throws.
                if (pool is null || pool.Id != wrapper.PoolId)
                {
                    throw new InvalidOperationException(string.Format(
                        "Pool mismatch for location {0} (pool {1}) to pool {2}", wrapper.Id, wrapper.PoolId, pool?.Id));
                }
            }
            else if (!(pool is null))
            {
                // A location that is not a pool member must be loaded with no pool.
                throw new InvalidOperationException(string.Format(
                    "Cannot attach location {0} to pool {1}", wrapper.Id, pool.Id));
            }

            switch (wrapper.BackupLocationType)
            {
                case BackupLocationType.Network:
                    Wrappers.FolderBackupLocation fblw = GetFolderLocationWrapper(locationId);
                    loc = new NetworkBackupLocation
                    {
                        Id = locationId,
                        BackupLocationType = BackupLocationType.Network,
                        Name = wrapper.Name,
                        BackupLocationPool = pool,
                        Path = fblw.Path
                    };
                    
                    break;
                case BackupLocationType.Local:
                    Wrappers.FolderBackupLocation fblw2 = GetFolderLocationWrapper(locationId);
                    loc = new DriveBackupLocation
                    {
                        Id = locationId,
                        BackupLocationType = BackupLocationType.Local,
                        Name = wrapper.Name,
                        BackupLocationPool = pool,
                        Path = fblw2.Path
                    };
                    
                    break;
                case BackupLocationType.DriveRotation:
                    // A pool row that is itself a member got past the check above with a matching
                    // pool, so this rejects a pool listed inside another pool.
                    if (wrapper.IsPoolMember)
                    {
                        throw new InvalidOperationException(string.Format("Pool {0} is nested in pool {1}", wrapper.Id, wrapper.PoolId));
                    }
                    BackupLocationPool thisPool = new BackupLocationPool
                    {
                        Id = locationId,
                        BackupLocationType = BackupLocationType.DriveRotation,
                        Name = wrapper.Name,
                        BackupLocationPool = pool
                    };
                    // Select is deferred: members are loaded, and added to locations, only when
                    // PoolMembers is enumerated, which happens after thisPool itself is cached at
                    // the end of this method; later enumerations hit the cache for each member.
                    thisPool.PoolMembers = GetPoolMemberBackupLocationIds(locationId)
                        .Select(memberId => Load(memberId, thisPool));
                    loc = thisPool;
                    break;
                case BackupLocationType.Azure:
                    Wrappers.AzureBackupLocation albw = GetAzureLocationWrapper(locationId);
                    loc = new AzureBackupLocation(BackupLocationType.Azure)
                    {
                        Id = locationId,
                        BackupLocationType = BackupLocationType.Azure,
                        Name = wrapper.Name,
                        BackupLocationPool = pool,
                        ConnectionString = albw.ConnectionString
                    };
                    break;
                case BackupLocationType.AzureSas:
                    Wrappers.AzureSasBackupLocation asalw = GetAzureSasLocationWrapper(locationId);
                    loc = new AzureSasBackupLocation
                    {
                        Id = locationId,
                        BackupLocationType = BackupLocationType.AzureSas,
                        Name = wrapper.Name,
                        BackupLocationPool = pool,
                        SasTokens = asalw.SasTokens
                    };
                    break;
                default:
                    throw new NotSupportedException(string.Format(
                        "Backup location {0} has unsupported type {1}", wrapper.Id, wrapper.BackupLocationType));
            }

            // Add throws ArgumentException if the id is already present; the early return at the
            // top keeps a repeated call for one id from reaching here.
            locations.Add(locationId, loc);
            return loc;
        }

        public IEnumerable<Guid> GetBackupLocationIds(bool includePoolMembers = false)
        {
            IEnumerable<Wrappers.BackupLocation> blws = GetBackupLocationWrappers();
            // Pool members are left out by default, since Load rejects them unless their pool is
            // passed.
            if (!includePoolMembers)
            {
                blws = blws.Where(blw => !blw.IsPoolMember);
            }
            return blws.Select(blw => blw.Id);
        }

        /// <summary>
        /// Load all Backup Locations which are not members of pools
        /// </summary>
        /// <returns>Dictionary of loaded Backup Locations (the operation result)</returns>
        internal Dictionary<Guid, BackupLocation> LoadBackupLocations()
        {
            // Only top-level locations are loaded here; pool members enter the returned dictionary
            // only after their pool's PoolMembers sequence has been enumerated.
            foreach (Guid locationId in GetBackupLocationIds())
            {
                Load(locationId);
            }

            return locations;
        }
    }
}
