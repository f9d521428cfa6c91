/*
 * Supplies the SDK's working folder as a read-only value.
 */
namespace Metrics.Hub.Sdk.Contracts.Interfaces.Settings
{
    public interface IMetricsHubSdkSettings
    {
        string WorkingFolder { get; }
    }
}
