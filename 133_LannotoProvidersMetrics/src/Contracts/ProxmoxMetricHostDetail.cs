/*
 * Extends the host metric detail with a count of VMs per storage type.
 */
using System.Collections.Generic;

namespace Lannoto.Providers.Metrics.Contracts
{
    internal class ProxmoxMetricHostDetail : MetricHostDetail
    {
        public Dictionary<string, int> VmsPerStorageType { get; set; }
    }
}
