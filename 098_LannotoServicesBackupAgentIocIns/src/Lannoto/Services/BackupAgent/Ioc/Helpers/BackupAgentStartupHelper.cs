/*
 * Holds the service name passed with the sn command-line option, which is read later to select
 * this instance's configuration.
 */
using System.Collections.Concurrent;
using Lannoto.Contracts.Data.BackupAgents;

namespace Lannoto.Services.BackupAgent.Ioc.Helpers
{
    public static class BackupAgentStartupHelper
    {
        public static string BackupAgentServiceName { get; set; }
    }
}
