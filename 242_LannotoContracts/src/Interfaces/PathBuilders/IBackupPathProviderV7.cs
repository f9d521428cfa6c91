using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.PathBuilders
{
    /// <summary>
    /// Provides methods for getting backup focused paths for local and offsite http storages.
    /// Created to abstract and consolidate paths used in this context, so that we don't repeat same logic in different places.
    /// </summary>
    public interface IBackupPathProviderV7
    {
        /// <summary>
        /// Filename for the database file that contains backup size information.
        /// It is situated in the backup folder that is on the first location of the backup chain.
        /// </summary>
        string BackupFolderIdentifierFileName { get; }

        /// <summary>
        /// Filename for the backup data database file.
        /// It is situated in the root of the backup folder.
        /// Supports NATIVE, UPGRADED, and TESTING versions.
        /// </summary>
        string BackupDataDbFileName { get; }

        /// <summary>
        /// Name of the database verification file.
        /// </summary>
        string DatabaseVerificationFileName { get; }

        /// <summary>
        /// File names and folder names used to build every backup path below; changing a value
        /// changes where existing backups are looked for.
        /// </summary>
        string LockFileName { get; }
        string RootFolderName { get; }
        string FoldersDbFileName { get; }
        string RootOffsiteFolderName { get; }
        /// <summary>
        /// Name of the seed details file.
        /// </summary>
        string SeedDetails { get; }

        /// <summary>
        /// Returns a list of all existing backup folder paths on a given backup location for a given host.
        /// This also checks for the existence of the backup folder.
        /// If VM list is passed then it will skip the filtering step and will return only paths of active virtual machines.
        /// Otherwise only host is used to return a full list of paths.
        /// </summary>
        /// <param name="backupLocation">BackupLocation object to search on.</param>
        /// <param name="host">Host object to determine host's backup folder name.</param>
        /// <param name="virtualMachines">Optional list of virtual machines to filter paths on.</param>
        /// <returns>List of path to existing backup folders relative to the given backup location.</returns>
        List<string> GetBackupFolderPaths(BackupLocation backupLocation, HostBase host,
            List<VirtualMachineBase> virtualMachines);

        /// <summary>
        /// Returns a list of all paths that should contain inactive backup folders.
        /// This method works by enumerating real directories on the disk and filtering out all active virtual machines.
        /// This also checks for the existence of the backup folder.
        /// </summary>
        /// <param name="driveProvider">Drive provider that provides NTFS information on of which locations to filter.</param>
        /// <param name="backupLocation">BackupLocation object to search on.</param>
        /// <param name="host">Host object to determine host's backup folder name.</param>
        /// <param name="activeVirtualMachines">List of active virtual machines to filter out</param>
        List<string> GetInactiveBackupFolderPaths(IDriveProvider driveProvider, BackupLocation backupLocation,
            HostBase host, List<VirtualMachineBase> activeVirtualMachines);

        /// <summary>
        /// Returns backup folder path for a given backup location, host and virtual machine.
        /// </summary>
        /// <param name="backupLocation">Backup location object to get the offsite location id.</param>
        /// <param name="host">Host object to determine the backup folder name.</param>
        /// <param name="virtualMachine">Virtual machine object to determine the backup folder name.</param>
        string GetBackupFolderPath(BackupLocation backupLocation, HostBase host, VirtualMachineBase virtualMachine);

        /// <summary>
        /// Returns backup folder path for a given backup location and host. 
        /// </summary>
        /// <param name="backupLocation">Backup location object to get the offsite location id.</param>
        /// <param name="host">Host object to determine the backup folder name.</param>
        string GetBackupFolderPath(BackupLocation backupLocation, HostBase host);

        /// <summary>
        /// Returns backup folder path for a given backup location. 
        /// </summary>
        /// <param name="backupLocation">Backup location object to get the offsite location id.</param>
        /// <param name="appendAgentFolder">Whether to add the agent folder to the return path.</param>
        /// <param name="isAosBackup">Whether this is supplied for an AOS backup, in which case the NATIVE path should be returned.</param>
        string GetBackupFolderPath(BackupLocation backupLocation, bool appendAgentFolder = true, bool isAosBackup = false);
    }
}
