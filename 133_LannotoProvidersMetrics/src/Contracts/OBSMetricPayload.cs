/*
 * Defines a separate payload that pairs the common IMetricPayload fields with an
 * account-configured flag and per-type replication host details.
 */
using System.Collections.Generic;

namespace Lannoto.Providers.Metrics.Contracts
{
    public class OBSMetricPayload: IMetricPayload
    {
        public string AgentId { get; set; }
        public string BuildVersion { get; set; }
        public string AgentHostOSVersion { get; set; }
        public int AgentConnectionStatus { get; set; }
        public int AccountConfigured { get; set; }
        public List<MetricReplicationHostDetails> ReplicationHostDetails { get; set; }
    }
}
