/*
 * Adds a staleness test for stored maintenance settings.
 */
using Lannoto.Constants.Maintenance;
using Lannoto.Contracts.Data.Maintenance;
using System;

namespace Lannoto.Providers.Maintenance.Helpers
{
    public static class Extensions
    {
        public static bool IsStale(this BackupAgentMaintenanceSetting backupAgentMaintenanceSetting)
        {
            // True once LastSuccessfulStatusCheck plus HeartbeatStale falls before the current UTC
            // time.
            return backupAgentMaintenanceSetting.LastSuccessfulStatusCheck.Add(AgentMaintenance.HeartbeatStale) < DateTime.UtcNow;
        }
    }
}
