/*
 * Reads a JSON array of backup agent startup configurations from a file once, at construction, and
 * keeps it in memory for lookups. Callers can then fetch one entry by installed service name or by
 * port, or get the whole list. A failure is written to the trace log with a type and method label
 * and then rethrown, so callers still see the original exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Interfaces.BackupAgents;
using Lannoto.Contracts.Interfaces.Logging;
using Newtonsoft.Json;

namespace Lannoto.Providers.BackupAgent.Settings
{
    public class BackupAgentSettingProvider : IBackupAgentSettingProvider
    {
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Set only by LoadStartupConfiguration during construction; lookups read it without
        /// reloading, so later edits to the file are not seen.
        /// </summary>
        private List<BackupAgentStartupConfiguration> startupConfigurations;

        public BackupAgentSettingProvider(ILogProvider logProvider, string configurationPath)
        {
            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }

            if (configurationPath == null)
            {
                throw new ArgumentNullException(nameof(configurationPath));
            }

            this.logProvider = logProvider;
            // Loading happens here, so a missing file or malformed JSON makes the constructor
            // itself throw.
            LoadStartupConfiguration(configurationPath);
        }

        private void LoadStartupConfiguration(string configurationPath)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Attempting to Load BackupAgent Configuration from Path: {configurationPath}");
                string json = File.ReadAllText(configurationPath);
                startupConfigurations = JsonConvert.DeserializeObject<List<BackupAgentStartupConfiguration>>(json);
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Configuration Loaded Successfully.");
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Failed to Load BackupAgent Configuration from Path: {configurationPath}", ex);
                // The bare throw keeps the original stack trace after logging.
                throw;
            }
        }

        public BackupAgentStartupConfiguration GetStartupConfiguration(string serviceName)
        {
            try
            {
                // The comparison ignores case, so "BackupAgent" matches "backupagent"; with
                // duplicate names the entry earliest in the file wins, and no match gives default.
                return startupConfigurations.FirstOrDefault(x => x.InstalledServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Failed to Retrieve Startup Configuration for Service: {serviceName}", ex);
                throw;
            }
        }

        public BackupAgentStartupConfiguration GetStartupConfiguration(int port)
        {
            try
            {
                 // Same first-match rule as the name lookup: if two entries use port 5000, the one
                 // listed first is returned.
                 return startupConfigurations.FirstOrDefault(x => x.Port == port);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Failed to Retrieve Startup Configuration for Port: {port}", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the stored list itself rather than a copy, so changes a caller makes to it are
        /// seen by later lookups.
        /// </summary>
        public List<BackupAgentStartupConfiguration> GetStartupConfiguration()
        {
            try
            {
                return startupConfigurations;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Failed to Retrieve Startup Configurations.", ex);
                throw;
            }
        }
    }
}
