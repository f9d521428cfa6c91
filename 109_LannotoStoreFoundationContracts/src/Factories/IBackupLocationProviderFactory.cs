/*
 * Factory contract that supplies a provider for a given backup location and takes providers back
 * through Release.
 */
namespace Lannoto.Store.Foundation.Contracts.Factories
{
    public interface IBackupLocationProviderFactory
    {
        IBackupLocationProvider GetBackupLocationProvider(Lannoto.Store.Contracts.Locations.BackupLocation backupLocation);

        void Release(IBackupLocationProvider store);
    }
}
