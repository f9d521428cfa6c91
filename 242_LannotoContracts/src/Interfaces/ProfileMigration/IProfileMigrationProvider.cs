/*
 * Declares checking V8 profile migration support, launching the migrator, and listing configured,
 * conflicted and migratable VMs and backup locations.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Dto.ProfileMigration;

namespace Lannoto.Contracts.Interfaces.ProfileMigration
{
    public interface IProfileMigrationProvider
    {
        ProfileMigrationSupport GetV8ProfileMigrationStatus();
        ProfileMigrationSupport GetOBSV8ProfileMigrationStatus();
        string LaunchProfileMigratorExe(ProfileMigratorStarter starter, bool fromUI = false);
        List<VirtualMachineMigratable> GetConfiguredV8VirtualMachines();
        List<ConflictedVirtualMachine> GetConflictedVirtualMachines();
        List<BackupLocationStatistics> GetBackupLocations();
        /// <summary>
        /// Takes both lists explicitly, so it can be fed from GetConflictedVirtualMachines and
        /// GetConfiguredV8VirtualMachines.
        /// </summary>
        List<VirtualMachineMigratable> FilterOutConflictedVMs(List<ConflictedVirtualMachine> conflictedVms, List<VirtualMachineMigratable> migratableVms);
        bool IsHostAlreadyConfigured();
    }
}
