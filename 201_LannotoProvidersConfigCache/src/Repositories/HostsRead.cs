/*
 * Read-only queries over the config cache's host table, returning hosts in a few shapes:
 * operating-system type only, ids only, bare mapped hosts, or hosts enriched with their virtual
 * machines, backup location pools and management-server connection details. Most queries filter
 * removed hosts unless includeRemoved is set. The enriched path funnels through GetHostsDetails
 * and GetHostDetails, which both go through SetManagementServerConnectionDetailsForHost, so a host
 * that uses a management server connection but has no matching cluster makes the whole query
 * throw. License-key lookups throw when the key is not in the license table.
 */
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Mappers.BackupLocation;
using Lannoto.Contracts.Mappers.Cluster;
using Lannoto.Contracts.Mappers.Host;
using Lannoto.Contracts.Mappers.License;
using Lannoto.Contracts.Mappers.VirtualMachine;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Lannoto.Providers.Config.Cache.Repositories
{
    public class HostsRead : IHostsRead
    {
        private readonly IConfigCacheDatabase configCacheDatabase;

        public HostsRead(IConfigCacheDatabase configCacheDatabase)
        {
            if (configCacheDatabase == null)
            {
                throw new ArgumentNullException(nameof(configCacheDatabase));
            }
            this.configCacheDatabase = configCacheDatabase;
        }

        /// <summary>
        /// Matches the id with == (case-sensitive) and skips removed hosts, so a missing or removed
        /// host both yield HostOperatingSystemType.Unknown.
        /// </summary>
        public HostOperatingSystemType GetHostOperatingSystemType(string hostId)
        {
            Contracts.Data.ConfigCache.Host host = configCacheDatabase.Host.FirstOrDefault(w => w.Id == hostId && !w.Removed);
            if (host == null)
            {
                return HostOperatingSystemType.Unknown;
            }
            return host.HostOperatingSystemType;
        }

        public List<HostOperatingSystemType> GetHostOperatingSystemType()
        {
            // Reads every cached host, removed ones included, so a type seen only on removed hosts
            // still appears; Distinct leaves each type once.
            return configCacheDatabase.Host.Select(s => s.HostOperatingSystemType).Distinct().ToList();
        }

        public Host GetHostDetailsOnly(string hostId, bool includeRemoved = false)
        {
            // Maps only the host row, with no VM or pool lookups, then fills connection details;
            // the setter ignores a null host.
            var result = configCacheDatabase.Host.FirstOrDefault(w => w.Id == hostId && (includeRemoved || !w.Removed)).ToHost();
            SetManagementServerConnectionDetailsForHost(result);
            return result;
        }

        public HostBase GetBase(string hostId, bool includeRemoved = false)
        {
            // Returns the same Host object, typed as its base.
            return GetHostDetailsOnly(hostId, includeRemoved);
        }

        public Host Get(string hostId, bool includeRemoved = false)
        {
            // Unlike GetHostDetailsOnly, this goes on to load VMs and backup pools for the match.
            var host = configCacheDatabase.Host.FirstOrDefault(w => w.Id == hostId && (includeRemoved || !w.Removed));
            return GetHostDetails(host);
        }

        public IEnumerable<string> GetHostIdsOnly(HostType hostType = HostType.Unknown, bool includeRemoved = false, bool includeRestoreHost = false)
        {
            // HostType.Unknown means any type: with the defaults every non-removed host id is
            // returned, while HostType.X returns only rows of that type.
            return configCacheDatabase.Host.Where(w => (hostType == HostType.Unknown || w.HostType == hostType) && (includeRemoved || !w.Removed)).Select(s => s.Id).ToList();
        }

        public IEnumerable<Host> Get(HostType hostType = HostType.Unknown, bool includeRemoved = false, bool includeRestoreHost = false)
        {
            // Uses the same filter as GetHostIdsOnly, but every match is fully enriched by
            // GetHostDetails.
            return GetHostsDetails(configCacheDatabase.Host.Where(w => (hostType == HostType.Unknown || w.HostType == hostType) && (includeRemoved || !w.Removed)));
        }

        public IEnumerable<HostBase> GetHostDetailsOnly(HostType hostType = HostType.Unknown, bool includeRemoved = false, bool includeRestoreHost = false)
        {
            // Despite the name, this goes through GetHostsDetails, so VMs and pools are loaded
            // just as in Get.
            return GetHostsDetails(configCacheDatabase.Host.Where(w => (hostType == HostType.Unknown || w.HostType == hostType) && (includeRemoved || !w.Removed)));
        }

        public IEnumerable<Host> GetByNames(List<string> hostNames, bool includeRemoved = false, bool includeRestoreHost = false)
        {
            var hosts = new List<Host>();
            // Names must match exactly. Each hit is mapped with ToHost only, so no VMs, pools or
            // connection details are filled.
            foreach (var dbHost in configCacheDatabase.Host.Where(w => hostNames.Contains(w.HostName) && (includeRemoved || !w.Removed)))
            {
                hosts.Add(dbHost.ToHost());
            }
            return hosts;
        }

        public IEnumerable<Host> GetByBackupLocationPoolId(string backupLocationPoolId, bool includeRemoved = false)
        {
            // A host is returned if the pool is its primary or its secondary; hosts are mapped
            // without VMs or connection details.
            return configCacheDatabase.Host.Where(w => (w.PrimaryBackupLocationPoolFk == backupLocationPoolId || w.SecondaryBackupLocationPoolFk == backupLocationPoolId) && (includeRemoved || !w.Removed)).Select(s => s.ToHost()).ToList();
        }

        public IEnumerable<HostBase> GetHostDetailsOnlyByClusterId(string clusterId, bool includeRemoved = false)
        {
            return GetHostsDetails(configCacheDatabase.Host.Where(w => w.ClusterFk == clusterId && (includeRemoved || !w.Removed)));
        }

        public IEnumerable<Host> GetByClusterId(string clusterId, bool includeRemoved = false)
        {
            return GetHostsDetails(configCacheDatabase.Host.Where(w => w.ClusterFk == clusterId && (includeRemoved || !w.Removed)));
        }

        public IEnumerable<HostBase> GetByLicenseKey(string licenseKey, bool includeRemoved = false)
        {
            // Resolves the key to the license row's Id, because hosts reference licenses by Id
            // through LicenseKeyFk.
            var license = configCacheDatabase.License.FirstOrDefault(f => f.LicenseKey == licenseKey);
            if (license != null)
            {
                string licenseId = license.Id;
                return GetHostsDetails(configCacheDatabase.Host.Where(w => w.LicenseKeyFk == licenseId && (includeRemoved || !w.Removed)));
            }
            // An unknown key throws rather than returning an empty list; GetCountByLicenseKeys
            // inherits this.
            throw new Exception("HOST_READ_GET_BY_LICENSE_KEY_NOT_FOUND");
        }

        /// <summary>
        /// The default includeDeleted = true counts removed hosts too; the address comparison
        /// ignores case.
        /// </summary>
        public bool ExistsByAddress(string hostAddress, bool includeDeleted = true)
        {
            if (includeDeleted)
            {
                return configCacheDatabase.Host.Any(x => x.HostAddress.Equals(hostAddress, StringComparison.OrdinalIgnoreCase));
            }
            return configCacheDatabase.Host.Any(x => x.Removed == false && x.HostAddress.Equals(hostAddress, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// ToList runs every lookup at once, one GetHostDetails call per host.
        /// </summary>
        private IList<Host> GetHostsDetails(IEnumerable<Contracts.Data.ConfigCache.Host> hosts)
        {
            return hosts.Select(GetHostDetails).ToList();
        }

        private Host GetHostDetails(Contracts.Data.ConfigCache.Host host)
        {
            // Lets Get pass a FirstOrDefault miss straight through as null.
            if (host == null)
            {
                return null;
            }

            // For each VM on this host, looks up its primary pool, every pool listed in
            // SecondaryBackupLocationPoolFks (a null list gives none), and its replication pool.
            List<VirtualMachine> hostVms = configCacheDatabase.VirtualMachine.Where(vm => {
                return vm.HostId == host.Id;
            }).Select(vm => vm.ToVirtualMachine(
                configCacheDatabase.BackupLocationPool.FirstOrDefault(pool => pool.BackupLocationPoolId == vm.PrimaryBackupLocationPoolFk).ToBackupLocationPool(),
                configCacheDatabase.BackupLocationPool.Where(pool => vm.SecondaryBackupLocationPoolFks != null && vm.SecondaryBackupLocationPoolFks.Contains(pool.BackupLocationPoolId)).ToBackupLocationPools().ToList(),
                configCacheDatabase.BackupLocationPool.FirstOrDefault(pool => pool.BackupLocationPoolId == vm.ReplicationBackupLocationPoolFk).ToBackupLocationPool())
            ).ToList();

            Host hostWithDetail = host.ToHost(hostVms);
            // Runs after mapping so that the cluster lookup sees the host's
            // UseManagementServerConnection and ClusterId.
            SetManagementServerConnectionDetailsForHost(hostWithDetail);

            // The host's own pools are resolved only when their foreign key is set; otherwise
            // whatever ToHost set is kept.
            if (!string.IsNullOrEmpty(host.PrimaryBackupLocationPoolFk))
            {
                hostWithDetail.PrimaryRepositoryPool = configCacheDatabase.BackupLocationPool.FirstOrDefault(w => w.BackupLocationPoolId == host.PrimaryBackupLocationPoolFk).ToBackupLocationPool();
            }

            if (!string.IsNullOrEmpty(host.SecondaryBackupLocationPoolFk))
            {
                hostWithDetail.SecondaryRepositoryPool = configCacheDatabase.BackupLocationPool.FirstOrDefault(w => w.BackupLocationPoolId == host.SecondaryBackupLocationPoolFk).ToBackupLocationPool();
            }

            return hostWithDetail;
        }

        /// <summary>
        /// Has three outcomes. If the host does not use a management server, it gets empty details.
        /// If it does, it gets the cluster's connection settings copied in. If its cluster id is
        /// empty or matches no cluster, it throws.
        /// </summary>
        public void SetManagementServerConnectionDetailsForHost(HostBase host)
        {
            if (host != null)
            {
                if (!host.UseManagementServerConnection)
                {
                    // Replaces any existing details with a fresh empty object.
                    host.ManagementServerConnectionDetails = new HostConnectionDetails();
                    return;
                }

                if (string.IsNullOrEmpty(host.ClusterId))
                {
                    throw new Exception("ALTERR_VMW_STUB");
                }

                // Cluster ids are compared without regard to case.
                HostCluster hostCluster = configCacheDatabase.Cluster.FirstOrDefault(x => x.ClusterId.Equals(host.ClusterId, StringComparison.OrdinalIgnoreCase)).ToHostCluster();
                if (hostCluster == null)
                {
                    throw new Exception("ALTERR_VMW_STUB");
                }

                //copy details from cluster to host
                host.ManagementServerConnectionDetails.Credentials = hostCluster.Credentials;
                // For example, a cluster at address C with ports P leaves the host's management
                // details holding address C and ports P.
                host.ManagementServerConnectionDetails.HostAddress = hostCluster.ClusterAddress;
                host.ManagementServerConnectionDetails.HostPorts = hostCluster.ClusterPorts;
                host.ManagementServerConnectionDetails.SsoAddress = hostCluster.SsoAddress;
                host.ManagementServerConnectionDetails.SsoCertificatePath = hostCluster.SsoCertificatePath;
                host.ManagementServerConnectionDetails.SsoCertificatePrivateKeyPassword = hostCluster.SsoCertificatePrivateKeyPassword;
                host.ManagementServerConnectionDetails.SsoUseDefaultCertificate = hostCluster.SsoUseDefaultCertificate;
            }
        }

        public string GetHostManagedById(string hostId)
        {
            // Ignores case and does not skip removed hosts. Returns null when no host matches.
            return configCacheDatabase.Host.FirstOrDefault(f => f.Id.Equals(hostId, StringComparison.OrdinalIgnoreCase))?.ManagedByBackupAgentId;
        }
    

        public List<Host> GetHostDetailsOnly(List<string> hostIds, bool includeRemoved = false)
        {
            // Keeps the order of hostIds and drops ids that yield null. A repeated id gives the
            // host twice.
            return hostIds.Select(id => GetHostDetailsOnly(id, includeRemoved)).Where(h => h != null).ToList();
        }

        public IEnumerable<Host> GetWithVirtualMachineBasicDetails(HostType hostType = HostType.Unknown, bool includeRemoved = false, bool includeRestoreHost = false)
        {
            // Delegates directly to Get, so the VMs are loaded in the same way.
            return Get(hostType, includeRemoved, includeRestoreHost);
        }

        public Dictionary<string, int> GetCountByLicenseKeys(List<string> licenseKeys, bool includeRemoved = false)
        {
            // Distinct avoids duplicate dictionary keys; for ["A","A","B"] the result has keys A
            // and B, each with its host count. Any unknown key throws.
            return licenseKeys.Distinct().ToDictionary(k => k, k => GetByLicenseKey(k, includeRemoved).Count());
        }
}
}
