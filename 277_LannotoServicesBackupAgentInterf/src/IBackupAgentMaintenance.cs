using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Services.BackupAgent.Interface
{
    /// <summary>
    /// WCF contract by which the agent leads a backup agent through a maintenance routine: each
    /// call answers with the stage the backup agent has reached.
    /// </summary>
    [ServiceContract]
    public interface IBackupAgentMaintenance
    {
        [OperationContract]
        ServiceReturn<MaintenanceStatus> PrepareForMaintenanceMode(JobOperationType maintenanceJobType, List<JobOperationType> allowedOperations, List<JobSubOperationType> allowedSubOperations);

        [OperationContract]
        ServiceReturn<MaintenanceStatus> RetrieveMaintenanceStatus();

        [OperationContract]
        ServiceReturn<MaintenanceStatus> AbortMaintenanceMode(JobOperationType maintenanceJobType, List<string> jobIds);

        [OperationContract]
        ServiceReturn CancelMaintenenceMode(JobOperationType maintenanceJobType);
    }
}
