using System.ServiceModel;

namespace Lannoto.Services.BackupAgent.Interface
{
    /// <summary>
    /// The backup agent's whole service contract: one endpoint carries every operation group, so
    /// a channel of this type can be used as any of the group interfaces.
    /// </summary>
    [ServiceContract]
    public interface IBackupAgentService : IBackupAgentConnectivity,
                                           IBackupAgentConfigurationSync,
                                           IBackupAgentHostEnvironmentOperations,
                                           IBackupAgentExchangeItemLevelRestore,
                                           IBackupAgentErrorReport,
                                           IBackupAgentJobManagement,
                                           IBackupAgentItemLevelRestore,
                                           IBackupAgentRestoreOperations,
                                           IBackupAgentInstantBoot,
                                           IBackupAgentDriveManagement,
                                           IBackupAgentMaintenance
    {
    }
}
