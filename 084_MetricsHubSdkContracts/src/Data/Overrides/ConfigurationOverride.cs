/*
 * Holds a settable API URL plus public and private keys, mirroring IConfigurationService's
 * properties.
 */
namespace Metrics.Hub.Sdk.Contracts.Data.Overrides
{
    public class ConfigurationOverride
    {
        public string MetricsHubPublicApiUrl { get; set; }
        public string MetricsHubPublicApiPublicApiKey { get; set; }
        public string MetricsHubPublicApiPrivateApiKey { get; set; }
    }
}
