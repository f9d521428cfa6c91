namespace Lannoto.Providers.Config.Cache.Repositories
{
    using Lannoto.Contracts.Interfaces.Config.Repositories;
    using Lannoto.Contracts.Interfaces.Database;
    using Lannoto.Contracts.Mappers.BackupLocation;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Initializes a new instance of <see cref="BackupLocationPoolsRead"/>
    /// </summary>
    public class BackupLocationPoolsRead : IBackupLocationPoolsRead
    {
        /// <summary>
        /// Configuration Cache Database
        /// </summary>
        private readonly IConfigCacheDatabase configCacheDatabase;

        /// <summary>
        /// Initializes a new instance of <see cref="BackupLocationPoolsRead"/>
        /// </summary>
        /// <param name="configCacheDatabase">configuration cache database</param>
        public BackupLocationPoolsRead(IConfigCacheDatabase configCacheDatabase)
        {
            if (configCacheDatabase == null)
            {
                throw new ArgumentNullException(nameof(configCacheDatabase));
            }

            this.configCacheDatabase = configCacheDatabase;
        }

        /// <summary>
        /// Gets the backup location pool instance
        /// </summary>
        /// <param name="backupLocationPoolId">Backup Location Pool Id to refer</param>
        /// <returns>Backup Location Pool instance to get</returns>
        public BackupLocationPool Get(string backupLocationPoolId)
        {
            // The pool id match ignores case, so "Pool1" and "POOL1" find the same pool; when
            // nothing matches, null is passed to the mapper.
            return BackupLocationMapper.ToBackupLocationPool(this.configCacheDatabase.BackupLocationPool.FirstOrDefault(w => w.BackupLocationPoolId.Equals(backupLocationPoolId, StringComparison.InvariantCultureIgnoreCase)));
        }

        /// <summary>
        /// Gets the list of backup location pools
        /// </summary>
        /// <param name="backupLocationPoolIds">Collections of Backup Location Pool Ids</param>
        /// <returns>Backup Location Pools instance to get</returns>
        public IEnumerable<BackupLocationPool> Get(IEnumerable<string> backupLocationPoolIds)
        {
            // A pool is kept when any requested id matches its id while ignoring case; duplicate
            // ids in the request do not repeat a pool, and an empty request gives an empty result.
            return BackupLocationMapper.ToBackupLocationPools(this.configCacheDatabase.BackupLocationPool.Where(pool => backupLocationPoolIds.Any(id => id.Equals(pool.BackupLocationPoolId, StringComparison.InvariantCultureIgnoreCase))));
        }
        
        /// <summary>
        /// Gets the list of backup location pools if <paramref name="isPrimary"/> is null else based on type of backup location pool as well
        /// </summary>
        /// <param name="isPrimary">param filter</param>
        /// <returns>Backup Location Pool instance to get</returns>
        public IEnumerable<BackupLocationPool> Get(bool? isPrimary = null)
        {
            // Pools are mapped before filtering, so IsPrimary is read from the mapped object, and
            // ToList runs the query once so the caller gets a fixed snapshot.
            var backupLocationpool = this.configCacheDatabase.BackupLocationPool.Select(s => BackupLocationMapper.ToBackupLocationPool(s));

            if (isPrimary != null)
            {
                backupLocationpool = backupLocationpool.Where(w => w.IsPrimary == isPrimary.Value);
            }

            return backupLocationpool.ToList();
        }

        /// <summary>
        /// Gets the default backup location pool
        /// </summary>
        /// <param name="isPrimary">Whether backup location pool is primary or not.</param>
        /// <returns>Returns default backup location pool instance</returns>
        public BackupLocationPool GetDefault(bool isPrimary)
        {
            // Only the first pool that is both default and of the requested kind is used; if no
            // such pool exists, null is passed to the mapper.
            return BackupLocationMapper.ToBackupLocationPool(this.configCacheDatabase.BackupLocationPool.FirstOrDefault(w => w.IsDefault && w.IsPrimary == isPrimary));
        }

        /// <summary>
        /// Gets the Primary backup location pool Id Associated to a given Virutal Machine
        /// </summary>
        /// <param name="virtualMachineDbId">The Database Id</param>
        /// <returns>A list of backup location pools</returns>
        public BackupLocationPool GetPrimaryByVirtualMachineDbId(string virtualMachineDbId)
        {
            // Single throws when the virtual machine id is missing or appears more than once,
            // unlike the replication lookup, which returns null.
            var primaryBackupLocationPoolIds = this.configCacheDatabase.VirtualMachine.Single(x => x.Id == virtualMachineDbId).PrimaryBackupLocationPoolFk;

            // This overload also passes the cache database to the mapper, which the plain id
            // lookup does not.
            return BackupLocationMapper.ToBackupLocationPool(this.configCacheDatabase.BackupLocationPool.FirstOrDefault(w => w.BackupLocationPoolId.Equals(primaryBackupLocationPoolIds, StringComparison.OrdinalIgnoreCase)), this.configCacheDatabase);
        }

        /// <summary>
        /// Get Backup Location Pools based on virtual machine asociated to secondary backup location
        /// </summary>
        /// <param name="virtualMachineDbId">database id of virtual machine</param>
        /// <returns>collection of backup Location pools</returns>
        public IEnumerable<BackupLocationPool> GetOffsiteByVirtualMachineDbId(string virtualMachineDbId)
        {
            // Unlike the other lookups, ids here are compared with exact case, and the result is
            // lazy, so it is read from the cache when it is enumerated rather than now.
            return this.configCacheDatabase.VirtualMachine.Single(x => x.Id == virtualMachineDbId).SecondaryBackupLocationPoolFks.SelectMany(y => this.configCacheDatabase.BackupLocationPool.Where(z => z.BackupLocationPoolId == y)).Select(j => BackupLocationMapper.ToBackupLocationPool(j, this.configCacheDatabase));
        }

        /// <summary>
        /// Gets the Replication backup location pool Id Associated to a given Virutal Machine
        /// </summary>
        /// <param name="virtualMachineDbId">The Database Id</param>
        /// <returns>A list of backup location pools</returns>
        public BackupLocationPool GetByVirtualMachineDbIdReplication(string virtualMachineDbId)
        {
            // A missing virtual machine or an empty or blank replication id both give null rather
            // than an exception.
            var primaryBackupLocationPoolIds = this.configCacheDatabase.VirtualMachine.FirstOrDefault(x => x.Id == virtualMachineDbId)?.ReplicationBackupLocationPoolFk;

            return string.IsNullOrWhiteSpace(primaryBackupLocationPoolIds) ? null : BackupLocationMapper.ToBackupLocationPool(this.configCacheDatabase.BackupLocationPool.FirstOrDefault(w => w.BackupLocationPoolId.Equals(primaryBackupLocationPoolIds, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Gets a list of all Backup Location Pools currently Managed by the CMC
        /// </summary>
        /// <returns>All Pools Managed By CMC</returns>
        public IEnumerable<BackupLocationPool> GetMangedByCMC()
        {
            // ToList takes the mapped pools at call time so later enumeration does not touch the
            // cache again.
            return this.configCacheDatabase.BackupLocationPool.Where(w => w.IsCMCManaged).Select(s => BackupLocationMapper.ToBackupLocationPool(s)).ToList();
        }

        /// <summary>
        /// Checks whether CDP has been enable on backup location.
        /// </summary>
        /// <param name="backupLocationPoolId">backup location pool id</param>
        /// <returns>if CDP has been enabled in past.</returns>
        public bool CdpEnabledOnBackupLoactionInPast(string backupLocationPoolId)
        {
            // A missing pool and a pool whose flag is not set both give false.
            return this.configCacheDatabase.BackupLocationPool.FirstOrDefault(w => w.BackupLocationPoolId.Equals(backupLocationPoolId, StringComparison.InvariantCultureIgnoreCase))?.CdpEnabledInPast == true;
        }
    

        public BackupLocationPool GetByHostId(string hostId, bool primary, bool includeRemovedHosts = false)
        {
            var host = configCacheDatabase.Host.FirstOrDefault(h => h.Id == hostId && (includeRemovedHosts || !h.Removed));
            if (host == null)
            {
                return null;
            }
            return Get(primary ? host.PrimaryBackupLocationPoolFk : host.SecondaryBackupLocationPoolFk);
        }
}
}
