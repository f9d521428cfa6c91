/*
 * Makes the metrics API reachable through one settable property.
 */
using Metrics.Hub.Sdk.Contracts.Interfaces.Api;

namespace Metrics.Hub.Sdk.Contracts.Interfaces.Sdk
{
    public interface IMetricsHubSdk
    {
        IMetricsApi Metrics { get; set; }
    }
}
