using System.ServiceModel;

namespace Lannoto.Agent.Interface
{
    /// <summary>
    /// The older engine's (V7/V8) one service contract: the contracts its AgentService implements,
    /// which the console, REST service and 226's proxies reach over net.tcp.
    /// </summary>
    [ServiceContract]
    public interface IAgentService : IAgentConfiguration, IAgentConnectionManagement, IAgentDriveManagement,
        IAgentErrorHistory, IAgentFileSystem, IAgentHistory, IAgentHostEnvironment, IAgentInstantBoot,
        IAgentItemLevelRestore, IAgentJobManagement, IAgentJobScheduling, IAgentLicensing, IAgentMaintenance,
        IAgentMigrate, IAgentNotifications, IAgentProgress, IAgentRestoreOperations, IAgentVirtualMachineSummary,
        IAgentReports, IAgentCallbacks, IAgentInstallers, IAgentExchangeItemLevelRestore, IAgentCharts,
        IAgentCentralMonitoringConsole, IAgentErrorReport, IAgentMspLink
    {
    }
}
