/*
 * Keeps the service's backup-location configuration in a config database file and serves reads
 * from an in-memory dictionary keyed by location ID. Initialise must run first to open or create
 * the database in the configured folder, and Release closes it. Reads build the dictionary lazily
 * through BackupLocationLoader and hold it only through a weak reference, so it is rebuilt from
 * the database after garbage collection. Upserts and deletes change the database inside a unit of
 * work and then patch the cached dictionary, holding the same monitor that reads use.
 * Drive-rotation pools are written and cached together with their members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Services.Server.Settings;
using Lannoto.Store.Services.Server.Traces;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.ThinDB;

namespace Lannoto.Store.Services.Server.Config
{
    /// <summary>
    /// Thread-safe wrapper around config database.
    /// Contains an in-memory cache of location entities.
    /// </summary>
    internal class ConfigManager : Releasable
    {
        private readonly ITraceSource Tracer = ServiceTracing.Tracer;

        /// <summary>
        /// Static, so one open database is shared by every ConfigManager instance. Initialise sets
        /// it, and Release clears it back to null.
        /// </summary>
        private static ConfigDatabase configDatabase;
        /// <summary>
        /// Per-instance lock object. Every read, write and cache change in this class takes it. It
        /// is also handed to BackupLocationLoader.
        /// </summary>
        private object configDatabaseMonitor = new object();

        private readonly IServiceSettings serviceSettings;

        public Guid StoreServiceId
        {
            get
            {
                // Null before Initialise or after Release.
                if (configDatabase == null)
                {
                    throw new InvalidOperationException("Invalid state");
                }
                return configDatabase.StoreServiceId;
            }
        }

        public ConfigManager(IServiceSettings serviceSettings)
        {
            this.serviceSettings = serviceSettings;
        }

        public void Initialise()
        {
            // A second Initialise without a Release in between is rejected. Because the field is
            // static, this also applies across instances.
            if (configDatabase != null)
            {
                throw new InvalidOperationException("Invalid state");
            }

            string databasePath = Path.Combine(serviceSettings.ConfigFolder, ConfigDatabase.Filename);

            this.Tracer.Info("Loading configuration: " + databasePath);

            ConfigDatabase localLinksDatabase = null;
            try
            {
                // The database is kept in a local until Open succeeds. If Open throws, the catch
                // block can dispose the half-opened object without a failed database being
                // published to the field.
                localLinksDatabase = new ConfigDatabase(databasePath);
                localLinksDatabase.Open(FileMode.OpenOrCreate);

                configDatabase = localLinksDatabase;
                // Clearing the local after handing the database over means the catch block cannot
                // dispose the published database. If the constructor itself threw, the local is
                // still null and the ?. skips disposal.
                localLinksDatabase = null;
            }
            catch (Exception ex)
            {
                this.Tracer.Fatal("Failed to open/create the configuration", ex);
                localLinksDatabase?.Dispose();
                // Rethrows the original exception with its stack, so the caller learns that
                // initialisation failed.
                throw;
            }
        }

        /// <summary>
        /// The weak reference lets the garbage collector reclaim the dictionary when no caller
        /// holds it. The BackupLocations getter then reloads it from the database on the next
        /// access.
        /// </summary>
        private WeakReference<Dictionary<Guid, BackupLocation>> cachedBackupLocations = new WeakReference<Dictionary<Guid, BackupLocation>>(null);
        public IEnumerable<BackupLocation> GetBackupLocations()
        {
            lock (this.configDatabaseMonitor)
            {
                // Copies the values into a new list, so callers can enumerate it after the lock is
                // released without seeing later cache changes.
                return new List<BackupLocation>(this.BackupLocations.Values);
            }
        }

        public BackupLocation GetBackupLocation(Guid storeId)
        {
            lock (this.configDatabaseMonitor)
            {
                // The dictionary indexer throws KeyNotFoundException for an unknown ID. Use
                // TryGetBackupLocation when absence is expected.
                return this.BackupLocations[storeId];
            }
        }

        public bool TryGetBackupLocation(Guid storeId, out BackupLocation backupLocation)
        {
            lock (this.configDatabaseMonitor)
            {
                return this.BackupLocations.TryGetValue(storeId, out backupLocation);
            }
        }

        Dictionary<Guid, BackupLocation> BackupLocations
        {
            get
            {
                Dictionary<Guid, BackupLocation> retVal;
                // Double-checked load. The first check avoids locking when the dictionary is still
                // alive. The second check, under the lock, stops two threads from both loading.
                // Monitor locks are re-entrant, so callers that already hold the lock can reach
                // this getter.
                if (!this.cachedBackupLocations.TryGetTarget(out retVal))
                {
                    lock (this.configDatabaseMonitor)
                    {
                        if (!this.cachedBackupLocations.TryGetTarget(out retVal))
                        {
                            var loader = new BackupLocationLoader(configDatabase, this.configDatabaseMonitor);
                            retVal = loader.LoadBackupLocations();
                            // Only a weak reference is stored. retVal is the strong reference that
                            // keeps the new dictionary alive until the caller is done with it.
                            this.cachedBackupLocations.SetTarget(retVal);
                        }
                    }
                }
                return retVal;
            }
        }

        void InsertLocationInConfig(BackupLocation location)
        {
            this.Tracer.Info($"Inserting location {location}");
            // Every location first gets a base row with its ID, type and name. A type-specific row
            // keyed by the same ID follows.
            var dbLocation = new Wrappers.BackupLocation
            {
                Id = location.Id,
                BackupLocationType = location.BackupLocationType,
                Name = location.Name
            };

            if (location.BackupLocationPool != null)
            {
                // Pool members store the ID of their parent pool in the base row.
                dbLocation.PoolId = location.BackupLocationPool.Id;
            }

            configDatabase.Insert(dbLocation);

            switch (location.BackupLocationType)
            {
                // Local and Network locations both write a FolderBackupLocation row with their
                // path. They differ only in the class they are cast from.
                case BackupLocationType.Local:
                    {
                        var loc = (DriveBackupLocation)location;
                        var folderLoc = new Wrappers.FolderBackupLocation
                        {
                            Id = location.Id,
                            Path = loc.Path
                        };

                        configDatabase.Insert(folderLoc);
                    }
                    break;

                case BackupLocationType.Network:
                    {
                        var loc = (NetworkBackupLocation)location;
                        var folderLoc = new Wrappers.FolderBackupLocation
                        {
                            Id = location.Id,
                            Path = loc.Path
                        };

                        configDatabase.Insert(folderLoc);
                    }
                    break;

                case BackupLocationType.DriveRotation:
                    {
                        if (location.BackupLocationPool != null)
                        {
                            // A pool may not itself belong to a pool. When recursion below reaches
                            // a member that is a DriveRotation pool, this check rejects it,
                            // because that member's BackupLocationPool is set.
                            throw new ArgumentException($"Nested pool is not supported {location.BackupLocationPool.Id}");
                        }

                        var pool = (BackupLocationPool)location;
                        int priority = 1; // priority start from 1
                        foreach (BackupLocation member in pool.PoolMembers)
                        {
                            if (member.BackupLocationPool == null)
                            {
                                throw new ArgumentException($"Child location {member.Id} not linked to parent");
                            }

                            // This is a reference comparison. The member must point to this exact
                            // pool object, not merely to a pool with the same ID.
                            if (member.BackupLocationPool != pool)
                            {
                                throw new ArgumentException($"Child location {member.Id} has a different parent {member.BackupLocationPool.Id}");
                            }

                            // Each member's own rows are written before its PoolMember row.
                            this.InsertLocationInConfig(member);

                            var poolMember = new Wrappers.PoolMember
                            {
                                Id = member.Id,
                                Priority = priority
                            };

                            configDatabase.Insert(poolMember);

                            // Priorities follow the enumeration order of PoolMembers. For example,
                            // members A, B, C get priorities 1, 2, 3.
                            priority++;
                        }
                    }
                    break;

                case BackupLocationType.Azure:
                    {
                        var loc = (AzureBackupLocation)location;
                        var backupLocation = new Wrappers.AzureBackupLocation
                        {
                            Id = location.Id,
                            ConnectionString = loc.ConnectionString
                        };

                        configDatabase.Insert(backupLocation);
                    }
                    break;

                case (BackupLocationType.AzureSas):
                    {
                        var loc = (AzureSasBackupLocation)location;
                        var backupLocation = new Wrappers.AzureSasBackupLocation
                        {
                            Id = location.Id,
                            SasTokens = loc.SasTokens
                        };

                        configDatabase.Insert(backupLocation);
                    }
                    break;

                default:
                    // Any other type throws here, before the caller reaches Commit.
                    throw new ArgumentException($"Backup location type {location.BackupLocationType} is not supported");
            }
        }

        void DeleteLocationFromCache(Guid locationId)
        {
            lock (this.configDatabaseMonitor)
            {
                // If the dictionary has already been collected, there is nothing to patch, because
                // the next read reloads it from the database.
                if (this.cachedBackupLocations.TryGetTarget(out Dictionary<Guid, BackupLocation> backupLocations))
                {
                    if (backupLocations.TryGetValue(locationId, out BackupLocation location))
                    {
                        // Uses the cached entry's member list to find the members, so a pool's
                        // members are removed from the cache along with the pool.
                        if (location.BackupLocationType == BackupLocationType.DriveRotation)
                        {
                            var poolLoc = (BackupLocationPool)location;
                            if (poolLoc.PoolMembers != null)
                            {
                                foreach (BackupLocation member in poolLoc.PoolMembers)
                                {
                                    DeleteLocationFromCache(member.Id);
                                }
                            }
                        }
                        // Removing an ID that is not cached does nothing.
                        backupLocations.Remove(locationId);
                    }
                }
            }
        }

        void InsertLocationInCache(BackupLocation location)
        {
            lock (this.configDatabaseMonitor)
            {
                // As with deletion, a collected cache is left alone and is rebuilt from the
                // database later.
                if (this.cachedBackupLocations.TryGetTarget(out Dictionary<Guid, BackupLocation> backupLocations))
                {
                    if (location.BackupLocationType == BackupLocationType.DriveRotation)
                    {
                        var poolLoc = (BackupLocationPool)location;
                        if (poolLoc.PoolMembers != null)
                        {
                            foreach (BackupLocation member in poolLoc.PoolMembers)
                            {
                                // Members are cached under their own IDs, so lookups by a member
                                // ID succeed as well as lookups by the pool ID.
                                this.InsertLocationInCache(member);
                            }
                        }
                    }
                    // The indexer overwrites any existing entry with the same ID instead of
                    // throwing.
                    backupLocations[location.Id] = location;
                }
            }
        }

        public void UpsertBackupLocation(BackupLocation location)
        {
            if (location == null)
            {
                throw new ArgumentNullException("Backup location is null");
            }

            this.Tracer.Info($"Upserting location {location}");

            if (location.Id == Guid.Empty)
            {
                throw new ArgumentException("Backup location ID is empty");
            }

            // Pool members can only be written through their parent pool. InsertLocationInConfig
            // writes the whole pool with its members.
            if (location.BackupLocationPool != null)
            {
                throw new ArgumentException($"Cannot upsert a pool member {location.BackupLocationPool.Id}, upsert the parent pool {location.Id}");
            }

            lock (this.configDatabaseMonitor)
            {
                using (IUnitOfWork uow = configDatabase.StartTransaction())
                {
                    this.Tracer.Info("Deleting backup location");
                    // An update is done as delete-then-insert inside one unit of work. A missing
                    // ID simply makes this an insert.
                    if (configDatabase.TryDeleteBackupLocation(location.Id))
                    {
                        this.Tracer.Info("\tDeleted from config");
                    }
                    else
                    {
                        this.Tracer.Info("\tNot found");
                    }
                    this.InsertLocationInConfig(location);
                    // Commit is reached only if every insert succeeded. An exception from
                    // InsertLocationInConfig leaves the using block without committing.
                    uow.Commit();
                }
                this.Tracer.Info("Updating cache");
                // The old cached entry is removed before the new one is added. For a pool this
                // drops the old member set first, so members that are no longer in the pool do not
                // stay in the cache.
                this.DeleteLocationFromCache(location.Id);
                this.InsertLocationInCache(location);
                this.Tracer.Info("Updated");
            }
        }

        /// <summary>
        /// Deletes backup location by ID
        /// </summary>
        /// <param name="backupLocationId">Location ID</param>
        /// <returns>TRUE if deleted, FALSE if not found</returns>
        internal bool DeleteBackupLocation(Guid backupLocationId)
        {
            this.Tracer.Info($"Deleting location {backupLocationId}");
            lock (this.configDatabaseMonitor)
            {
                bool retVal;

                using (IUnitOfWork uow = configDatabase.StartTransaction())
                {
                    this.Tracer.Info("Deleting backup location");

                    retVal = configDatabase.TryDeleteBackupLocation(backupLocationId);

                    if (retVal)
                    {
                        this.Tracer.Info("\tDeleted from config");

                        this.Tracer.Info("Updating cache");
                        // The cache is only touched when the database reported a deletion. This
                        // happens inside the unit of work, before Commit.
                        this.DeleteLocationFromCache(backupLocationId);
                        this.Tracer.Info("Updated");
                    }
                    else
                    {
                        this.Tracer.Info("\tNot found");
                    }

                    // Commit is called whether or not anything was deleted.
                    uow.Commit();
                }
                return retVal;
            }
        }

        public override void Release()
        {
            // Releases the shared database and clears the field. After that, StoreServiceId
            // throws, and Initialise can run again.
            configDatabase?.Release();
            configDatabase = null;
        }
    }
}
