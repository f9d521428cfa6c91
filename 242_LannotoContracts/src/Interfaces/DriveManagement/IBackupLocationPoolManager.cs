/*
 * Picks the active location of a backup location pool, prepares a location, and returns a network
 * location for a shared local location, optionally for a given agent address.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Interfaces.DriveManagement
{
    public interface IBackupLocationPoolManager
    {
        BackupLocation GetActiveLocation(BackupLocationPool pool);
        void PrepareBackupLocation(BackupLocation location);
        NetworkBackupLocation GetSharedLocalBackupLocation(LocalBackupLocation location, string agentAddress = "");
    }
}
