/*
 * Builds the UI brief for maintenance mode state. It gives either a default for when no state is
 * available, or a converted copy of a contract state with its enums turned into ints.
 */
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Services.UserInterface.Interface.Dto;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class MaintenanceMapper
    {
        /// <summary>
        /// Default means not exclusive, no allowed operations or sub-operations, and status and job
        /// type 0; TriggerType keeps its default value.
        /// </summary>
        public static MaintenanceModeStateBrief MapDefault()
        {
            return new MaintenanceModeStateBrief
            {
                Exclusive = false,
                AllowedOperations = new List<int>(),
                AllowedSubOperations = new List<int>(),
                JobOperationType = 0,
                MaintenanceStatus = 0
            };
        }

        public static MaintenanceModeStateBrief Map(MaintenanceModeState maintenanceModeState)
        {
            // Null operation lists become empty lists, so the brief's lists are never null; each
            // enum value is stored as its int.
            var allowedOperations = maintenanceModeState.AllowedOperations == null ?
                new List<int>() :
                maintenanceModeState.AllowedOperations.Select(x => (int)x).ToList();
            var allowedSubOperations = maintenanceModeState.AllowedSubOperations == null ?
                new List<int>() :
                maintenanceModeState.AllowedSubOperations.Select(x => (int)x).ToList();

            return new MaintenanceModeStateBrief
            {
                Exclusive = maintenanceModeState.Exclusive,
                MaintenanceStatus = (int)maintenanceModeState.MaintenanceStatus,
                JobOperationType = (int)maintenanceModeState.JobOperationType,
                AllowedOperations = allowedOperations,
                AllowedSubOperations = allowedSubOperations,
                TriggerType = (int)maintenanceModeState.TriggerType
            };
        }
    }
}
