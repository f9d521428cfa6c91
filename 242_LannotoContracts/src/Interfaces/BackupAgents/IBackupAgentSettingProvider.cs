/*
 * Declares lookups of backup agent startup configurations, by service name or by port.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.BackupAgents;

namespace Lannoto.Contracts.Interfaces.BackupAgents
{
    public interface IBackupAgentSettingProvider
    {
        BackupAgentStartupConfiguration GetStartupConfiguration(string serviceName);

        BackupAgentStartupConfiguration GetStartupConfiguration(int port);

        /// <summary>
        /// The overload without parameters returns a list rather than a single configuration.
        /// </summary>
        List<BackupAgentStartupConfiguration> GetStartupConfiguration();
    }
}
