using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;

using Lannoto.Vmb.SharedContracts.Data.Config;
using FileAndFolderNames = Lannoto.Resources.Strings.FileAndFolderNames;


namespace Lannoto.Providers.PathBuilders
{
    /// <summary>
    /// Builds backup paths as location[\VMB9]\ClusterId\VirtualMachineSystemId, and gets folder and
    /// file names from the brand manager and FileAndFolderNames.
    /// </summary>
    public class BackupPathProviderV7 : IBackupPathProviderV7
    {
        #region Constructor

        public string BackupFolderIdentifierFileName
        {
            get { return FileAndFolderNames.BackupFolderIdentifierFileName; }
        }

        public string RootFolderName
        {
            get { return productBrandManager.BackupFolderName; }
        }

        public string RootOffsiteFolderName
        {
            get { return productBrandManager.OffsiteFolderName; }
        }

        public string BackupDataDbFileName
        {
            get { return "BackupData.altdb"; }
        }

        public string DatabaseVerificationFileName
        {
            get { return FileAndFolderNames.VerificationDatabase; }
        }

        public string FoldersDbFileName
        {
            get { return FileAndFolderNames.FoldersDbFileName; }
        }

        public string LockFileName
        {
            get { return FileAndFolderNames.LockFileName; }
        }

        public string SeedDetails
        {
            get { return FileAndFolderNames.SeedDetails; }
        }

        readonly IProductBrandManager productBrandManager;

        /// <summary>
        /// RootFolderName and RootOffsiteFolderName read the brand manager on every access, so a
        /// null one is rejected here rather than on the first property read.
        /// </summary>
        public BackupPathProviderV7(IProductBrandManager productBrandManager)
        {
            if (productBrandManager == null)
                throw new ArgumentNullException("productBrandManager");

            this.productBrandManager = productBrandManager;
        }

        #endregion

        /// <summary>
        /// Gets list of all the full path of backups folders on backup location
        /// </summary>
        /// <param name="backupLocation">Location</param>
        /// <param name="host">Host of the virtual machines</param>
        /// <param name="virtualMachines">List of virtual machines for which to retrieve the full backup folder path</param>
        /// <returns></returns>
        public List<string> GetBackupFolderPaths(BackupLocation backupLocation, HostBase host,
            List<VirtualMachineBase> virtualMachines)
        {
            // Returns one path per machine, in input order. An empty list gives an empty list.
            return
                virtualMachines.Select(virtualMachine => GetBackupFolderPath(backupLocation, host, virtualMachine))
                    .ToList();
        }

        /// <summary>
        /// Gets list of all the full path of backups folders on backup location
        /// </summary>
        /// <param name="driveProvider"></param>
        /// <param name="backupLocation">Location</param>
        /// <param name="host">Host of the virtual machines</param>
        /// <param name="activeVirtualMachines"></param>
        /// <returns></returns>
        public List<string> GetInactiveBackupFolderPaths(IDriveProvider driveProvider, BackupLocation backupLocation,
            HostBase host, List<VirtualMachineBase> activeVirtualMachines)
        {
            // The host folder is resolved with the same VMB9 rule as backups, so the listing
            // covers exactly the folders GetBackupFolderPath hands out.
            var hostBackupFolder = GetBackupFolderPath(backupLocation, host);
            // A subfolder counts as inactive when its name matches no active machine's
            // VirtualMachineSystemId (the folder name GetBackupFolderPath uses), ignoring case.
            // With an empty active list, every subfolder is returned.
            return driveProvider.ListDirectory(hostBackupFolder, true)
                .Select(directory => new
                {
                    directory,
                    found = activeVirtualMachines.Any(
                        virtualMachine =>
                            virtualMachine.VirtualMachineSystemId.Equals(directory.DirectoryName, StringComparison.OrdinalIgnoreCase))
                })
                .Where(q => !q.found)
                .Select(q => q.directory.DirectoryFullPath)
                .ToList();
        }

        /// <summary>
        /// Gets the full path of the backup folder for a virtual machine using a location without a guaranteed (yet) for the host.
        /// </summary>
        /// <param name="backupLocation">Location</param>
        /// <param name="host">Host</param>
        /// <param name="virtualMachine">Virtual machine for which to retrieve the full backup folder path</param>
        /// <returns></returns>
        public string GetBackupFolderPath(BackupLocation backupLocation, HostBase host, VirtualMachineBase virtualMachine)
        {
            // Example: D:\Backups with cluster C1 and machine M1 gives D:\Backups\VMB9\C1\M1.
            return Paths.Combine(GetBackupFolderPath(backupLocation, host), virtualMachine.VirtualMachineSystemId);
        }

