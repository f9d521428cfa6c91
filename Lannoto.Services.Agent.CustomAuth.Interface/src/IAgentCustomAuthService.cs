using System.ServiceModel;
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.CustomAuth.Interface
{
    /// <summary>
    /// The agent's service for calls that carry their own job authentication: it hands the store
    /// and the dedup service the token a job authenticates with, and takes it back when the job
    /// ends. Every call answers with a ServiceReturn whose ReturnResult is OK on success.
    /// </summary>
    [ServiceContract]
    public interface IAgentCustomAuthService : IAgentCustomAuthActivity, IAgentCustomAuthDataSync, IAgentCustomAuthConfigBackup, IAgentCustomAuthVssHandler, IAgentCustomAuthVssQueue, IAgentCustomAuthVolumeBitmapStore, IAgentCustomAuthConnectivity, IAgentCustomAuthDriveManagement, IAgentCustomAuthStoreAuthTokens
    {
        [OperationContract]
        ServiceReturn DedupServiceAddJobToken(string jobId, string authToken);

        [OperationContract]
        ServiceReturn DedupServiceRemoveJobToken(string jobId, string authToken);

        /// <summary>
        /// A backup agent reports the stage its maintenance routine has reached; the agent answers
        /// with the stage it holds for that backup agent (None once maintenance is over).
        /// </summary>
        [OperationContract]
        ServiceReturn UpdateBackupAgentMaintenanceStatus(string backupAgentId, MaintenanceStatus maintenanceStatus);

        [OperationContract]
        ServiceReturn<MaintenanceStatus> GetAgentMaintenanceRoutineStatus(string backupAgentId);
    }
}
