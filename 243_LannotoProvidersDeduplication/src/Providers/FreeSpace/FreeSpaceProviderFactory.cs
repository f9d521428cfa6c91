/*
 * Picks a free-space provider for a backup location by its location type: local and network paths
 * get a folder-based provider built from the shared drive provider and the location, while the
 * three cloud types get a cloud provider.
 */
namespace Lannoto.Providers.Deduplication.Providers.FreeSpace
{
    using System;
    using Lannoto.Contracts.Interfaces.DriveManagement;
    using Lannoto.Contracts.Interfaces.FreeSpace;
    using Lannoto.Vmb.SharedContracts.Data.Config;

    public class FreeSpaceProviderFactory
    {
        private readonly IDriveProvider driveProvider;

        public FreeSpaceProviderFactory(IDriveProvider driveProvider)
        {
            this.driveProvider = driveProvider;
        }

        /// <summary>
        /// Only Local, Network and the cloud types (WelleRixStorage, AzureBlobStorage, S3) are supported.
        /// </summary>
        public IFreeSpaceProvider GetFreeSpaceProvider(BackupLocation backupLocation)
        {
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                case LocationType.Network:
                    // Every folder provider made here reuses the one drive provider passed to the
                    // constructor.
                    return new FolderFreeSpaceProvider(this.driveProvider, backupLocation);
                case LocationType.WelleRixStorage:
                case LocationType.AzureBlobStorage:
                case LocationType.S3:
                    // The cloud provider receives neither the drive provider nor the location.
                    return new CloudFreeSpaceProvider();
                default:
                    // Any other location type throws, so callers must expect
                    // NotSupportedException.
                    throw new NotSupportedException($"Location type {backupLocation.LocationType} not supported");
            }
        }
    }
}
