/*
 * Holds one host's metric figures: host type, version and counts of configured, unconfigured, CDP,
 * replication and GFS-retention VMs. ProxmoxMetricHostDetail extends it with per-storage-type
 * counts.
 */
using System;

namespace Lannoto.Providers.Metrics.Contracts
{
    public class MetricHostDetail
    {
        public string Type { get; set; }
        public string Version { get; set; }
        public int VmsConfigured { get; set; }
        public int VmsUnconfigured { get; set; }
        public int CdpEnabledVms { get; set; }
        public int ReplicationEnabledVms { get; set; }
        public int GfsRetentionEnabledVms { get; set; }
    }
}
