using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.PathBuilders;

/// <summary>
/// Helper class who's main function is to provide paths to files and folders related to the config.
/// </summary>
public interface IBackupPathProvider
{
    /// <summary>
    /// This file exists at the root of each location or physical recovery device iff it has had a full backup successfully completed.
    /// </summary>
    string BackupFolderIdentifierFileName { get; }

    /// <summary>
    /// The name of the file which contains the backup details.
    /// </summary>
    string BackupDataDbFileName { get; }

    /// <summary>
    /// The name of the file which contains the last known good blocks for each disk backed up previously.
    /// </summary>
    string DatabaseVerificationFileName { get; }

    /// <summary>
    /// This is the file name of the folders database.
    /// </summary>
    string FoldersDbFileName { get; }

    /// <summary>
    /// The name of the file containing the backup details when locked.
    /// </summary>
    string BackupDataDbLockedFileName { get; }

    /// <summary>
    /// The name of the lock file for the backup data.
    /// </summary>
    string LockFileName { get; }


    /// <summary>
    /// The root folder that we will backup to and restore from.
    /// </summary>
    string RootFolderName { get; }

    /// <summary>
    /// The root folder that we will backup to and restore from for offsite backup.
    /// </summary>
    string RootOffsiteFolderName { get; }

    /// <summary>
    /// This holds the seed details.
    /// </summary>
    string SeedDetails { get; }

    /// <summary>
    /// Gets the path of the backup folder where a backup will be stored and/or stored backups will be retrieved.
    /// </summary>
    /// <param name="backupLocation"></param>
    /// <param name="host"></param>
    /// <param name="virtualMachine"></param>
    /// <returns></returns>
    List<string> GetBackupFolderPaths(BackupLocation backupLocation, Host host, List<VirtualMachine> virtualMachines);

    /// <summary>
    /// This returns folders in the location that belong to VMs not in activeVirtualMachines.
    /// </summary>
    List<string> GetInactiveBackupFolderPaths(IDriveProvider driveProvider, BackupLocation backupLocation, Host host, List<VirtualMachine> activeVirtualMachines);

    /// <summary>
    ///  Same as above but takes a single vm as input
    /// </summary>
    string GetBackupFolderPath(BackupLocation backupLocation, Host host, VirtualMachine virtualMachine);

    /// <summary>
    /// Same as localBackupLocationPath + previousHost.Name + GetRootFolderName() + vmSystemGuid but will be retrieved from and/or the previous BackupQueue;
    /// </summary>
    string GetBackupFolderPath(BackupLocation backupLocation, Host host);

    /// <summary>
    /// The agent folder is appended unless appendAgentFolder is false.
    /// </summary>
    string GetBackupFolderPath(BackupLocation backupLocation, bool appendAgentFolder = true);

    /// <summary>
    /// This maps sourceFile to its destination path through the directory mappings.
    /// </summary>
    string TranslateDestination(IDirectoryMappingsManager mapManager, string sourceFile);

    /// <summary>
    /// This also outputs the directory identifier used in the translation.
    /// </summary>
    string TranslateDestination(IDirectoryMappingsManager mapManager, string sourceFile, out string identifier);
}
