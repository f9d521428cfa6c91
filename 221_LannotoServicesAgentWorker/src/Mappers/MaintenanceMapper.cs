/*
 * Converts maintenance mode state into its brief form, turning enum values and enum lists into
 * ints. MapDefault returns a fixed brief built without any state.
 */
using System.Linq;
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Contracts.Dto;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class MaintenanceMapper
    {
        /// <summary>
        /// Not exclusive, with empty operation lists and status and job type 0; TriggerType is not
        /// assigned.
        /// </summary>
        public static MaintenanceModeStateBrief MapDefault()
        {
            return new MaintenanceModeStateBrief
            {
                Exclusive = false,
                AllowedOperations = new System.Collections.Generic.List<int>(),
                AllowedSubOperations = new System.Collections.Generic.List<int>(),
                JobOperationType = 0,
                MaintenanceStatus = 0
            };
        }

        public static MaintenanceModeStateBrief Map(MaintenanceModeState maintenanceModeState)
        {
            // A null source list becomes an empty list, so both list properties of the result are
            // never null.
            var allowedOperations = maintenanceModeState.AllowedOperations == null
                ? new System.Collections.Generic.List<int>()
                : maintenanceModeState.AllowedOperations.Select(x => (int)x).ToList();

            var allowedSubOperations = maintenanceModeState.AllowedSubOperations == null
                ? new System.Collections.Generic.List<int>()
                : maintenanceModeState.AllowedSubOperations.Select(x => (int)x).ToList();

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
