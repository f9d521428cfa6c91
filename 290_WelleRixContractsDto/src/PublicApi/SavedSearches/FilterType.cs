/*
 * Filters a saved search can apply, each pinned to a number from 0 to 11, so reordering the
 * members leaves their values unchanged.
 */
namespace WelleRix.Contracts.Dto.PublicApi.SavedSearches
{
    public enum FilterType
    {
        FailedBackups = 0,
        SuccessfulBackups = 1,
        BackupWithWarnings = 2,
        TotalBackupSize = 3,
        LastBackupDuration = 4,
        LastBackupTransferred = 5,
        VirtualMachinesNotBacked = 6,
        VirtualMachinesNoScheduled = 7,
        NextBackupsScheduled = 8,
        VirtualMachinesNotConfigured = 9,
        AgentDisconnectedNotSynced = 10,
        CdpEnabled = 11,
    }
}