        /// <summary>
        /// Gets the full path of the backup folder for a host
        /// </summary>
        /// <param name="backupLocation">Location</param>
        /// <param name="host">Host</param>
        /// <returns></returns>
        public string GetBackupFolderPath(BackupLocation backupLocation, HostBase host)
        {
            // Host folders are named by ClusterId and always use the VMB9 rule of the
            // single-location overload.
            return Paths.Combine(GetBackupFolderPath(backupLocation, true), host.ClusterId);
        }


        /// <summary>
        /// Gets the full path of the backup folder.
        /// </summary>
        /// <param name="backupLocation">Location</param>
        /// <param name="appendAgentFolder">Specifies if product folder will be appended to the backup location</param>
        /// <param name="isAosBackup">Specifies this is an Offsite Backup Server API call and the Backup Agent backup path</param>
        /// <returns>
        /// Full path for backup folder for a virtual machine
        /// </returns>
        public string GetBackupFolderPath(BackupLocation backupLocation, bool appendAgentFolder = true,
            bool isAosBackup = false)
        {
            //Server backup location is not stored in DB, but rather in config file of VMBS. Therefore, objective C++ must always resolve 
            //path to drive letter instead of full path (\\Computer\VMBS_BACKUPS\...\x\y)
            //The error is thrown here if someone tries to call the function manually.
            //It means that bug was introduced and this function should be removed from Native as soon as possible
            if (backupLocation is ServerBackupLocation)
                throw new Exception("ALTERR_BACKUPPATHPROVIDER_001");

            // Every backup location gets this folder appended unless one of the checks below
            // suppresses it.
            const string backupFolder = "VMB9";

            //if backup location already ends with the backup folder, don't append it.
            bool startsWithBackupsFolder = true;
            // The string form of the location is the base of every path returned below.
            string backupLocationString = backupLocation.ToString();
            // A location that already ends in \VMB9 or \VMB9\ (any case) is used as is.
            // D:\Backups\VMB9 stays as it is, and D:\Backups becomes D:\Backups\VMB9.
            if (backupLocationString.EndsWith(@"\" + backupFolder, StringComparison.OrdinalIgnoreCase) ||
                backupLocationString.EndsWith(@"\" + backupFolder + @"\", StringComparison.OrdinalIgnoreCase))
                startsWithBackupsFolder = false;

            // check if backupLocation is a network location.
            // If user uses \\192.168.0.10\ or fqdn we cant use our backups folder

            // if host is added using hostname "\\192.168.0.10\", we have just 2 blocks here. We need the user to specify the vmb9 portion to the backup location folder themselves
           if ( backupLocation is NetworkBackupLocation && !startsWithBackupsFolder && backupLocationString.Split(@"\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Length <= 2)
                startsWithBackupsFolder = true;
           

            // if user is using a share within the base path of a local network machine, we must use that base path as our home folder
            if ((backupLocation is NetworkBackupLocation) && startsWithBackupsFolder)
            {
                // The second non-empty segment of a UNC path is the share. In \\srv\share\x it is
                // "share".
                var blaSplit =
                    backupLocation.ToString().Split(@"\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // A bare \\server has only one segment and keeps the VMB9 decision made above.
                if (blaSplit.Length >= 2)
                {
                    var computerSharePart = blaSplit[1];
                    // A share with this prefix that ends in $ is used without VMB9 appended.
                    if (computerSharePart.StartsWith(@"Vellarel-") && computerSharePart.EndsWith(@"$"))
                    {
                        //I guess this means LannotoOffsiteBackupServer - dont use it
                        startsWithBackupsFolder = false;
                    }
                }
            }


            if (appendAgentFolder)
            {
                if (startsWithBackupsFolder)
                {
                    return Paths.CombineMultiple(backupLocationString, backupFolder);
                }
                return backupLocationString;
            }

            if (startsWithBackupsFolder)
            {
                return backupLocationString;
            }
            return backupLocationString;
        }

        /// <summary>
        /// Checks if the identifier file exist in the root folder for this vm backup.
        /// Used to check if folder should be considered a storage path
        /// </summary>
        /// <param name="folderPath">Path to the backups for the virtual machine</param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public bool DoesBackupFolderIdentifierExist(string folderPath, ILogProvider logger = null)
        {
            // Only the file's existence counts. Its content is never read.
            string path = Paths.Combine(folderPath, BackupFolderIdentifierFileName);

            // The logger is optional, and the trace is skipped when it is null.
            if (logger != null)
                logger.Trace(MethodBase.GetCurrentMethod().Name, path);

            //check if the identifier file is present on the path
            return Base.IO.FileOp.Exists(path);
        }
    }
}
