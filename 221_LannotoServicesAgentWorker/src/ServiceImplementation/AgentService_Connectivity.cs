using Lannoto.Services.Agent.Interface;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation {
    public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts,
        IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory,
        IAgentErrorReport, IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore, IAgentReports,
        IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore,
        IAgentFileSystem, IAgentActivity, IAgentRestoreOperations, IAgentMaintenance, IAgentCentralMonitoringConsole,
        IAgentDataVerification, IAgentReplication, IAgentProxySettings, IAgentProfileMigration {
    }
}
