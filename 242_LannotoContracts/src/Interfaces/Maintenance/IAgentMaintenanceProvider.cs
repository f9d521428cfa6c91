/*
 * Coordinates maintenance mode across backup agents under a maintenance routine id. It prepares
 * each agent using its job ids, tracks per-agent status and staleness, and records finished jobs.
 * It also aborts or cancels maintenance and offers a way to register abort callbacks.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Interfaces.Maintenance {
    public interface IAgentMaintenanceProvider {

        /// <summary>
        /// backupAgentJobIds maps a string key to a list of job ids. The trigger type is passed
        /// alongside it and is also exposed through the TriggerType property.
        /// </summary>
        bool PrepareForMaintenanceMode(MaintenanceRoutine maintenanceRoutine, Dictionary<string, List<string>> backupAgentJobIds, TriggerType triggerType);

        MaintenanceRoutine RetrieveMaintenanceRoutine();

        bool AnyBackupAgentStale(string maintenanceRoutineId);
        
        bool AllBackupAgentStaleWaiting();

        /// <summary>
        /// Returns a single MaintenanceStatus for the routine, the lowest one by the method's name.
        /// </summary>
        MaintenanceStatus RetrieveLowestMaintenanceStatus(string maintenanceRoutineId);

        void MaintenanceJobCompleted(string backupAgentId, List<string> jobIds);

        // ReSharper disable once UnusedMember.Global
        bool AbortMaintenanceMode(string maintenanceRoutineId, bool manual = false);

        /// <summary>
        /// Unlike AbortMaintenanceMode, whose manual flag defaults to false, this takes only the
        /// routine id.
        /// </summary>
        bool CancelMaintenanceMode(string maintenanceRoutineId);

        void UpdateBackupAgentMaintenanceStatus(string backupAgentId, MaintenanceStatus maintenanceStatus);

        bool IsCurrentMaintenanceJobOperationType(JobOperationType jobOperationType);

        TriggerType TriggerType { get; }
        void AddAbortCallback(System.Action onAbort);
    }
}
