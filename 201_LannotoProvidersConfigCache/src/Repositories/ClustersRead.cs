/*
 * Reads host clusters from the config cache and attaches their hosts, linking a host record to a
 * cluster when its ClusterFk matches the ClusterId. The Get variants that return HostCluster pass
 * the mapped hosts to ClusterMapper's two-argument form. GetDetailsOnly and the host-name lookup
 * use the one-argument form, which gets no host list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Mappers.Cluster;
using Lannoto.Contracts.Mappers.Host;
using Lannoto.Contracts.Mappers.VirtualMachine;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Providers.Config.Cache.Repositories
{
    public class ClustersRead : IClustersRead
    {
        private readonly IConfigCacheDatabase configCacheDatabase;

        public ClustersRead(IConfigCacheDatabase configCacheDatabase)
        {
            if (configCacheDatabase == null) throw new ArgumentNullException(nameof(configCacheDatabase));
            this.configCacheDatabase = configCacheDatabase;
        }

        public HostCluster Get(string clusterId, bool getHosts = true)
        {
            // Hosts are collected first. ClusterMapper then receives them together with the
            // cluster record, which is null when no cluster matches the ID.
            var hosts = configCacheDatabase.Host
                .Where(w => w.ClusterFk.Equals(clusterId, StringComparison.InvariantCultureIgnoreCase))
                .Select(s => HostMapper.ToHost(s))
                .ToList();

            return ClusterMapper.ToHostCluster(configCacheDatabase.Cluster
                .FirstOrDefault(w => w.ClusterId.Equals(clusterId, StringComparison.InvariantCultureIgnoreCase)),
                hosts);
        }

        /// <summary>
        /// Filters on equality, so the default Unknown returns only clusters typed Unknown.
        /// GetDetailsOnly treats Unknown as "all types" instead.
        /// </summary>
        public IEnumerable<HostCluster> Get(ClusterType clusterType = ClusterType.Unknown)
        {
            // Deferred: when the result is enumerated, every cluster triggers a full scan of the
            // Host collection, and enumerating twice repeats all of those scans.
            return configCacheDatabase.Cluster
                .Where(w => w.ClusterType == clusterType)
                .Select(s => ClusterMapper.ToHostCluster(s, configCacheDatabase.Host
                    .Where(w => w.ClusterFk.Equals(s.ClusterId, StringComparison.InvariantCultureIgnoreCase))
                    .Select(sH => HostMapper.ToHost(sH)).ToList()));
        }

        public IEnumerable<HostCluster> GetDetailsOnly(ClusterType clusterType = ClusterType.Unknown)
        {
            // Unknown acts as a wildcard here. For example, GetDetailsOnly() returns every cluster
            // and GetDetailsOnly(t) returns only clusters typed t, each without hosts.
            return configCacheDatabase.Cluster
                .Where(w => w.ClusterType == clusterType || clusterType == ClusterType.Unknown)
                .Select(s => ClusterMapper.ToHostCluster(s));
        }
    

        public IEnumerable<HostClusterBase> Get(List<string> hostNames)
        {
            // Unlike the other lookups, ClusterFk and host names are compared with exact,
            // case-sensitive equality. A cluster is returned once when at least one of its hosts
            // is named in hostNames, however many of its hosts match.
            return configCacheDatabase.Cluster
                .Where(c => configCacheDatabase.Host.Any(h => h.ClusterFk == c.ClusterId && hostNames.Contains(h.HostName)))
                .Select(s => ClusterMapper.ToHostCluster(s)).ToList();
        }
}
}
