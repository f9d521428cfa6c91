/*
 * Implements IMetricsHubSdkSettings by keeping the working folder given to the constructor.
 */
using Metrics.Hub.Sdk.Contracts.Interfaces.Settings;

namespace Metrics.Hub.Sdk.Contracts.Data.Settings
{
    public class MetricsHubSdkSettings : IMetricsHubSdkSettings
    {
        public MetricsHubSdkSettings(string workingFolder)
        {
            // Stored as passed, with no check for null or empty.
            WorkingFolder = workingFolder;
        }

        public string WorkingFolder { get; private set; }
    }
}
