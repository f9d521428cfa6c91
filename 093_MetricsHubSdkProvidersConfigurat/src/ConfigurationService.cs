using Metrics.Hub.Sdk.Contracts.Data.Overrides;
using Metrics.Hub.Sdk.Contracts.Interfaces.FileFolderManager;
using Metrics.Hub.Sdk.Contracts.Interfaces.Services.Configuration;
using Metrics.Hub.Sdk.Contracts.Interfaces.Services.Logging;
using Metrics.Hub.Sdk.Resources;
using Newtonsoft.Json;
using System;
using System.IO;

namespace Metrics.Hub.Sdk.Providers.Configuration
{
  /// <summary>
  /// Fills the three endpoint properties once, at construction, from the override file or else from
  /// the built-in defaults.
  /// </summary>
  public class ConfigurationService : IConfigurationService
  {
    // Sdk services
    private readonly IFileFolderManagerService fileFolderManagerService;
    private readonly ILoggingService loggingService;

    /// <summary>
    /// Constructs the service
    /// </summary>
    /// <param name="fileFolderManagerService"></param>
    /// <param name="loggingService"></param>
    public ConfigurationService(
      IFileFolderManagerService fileFolderManagerService,
      ILoggingService loggingService)
    {
      // Store references to provided services
      this.fileFolderManagerService = fileFolderManagerService ?? throw new ArgumentNullException(nameof(fileFolderManagerService));
      this.loggingService = loggingService ?? throw new ArgumentNullException(nameof(loggingService));
      // Must run after both fields are assigned, because it reads the override paths and may log.
      ConstructConfiguration();
    }

    /// <summary>
    /// MetricsHub public api url
    /// </summary>
    public string MetricsHubPublicApiUrl { get; set; }

    /// <summary>
    /// MetricsHub public api public api key
    /// </summary>
    public string MetricsHubPublicApiPublicApiKey { get; set; }

    /// <summary>
    /// MetricsHub public api private api key
    /// </summary>
    public string MetricsHubPublicApiPrivateApiKey { get; set; }

    /// <summary>
    /// Constructs the configuration
    /// </summary>
    private void ConstructConfiguration()
    {
      // If the existence checks or the defaults themselves throw, the exception is only logged and
      // the properties may stay null. An exception thrown by the inner catch's logging call also
      // ends up here.
      try
      {
        // Check whether we're running with an override enabled
        if (Directory.Exists(fileFolderManagerService.OverrideDirectory) &&
          File.Exists(fileFolderManagerService.ConfigurationOverrideFilePath))
        {
          // A malformed file, a read error, or a file holding only JSON null (which makes the
          // deserialized object null) all land in the catch below, so the defaults are used
          // instead.
          try
          {
            // Read the override file
            var tempConfigurationOverride = JsonConvert.DeserializeObject<ConfigurationOverride>(
              File.ReadAllText(fileFolderManagerService.ConfigurationOverrideFilePath));

            // Ok so now we have override settings
            MetricsHubPublicApiUrl = tempConfigurationOverride.MetricsHubPublicApiUrl;
            // Fields missing from the override file are taken as null; there is no per-field
            // fallback to the defaults.
            MetricsHubPublicApiPublicApiKey = tempConfigurationOverride.MetricsHubPublicApiPublicApiKey;
            MetricsHubPublicApiPrivateApiKey = tempConfigurationOverride.MetricsHubPublicApiPrivateApiKey;

            // We're done
            return;
          }
          catch (Exception ex)
          {
            // Log it!
            loggingService.Info("Failed to read configuration override", ex, this);
          }
        }

        // Set default configuration
        MetricsHubPublicApiUrl = HttpConfiguration.MetricsHubPublicApiUrl;
        MetricsHubPublicApiPublicApiKey = HttpConfiguration.MetricsHubPublicApiPublicApiKey;
        MetricsHubPublicApiPrivateApiKey = HttpConfiguration.MetricsHubPublicApiPrivateApiKey;
      }
      catch (Exception ex)
      {
        // Log it!
        loggingService.Info("An unhandled exception occurred", ex, this);
      }
    }
  }
}
