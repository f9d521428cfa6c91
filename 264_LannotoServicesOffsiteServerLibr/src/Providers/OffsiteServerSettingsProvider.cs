/*
 * Loads a JSON list of offsite server startup configurations from a file once, in the constructor,
 * and returns that list on request. Both arguments are checked for null before the file is read.
 * Read or parse failures are traced with the path and rethrown, so construction fails instead of
 * producing a provider without data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Newtonsoft.Json;

namespace Lannoto.Services.OffsiteServer.Library.Providers
{
  public class OffsiteServerSettingsProvider : IOffsiteServerSettingsProvider
  {
    private readonly ILogProvider logProvider;
    /// <summary>
    /// Filled once by the constructor; it can be null if the file contains the JSON literal null.
    /// </summary>
    private List<OffsiteServerStartupConfiguration> startupConfigurations;

    public OffsiteServerSettingsProvider(ILogProvider logProvider, string configurationPath)
    {
      if (logProvider == null)
      {
        throw new ArgumentNullException("logProvider");
      }

      if (configurationPath == null)
      {
        throw new ArgumentNullException("configurationPath");
      }

      this.logProvider = logProvider;
      LoadStartupConfiguration(configurationPath);
    }
    private void LoadStartupConfiguration(string configurationPath)
    {
      try
      {
        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Attempting to Load OffsiteServer Configuration from Path: " + configurationPath);
        // Reads the whole file synchronously; a missing file or invalid JSON throws into the catch
        // below.
        var fileString = File.ReadAllText(configurationPath);
        startupConfigurations = JsonConvert.DeserializeObject<List<OffsiteServerStartupConfiguration>>(fileString);
        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Configuration Loaded Successfully.");
      }
      catch (Exception ex)
      {
        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Load OffsiteServer Configuration from Path: " + configurationPath, ex);
        throw;
      }
    }

    public List<OffsiteServerStartupConfiguration> GetStartupConfiguration()
    {
      try
      {
        // Returns the same list instance on every call, so changes one caller makes are visible to
        // later callers.
        return startupConfigurations;
      }
      catch (Exception ex)
      {
        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Retrieve Startup Configurations.", ex);
        throw;
      }
    }
  }
}
