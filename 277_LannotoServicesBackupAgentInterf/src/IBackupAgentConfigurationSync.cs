using System;
using System.ServiceModel;

using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.BackupAgent.Interface
{
    /// <summary>
    /// Lets the server push configuration changes to an agent and check whether both sides hold the
    /// same configuration.
    /// </summary>
    [ServiceContract]
    public interface IBackupAgentConfigurationSync
    {
        /// <summary>
        /// Install new config, e.g. after config is saved to database.
        /// </summary>
        [OperationContract]
        ServiceReturn LoadConfigCache(string database);

        /// <summary>
        /// Controls whether the backup agent's sync version is the same as the specified sync version.
        /// </summary>
        /// <returns>Success indicates a successful operation and sync version result indicates whether the specified sync veresion is the same as the backup agent's sync version.</returns>
        [OperationContract]
        ServiceReturn<bool> SyncVersionGuidMatches(Guid syncVersionGuid);
    }
}
