/*
 * Reports free space for local and network folder locations by handing the stored backup location
 * to the drive provider.
 */
namespace Lannoto.Providers.Deduplication.Providers.FreeSpace
{
    using Lannoto.Contracts.Interfaces.DriveManagement;
    using Lannoto.Contracts.Interfaces.FreeSpace;
    using Lannoto.Vmb.SharedContracts.Data.Config;

    internal class FolderFreeSpaceProvider : IFreeSpaceProvider
    {
        private readonly IDriveProvider         driveProvider;
        private readonly BackupLocation backupLocation;

        public FolderFreeSpaceProvider(IDriveProvider driveProvider, BackupLocation backupLocation)
        {
            this.driveProvider = driveProvider;
            this.backupLocation = backupLocation;
        }

        public long GetFreeSpace()
        {
            long spaceAvailable;
            // The call's return value is what this provider reports, and the spaceAvailable out
            // value is discarded.
            var result = driveProvider.GetFreeSpace(this.backupLocation, out spaceAvailable);

            return result;
        }
    }
}
