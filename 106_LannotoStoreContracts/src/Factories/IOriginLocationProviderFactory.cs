/*
 * Declares a factory that builds an IOriginLocationProvider for a backup location and can release
 * the instances it built.
 */
using Lannoto.Common.Castle;
using Lannoto.Store.Contracts.Factories;
using Lannoto.Store.Contracts.Resource;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Store.Contracts.Factories
{
    public interface IOriginLocationProviderFactory : IReleaseComponent<IOriginLocationProvider>
    {
        IOriginLocationProvider GetOriginLocationProvider(BackupLocation backupLocation);
    }
}
