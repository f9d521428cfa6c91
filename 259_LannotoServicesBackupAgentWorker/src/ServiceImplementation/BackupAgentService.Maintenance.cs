using System.Collections.Generic;
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Services.BackupAgent.Worker.ServiceImplementation
{
    /// <summary>
    /// The maintenance half of the agent's contract (IBackupAgentMaintenance), which the engine's
    /// maintenance routines (267) call. This build of the agent installs no maintenance provider
    /// (the older build, 098, did), so it runs no maintenance routine and answers each call with
    /// OperationNotAllowed; the engine then keeps the agent out of the routine.
    /// </summary>
    public partial class BackupAgentService
    {
        public ServiceReturn<MaintenanceStatus> PrepareForMaintenanceMode(JobOperationType maintenanceJobType, List<JobOperationType> allowedOperations, List<JobSubOperationType> allowedSubOperations)
        {
            return new ServiceReturn<MaintenanceStatus>(ServiceReturnResult.OperationNotAllowed);
        }

        public ServiceReturn<MaintenanceStatus> RetrieveMaintenanceStatus()
        {
            return new ServiceReturn<MaintenanceStatus>(ServiceReturnResult.OperationNotAllowed);
        }

        public ServiceReturn<MaintenanceStatus> AbortMaintenanceMode(JobOperationType maintenanceJobType, List<string> jobIds)
        {
            return new ServiceReturn<MaintenanceStatus>(ServiceReturnResult.OperationNotAllowed);
        }

        public ServiceReturn CancelMaintenenceMode(JobOperationType maintenanceJobType)
        {
            return new ServiceReturn { ReturnResult = ServiceReturnResult.OperationNotAllowed };
        }
    }
}
