namespace Lannoto.Providers.Config.Cache.Repositories
{
    using Lannoto.Contracts.Interfaces.Config.Repositories;
    using Lannoto.Contracts.Interfaces.Database;
    using Lannoto.Contracts.Mappers.BackupLocation;
    using Lannoto.Contracts.Mappers.Host;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Initializes a new intance of <see cref="BackupLocationsRead"/>
    /// </summary>
    public class BackupLocationsRead : IBackupLocationsRead
    {
        /// <summary>
        /// Configuration Cache Database
        /// </summary>
        private readonly IConfigCacheDatabase configCacheDatabase;

        /// <summary>
        /// Initializes a new instance of <see cref="BackupLocationsRead"/>
        /// </summary>
        /// <param name="configCacheDatabase">configuration cache database</param>
        public BackupLocationsRead(IConfigCacheDatabase configCacheDatabase)
        {
            if (configCacheDatabase == null)
            {
                throw new ArgumentNullException(nameof(configCacheDatabase));
            }

            this.configCacheDatabase = configCacheDatabase;
        }

        /// <summary>
        /// Gets backup location instance to Get
        /// </summary>
        /// <param name="backupLocationId">backup location id</param>
        /// <returns>The Backup Location instance</returns>
        public BackupLocation Get(string backupLocationId)
        {
            // The first pool holding a location with this id wins; the linked host is looked up
            // only when the location has a host id, otherwise the host is null.
            return this.configCacheDatabase.BackupLocationPool
                                           .Select(backupLocationPool => backupLocationPool.BackupLocation.FirstOrDefault(f => f.BackupLocationId.Equals(backupLocationId, StringComparison.OrdinalIgnoreCase)))
                                           .Where(result => result != null)
                                           .Select(result => BackupLocationMapper.ToBackupLocation(result, string.IsNullOrEmpty(result.ConnectedToHostFk) ? null : HostMapper.ToHost(this.configCacheDatabase.Host.FirstOrDefault(hostSearch => hostSearch.Id.Equals(result.ConnectedToHostFk, StringComparison.OrdinalIgnoreCase))))).FirstOrDefault();
        }

        /// <summary>
        /// Fetches all the Backup Locations
        /// </summary>
        /// <returns>Returns list of backup locations</returns>
        public IEnumerable<BackupLocation> Get()
        {
            // Locations from every pool are joined into one list without host details, unlike Get
            // by id.
            var result = new List<BackupLocation>();
            foreach (var backupLocationPool in this.configCacheDatabase.BackupLocationPool)
            {
                result.AddRange(BackupLocationMapper.ToBackupLocations(backupLocationPool.BackupLocation));
            }

            return result;
        }

        /// <summary>
        /// Fetch the Backup Locations by Pool
        /// </summary>
        /// <param name="poolId">The pool Id</param>
        /// <returns>Backup Locations</returns>
        public IEnumerable<BackupLocation> GetByPoolId(string poolId)
        {
            var pool = this.configCacheDatabase.BackupLocationPool.FirstOrDefault(w => w.BackupLocationPoolId.Equals(poolId, StringComparison.InvariantCultureIgnoreCase));

            // An unknown pool gives null, not an empty list, so callers must check for null.
            return pool == null ? null : BackupLocationMapper.ToBackupLocations(pool.BackupLocation);
        }

        /// <summary>
        /// Checks whether backup location is connected to Host.
        /// </summary>
        /// <param name="poolId">Backup location pool Id</param>
        /// <returns>True if is connected to host.</returns>
        public bool IsConnectedToHost(string poolId)
        {
            var pool = this.configCacheDatabase.BackupLocationPool.FirstOrDefault(f => f.BackupLocationPoolId.Equals(poolId, StringComparison.InvariantCultureIgnoreCase));

            // Only local locations with a non-null host id count; an empty host id still counts as
            // connected here, while the lookups treat it as no host.
            return pool == null ? false : pool.BackupLocation.Any(w => w.LocationType == LocationType.Local && w.ConnectedToHostFk != null);
        }

        /// <summary>
        /// Checks whether a Local Backup Location Exists with a given Shared Path
        /// </summary>
        /// <param name="sharedPath">Share Path of the Host</param>
        /// <returns>List of Matching Backup Locations</returns>
        public IEnumerable<LocalBackupLocation> GetBySharedPath(string sharedPath)
        {
            var matchingLocations = new List<LocalBackupLocation>();
            foreach (var pool in this.configCacheDatabase.BackupLocationPool)
            {
                matchingLocations.AddRange(
                pool.BackupLocation
                    .Where(w => w.LocationType == LocationType.Local && w.SharedAsPath.Equals(sharedPath, StringComparison.OrdinalIgnoreCase))
                    .Select(s => BackupLocationMapper.ToLocalBackupLocation(s, string.IsNullOrEmpty(s.ConnectedToHostFk) ? null : HostMapper.ToHost(this.configCacheDatabase.Host.FirstOrDefault(hostSearch => hostSearch.Id.Equals(s.ConnectedToHostFk, StringComparison.OrdinalIgnoreCase)))))
                    .ToList());
            }

            // Matches from all pools are returned together, so the same path found in two pools
            // gives two entries.
            return matchingLocations;
        }
    }
}
