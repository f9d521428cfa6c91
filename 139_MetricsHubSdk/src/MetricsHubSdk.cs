/*
 * Gives the process one shared entry point that builds the SDK's services once and exposes the
 * metrics API. GetInstance creates the object lazily under a lock, so later calls return that same
 * instance and the settings they pass are not used.
 */
using Metrics.Hub.Sdk.Contracts.Interfaces.Api;
using Metrics.Hub.Sdk.Contracts.Interfaces.FileFolderManager;
using Metrics.Hub.Sdk.Contracts.Interfaces.Sdk;
using Metrics.Hub.Sdk.Contracts.Interfaces.Services.Configuration;
using Metrics.Hub.Sdk.Contracts.Interfaces.Services.Http;
using Metrics.Hub.Sdk.Contracts.Interfaces.Services.Logging;
using Metrics.Hub.Sdk.Contracts.Interfaces.Settings;
using Metrics.Hub.Sdk.Providers.Configuration;
using Metrics.Hub.Sdk.Services.FileFolderManager;
using Metrics.Hub.Sdk.Services.Http;
using Metrics.Hub.Sdk.Services.Logging;
using Metrics.Hub.Sdk.Api;

namespace Metrics.Hub.Sdk
{
    /// <summary>
    /// Metrics Hub SDK.
    /// </summary>
    public sealed class MetricsHubSdk : IMetricsHubSdk 
    {
        /// <summary>
        /// Volatile so that a thread taking the unlocked null check sees the fully assigned
        /// reference published by another thread.
        /// </summary>
        private static volatile MetricsHubSdk instance;
        private readonly IFileFolderManagerService fileFolderManagerProvider;
        private readonly ILoggingService loggingService;
        private readonly IConfigurationService configurationService;
        private readonly IMetricsHubHttpService metricsHubHttpService;
        private static readonly object singletonSyncRoot = new object();

        private MetricsHubSdk()
        {

        }

        /// <summary>
        /// Construction order matters: logging needs the file/folder manager, configuration needs
        /// both, HTTP needs logging, and the API needs all three.
        /// </summary>
        private MetricsHubSdk(IMetricsHubSdkSettings metrcisHubSdkSettings)
        {
            this.fileFolderManagerProvider = new FileFolderManagerService(metrcisHubSdkSettings.WorkingFolder);
            this.loggingService = new LoggingService(fileFolderManagerProvider);
            this.configurationService = new ConfigurationService(fileFolderManagerProvider, loggingService);
            this.metricsHubHttpService = new MetricsHubHttpService(loggingService);
            this.Metrics = new MetricsApi(loggingService, configurationService, metricsHubHttpService);
        }

        /// <summary>
        /// The public setter lets code replace the API object after construction, and every holder
        /// of the shared instance sees the replacement.
        /// </summary>
        public IMetricsApi Metrics { get; set; }

        public static MetricsHubSdk GetInstance(IMetricsHubSdkSettings metrcisHubSdkSettings)
        {
            if (instance == null)
            {
                lock (singletonSyncRoot)
                {
                    // The second check inside the lock stops two threads that both passed the
                    // first check from each building an instance.
                    if (instance == null)
                    {
                        instance = new MetricsHubSdk(metrcisHubSdkSettings);
                    }
                }
            }

            return instance;
        }
    }
}
