/*
 * Puts the backup agent into and out of maintenance mode and answers whether work may run.
 * PrepareForMaintenanceMode takes the maintenance job type, the blocked operations and
 * sub-operations, and the current jobs, and returns a status. The Is methods answer queries
 * against operation types, sub-operation types or job types. ResetMaintenanceMode or
 * CancelMaintenanceMode leaves the mode.
 */
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Contracts.Data.Maintenance;

namespace Lannoto.Contracts.Interfaces.Maintenance;

public interface IBackupAgentMaintenanceProvider
{
    MaintenanceStatus PrepareForMaintenanceMode(
        JobOperationType maintenanceJobType, 
        List<JobOperationType> blockedOperations, 
        List<JobSubOperationType> blockedSubOperations,
        List<Job> currentJobList);

    void ResetMaintenanceMode();

    void CancelMaintenanceMode(JobOperationType maintenanceJobType);

    void SetMaintenanceStatus(MaintenanceStatus maintenanceStatus, bool updateAgent = false);
    MaintenanceStatus RetrieveMaintenanceStatus();

    bool IsOperationAllowed(JobOperationType jobOperationType);

    bool IsSubOperationAllowed(JobSubOperationType jobSubOperationType);

    bool IsOperationAllowed(JobType jobType);

    bool IsCurrentMaintenanceJobOperationType(JobOperationType jobOperationType);

    JobOperationType GetCurrentMaintenanceJobOperationType();

    void SetMaintenanceStatusByJobList(List<Job> activeJobs, List<Job> pendingJobs, bool updateAgent = false);

    bool IsAgentInMaintenanceMode();
}
