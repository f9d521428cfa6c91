/*
 * Repository contract for maintenance routines. It lists all routines or those for one
 * JobOperationType, inserts and updates a routine object, and deletes one by string id. Disabling
 * by job type reports its outcome as a bool.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface IMaintenanceRoutine
    {
        List<MaintenanceRoutine> Get();
        List<MaintenanceRoutine> Get(JobOperationType jobType);
        void Insert(MaintenanceRoutine routine);
        void Update(MaintenanceRoutine routine);
        bool DisablebyJobType(JobOperationType jobType);
        void Delete(string id);
    }
}
