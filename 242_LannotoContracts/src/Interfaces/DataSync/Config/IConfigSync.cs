/*
 * Declares how the configuration cache database is built from the configuration database, either
 * from a list of host ids or from one backup agent id. It also covers syncing all or specific
 * agents, clearing one agent's configuration and syncing proxy data. The populateProxyData
 * argument of SyncConfiguration defaults to false.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Config;
using ResetFlag = Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag;

namespace Lannoto.Contracts.Interfaces.DataSync.Config
{
    public interface IConfigSync
    {
        IConfigCacheDatabase GetConfigCacheDatabaseFromConfigDatabase(List<string> hostIds);

        IConfigCacheDatabase GetConfigCacheDatabaseFromConfigDatabaseById(string backupAgentId);

        List<ResetFlag> GetConfigResetFlagFromConfigDatabaseById(string backupAgentId);

        bool SyncConfiguration(bool populateProxyData = false);
        void SyncSpecificConfiguration(List<string> backupAgentIds);
        bool CheckAndSyncConfiguration();

        bool ClearConfiguration(string backupAgentId);

        void SyncProxyData(ProxyData proxyConfig);
    }
}
