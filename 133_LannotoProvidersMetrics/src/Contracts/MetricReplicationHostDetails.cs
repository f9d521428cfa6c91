/*
 * Describes one replication host type, its configured count and its version.
 */
using System;

namespace Lannoto.Providers.Metrics.Contracts
{
    public class MetricReplicationHostDetails
    {
        public string Type { get; set; }
        public int HostConfigured { get; set; }
        public string Version { get; set; }
    }
}
