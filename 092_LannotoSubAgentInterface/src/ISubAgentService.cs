using System.ServiceModel;

namespace Lannoto.SubAgent.Interface
{
    /// <summary>
    /// The sub-agent's whole service contract: one endpoint carries every operation group, so a
    /// channel of this type can be used as any of the group interfaces.
    /// </summary>
    [ServiceContract]
    public interface ISubAgentService : ISubAgentConnectionManagement,
                                        ISubAgentControllerOperations,
                                        ISubAgentSnapshotOperations,
                                        ISubAgentHostEnvironmentOperations,
                                        ISubAgentRestoreOperations,
                                        ISubAgentItemLevelRestore,
                                        ISubAgentExchangeItemLevelRestore,
                                        ISubAgentMaintenance,
                                        ISubAgentErrorReport
    {
    }
}
