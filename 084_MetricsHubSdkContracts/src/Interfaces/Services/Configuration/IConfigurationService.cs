/*
 * Holds the API URL and both keys as properties that can be changed at runtime.
 */
namespace Metrics.Hub.Sdk.Contracts.Interfaces.Services.Configuration
{
    public interface IConfigurationService
    {
        string MetricsHubPublicApiUrl { get; set; }
        string MetricsHubPublicApiPublicApiKey { get; set; }
        string MetricsHubPublicApiPrivateApiKey { get; set; }
    }
}
