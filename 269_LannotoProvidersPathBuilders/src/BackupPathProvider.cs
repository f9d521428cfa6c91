namespace Lannoto.Providers.PathBuilders
{
    using Base.IO;
    using Contracts.Data.Config;
    using Contracts.Data.DriveManagement;
    using Contracts.Interfaces.BackupData;
    using Contracts.Interfaces.Branding;
    using Contracts.Interfaces.DriveManagement;
    using Contracts.Interfaces.Logging;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using static Base.IO.Paths.BasicPathOps;

    /// <summary>
    /// Builds backup destinations as location, then root folder, then host ClusterId, then
    /// VirtualMachineSystemId.
    /// </summary>
    public class BackupPathProvider : Contracts.Interfaces.PathBuilders.IBackupPathProvider
    {
        private readonly IProductBrandManager productBrandManager;

        public string BackupFolderIdentifierFileName => Resources.Strings.FileAndFolderNames.BackupFolderIdentifierFileName;
        public string RootFolderName => productBrandManager.BackupFolderName;
        public string RootOffsiteFolderName => productBrandManager.OffsiteFolderName;
        public string BackupDataDbFileName => Resources.Strings.FileAndFolderNames.BackupDataDbFileName;
        public string DatabaseVerificationFileName => Resources.Strings.FileAndFolderNames.VerificationDatabase;
        public string FoldersDbFileName => Resources.Strings.FileAndFolderNames.FoldersDbFileName;
        public string BackupDataDbLockedFileName => Resources.Strings.FileAndFolderNames.BackupDataDbLockedFileName;
        public string LockFileName => Resources.Strings.FileAndFolderNames.LockFileName;
        public string SeedDetails => Resources.Strings.FileAndFolderNames.SeedDetails;

        public BackupPathProvider(IProductBrandManager productBrandManager)
        {
            this.productBrandManager = productBrandManager;
        }

        /// <summary>
        /// Gets list of backup folder paths for list of input virtual machines
        /// </summary>
        /// <param name="backupLocation"></param>
        /// <param name="host"></param>
        /// <param name="virtualMachines"></param>
        /// <returns></returns>
        public List<string> GetBackupFolderPaths(BackupLocation backupLocation, Host host, List<VirtualMachine> virtualMachines)
        {
            return virtualMachines.Select((virtualMachine) => (GetBackupFolderPath(backupLocation, host, virtualMachine))).ToList();
        }

        /// <summary>
        /// Gets list of folder paths for backup folders that are not linked to
        /// any of the input virtual machines.
        /// </summary>
        /// <param name="driveProvider"></param>
        /// <param name="backupLocation"></param>
        /// <param name="host"></param>
        /// <param name="activeVirtualMachines"></param>
        /// <returns></returns>
        public List<string> GetInactiveBackupFolderPaths(IDriveProvider driveProvider, BackupLocation backupLocation, Host host, List<VirtualMachine> activeVirtualMachines) {
            // Every direct subfolder of the host folder is listed and kept unless its name matches
            // an active machine system ID.
            var hostBackupFolderPath = GetBackupFolderPath(backupLocation, host);

            // Matching compares the folder name to VirtualMachineSystemId, which
            // GetBackupFolderPath uses to name the folder. With an empty active list, every
            // subfolder is returned.
            return driveProvider.ListDirectory(hostBackupFolderPath, true).Select((directory) => (new {
                directory,
                found = activeVirtualMachines.Any((virtualMachine) => (virtualMachine.VirtualMachineSystemId.Equals(directory.DirectoryName, StringComparison.OrdinalIgnoreCase)))
            })).Where((ad) => (!ad.found)).Select((ad) => (ad.directory.DirectoryFullPath)).ToList();
        }

        /// <summary>
        /// Gets a virtual machine folder path
        /// </summary>
        /// <param name="backupLocation"></param>
        /// <param name="host"></param>
        /// <param name="virtualMachine"></param>
        /// <returns></returns>
        public string GetBackupFolderPath(BackupLocation backupLocation, Host host, VirtualMachine virtualMachine)
        {
            // The machine folder is named by VirtualMachineSystemId under the host folder.
            return Paths.Combine(GetBackupFolderPath(backupLocation, host), virtualMachine.VirtualMachineSystemId);
        }

        /// <summary>
        /// Get the host folder path from the top of the agent root folder
        /// </summary>
        /// <param name="backupLocation"></param>
        /// <param name="host"></param>
        /// <returns></returns>
        public string GetBackupFolderPath(BackupLocation backupLocation, Host host)
        {
            // whether we already have the agent folder in place
            string backupPath = GetBackupFolderPath(backupLocation, true);
            // Hosts are separated by ClusterId, so hosts sharing a ClusterId share one folder.
            return Paths.Combine(backupPath, host.ClusterId);
        }

        /// <summary>
        /// Get the folder path from the top of the agent root folder- ie:
        /// either the agent root folder path, or its parent folder path
        /// </summary>
        /// <param name="backupLocation"></param>
        /// <param name="appendAgentFolder"></param>
        /// <returns></returns>
        public string GetBackupFolderPath(BackupLocation backupLocation, bool appendAgentFolder = true)
        {
            // Server locations have no local path form here and are always rejected.
            if (backupLocation is ServerBackupLocation)
            {
                throw new Exception("ALTERR_BACKUPPATHPROVIDER_001");
            }

            bool append = true;

            // The rest of the method works only on the ToString form of the location.
            string locationString = backupLocation.ToString();

            // Users may have specified the full path to the agent folder for the platform. If so, we don't 
            // want to append the folder name again, with or without a trailing '\'.
            if (locationString.EndsWith("\\" + RootFolderName, StringComparison.OrdinalIgnoreCase) ||
                locationString.EndsWith("\\" + RootFolderName + "\\", StringComparison.OrdinalIgnoreCase))
            {
                // For example "D:\Backups\" plus RootFolderName, with or without a trailing
                // backslash, is used as given.
                append = false;
            }

            // if we specify a UNC path with no additional directory info please append the folder name
            if ((backupLocation is NetworkBackupLocation) && !append)
            {
                // A UNC path ending in the root folder name with two segments or fewer, such as
                // "\\server\" plus RootFolderName, still has the root folder appended.
                var locationStringStructure = locationString.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                if (locationStringStructure.Length <= 2)
                {
                    append = true;
                }
            }

            // Backup to an Lannoto Partition UNC
            if (backupLocation is NetworkBackupLocation && append == true)
            {
                var locationStringStructure = locationString.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                // For example "\\server\Lannoto-X$\data" splits into "server", "Lannoto-X$",
                // "data", so the second segment is the share name.
                if (locationStringStructure.Length >= 2)
                {
                    // Second element is the Folder + $. check for Lannoto-
                    string label = locationStringStructure[1];
                    // The prefix check is case-sensitive, unlike the root folder checks above.
                    if (label.StartsWith("Lannoto-") && label.EndsWith("$"))
                    {
                        append = false;
                    }
                }
            }

            // When appendAgentFolder is true the root folder is appended if append is true;
            // otherwise the location is returned without it.
            if (appendAgentFolder)
            {
                if (append)
                {
                    // Must explicitly specify '\' as Path function performs a format[0] check and fails
                    // on UNC with '/' backslash, thinking it's a relative path.
                    return Paths.CombineMultiple(locationString, RootFolderName);
                }
                else
                {
                    return locationString;
                }
            }

            if (append)
            {
                return locationString;
            }

            return locationString;
        }

        /// <summary>
        /// Takes a source file path and returns the equivalent translated database path using the backup set
        /// mapping database.
        /// </summary>
        /// <param name="mapManager"></param>
        /// <param name="sourceFile"></param>
        /// <returns></returns>
        public string TranslateDestination(IDirectoryMappingsManager mapManager, string sourceFile)
        {
            // The mappings are loaded without a lock because this overload only reads.
            mapManager.GetBackupData(false);

            if (!mapManager.DirectoryMappingsDatabaseExists)
            {
                throw new Exception("ALTERR_BACKUPPATHPROVIDER_002");
            }

            // Only the directory part is mapped; the file name is kept as is.
            string directoryIdentifier = mapManager.ResolveDirectoryIdentifier(Paths.GetDirectoryName(sourceFile));

            if (string.IsNullOrEmpty(directoryIdentifier))
            {
                // something has gone wrong
                throw new Exception("ALTERR_BACKUPPATHPROVIDER_003");
            }

            // Result is DatabaseDirectory, then the directory identifier, then the file name, for
            // example "db\0007\file.vhd" for identifier "0007".
            return AddSlash(mapManager.DatabaseDirectory) + directoryIdentifier + "\\" + Paths.GetFileName(sourceFile);
        }
         
        /// <summary>
        /// Takes a source path and a DirectoryMappingsManager, locks the database (assuming it exists) 
        /// if necessary and returns the equivalent database path.
        /// </summary>
        /// <param name="mapManager"></param>
        /// <param name="sourceFile"></param>
        /// <param name="identifier">Entry for sourceFile in the Database Mappings database</param>
        /// <returns></returns>
        public string TranslateDestination(IDirectoryMappingsManager mapManager, string sourceFile, out string identifier)
        {
            identifier = "";

            // A new mappings database is created only when neither the database nor its locked
            // copy exists.
            if (!mapManager.DirectoryMappingsDatabaseExists && !mapManager.OriginalLockedDatabaseExists)
            {
                mapManager.CreateDatabaseMappingsDatabase();
            }

            // Loads with a lock; the finally block must always either save or unlock it.
            mapManager.GetBackupData(true);
            var lockAquired = false;

            try
            {
                string directoryIdentifier = mapManager.ResolveDirectoryIdentifier(Paths.GetDirectoryName(sourceFile));

                if (string.IsNullOrEmpty(directoryIdentifier))
                {
                    /* new mapping entry */
                    directoryIdentifier = mapManager.GetUniqueDirectoryIdentifier();
                    mapManager.AddMapping(directoryIdentifier, Paths.GetDirectoryName(sourceFile));
                    // Set only after AddMapping succeeds, so a failed add unlocks instead of
                    // saving.
                    lockAquired = true;
                }

                identifier = directoryIdentifier;

                return AddSlash(mapManager.DatabaseDirectory) + directoryIdentifier +
                       "\\" + Paths.GetFileName(sourceFile);
            }
            finally
            {
                // A new mapping is saved, which also releases the lock; a lookup that found an
                // existing entry only unlocks.
                if (lockAquired)
                    mapManager.SetBackupData();
                else
                    mapManager.UnlockBackupData();
            }
        }

        /// <summary>
        /// Checks whether a folder has a BackupFolderId file present.
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public bool DoesBackupFolderIdentifierExist(string folderPath, ILogProvider logger = null)
        {
            string backupFolderIdFile = Paths.Combine(folderPath, BackupFolderIdentifierFileName);

            // The logger is optional; nothing is traced when it is null.
            logger?.Trace(MethodBase.GetCurrentMethod().Name, backupFolderIdFile);

            return FileOp.Exists(backupFolderIdFile);
        }
    }
}
