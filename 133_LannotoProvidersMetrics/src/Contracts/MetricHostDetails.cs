/*
 * Plain data contract carrying a metrics host's type and version strings plus integer counts of
 * its VMs, with no validation or behavior.
 */
namespace Lannoto.Providers.Metrics.Contracts
{
    public class MetricHostDetails
    {
        public string Type { get; set; }

        public string Version { get; set; }

        // VMS
        public int VmsConfigured { get; set; }

        public int VmsUnconfigured { get; set; }

        public int CdpEnabledVms { get; set; }

        public int ReplicationEnabledVms { get; set; }

        public int GfsRetentionEnabledVms { get; set; }
    }
}
