/*
 * Builds one detail per replication host for the OBS payload. Each detail holds the host type, the
 * operating system type as the version, and how many account links configure that host.
 */
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Providers.Metrics.Contracts;
using System;
using System.Collections.Generic;

namespace Lannoto.Providers.Metrics.Providers
{
    /// <summary>
    /// Responsible for retrieving details about replication hosts for OBS.
    /// </summary>
    internal sealed class ReplicationHostMetricsProvider
    {
        private readonly IConfigProvider _configProvider;

        public ReplicationHostMetricsProvider(IConfigProvider configProvider)
        {
            _configProvider = configProvider ?? throw new ArgumentNullException(nameof(configProvider));
        }

        public List<MetricReplicationHostDetails> GetAllReplicationHostDetails()
        {
            List<Lannoto.Contracts.OffsiteServer.Data.Config.ReplicationHost> replicationHosts;
            Dictionary<string, int> replicationHostCount;
            
            // Hosts and per-host link counts are read in one unit of work and joined in memory
            // afterwards.
            using (var uow = _configProvider.GetConfigUow(true))
            {
                replicationHosts = uow.ReplicationHosts.Get();
                replicationHostCount = uow.AccountHostLinks.GetConfiguredByHostIdCount();
            }

            List<MetricReplicationHostDetails> replicationDetails = new List<MetricReplicationHostDetails>();
            foreach (var host in replicationHosts)
            {
                // A host with no entry in the count map reports zero, because TryGetValue leaves
                // the default value.
                replicationHostCount.TryGetValue(host.Id, out int hostCount);
                var replicationHostDetail = new MetricReplicationHostDetails
                {
                    Type = host.HostType.ToString(),
                    Version = host.HostOperatingSystemType.ToString(),
                    HostConfigured = hostCount
                };
                replicationDetails.Add(replicationHostDetail);
            }

            return replicationDetails;
        }

    }
}
