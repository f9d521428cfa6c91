using System.ServiceModel;

namespace Lannoto.Services.Agent.Interface
{
    /// <summary>
    /// The engine's one service contract: every part of the agent service's surface, as the
    /// engine's AgentService implements it and the console, REST service and proxies call it.
    /// </summary>
    [ServiceContract]
    public interface IAgentService : IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts,
        IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory,
        IAgentErrorReport, IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore, IAgentReports,
        IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore,
        IAgentFileSystem, IAgentActivity, IAgentRestoreOperations, IAgentMaintenance, IAgentCentralMonitoringConsole,
        IAgentDataVerification, IAgentReplication, IAgentProxySettings, IAgentProfileMigration
    {
    }
}
