using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Lannoto.Base.IO;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Exceptions;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.FileLevelRestore
{
    /// <summary>
    /// A session holds the backup store from construction until EndRestoreSession. While it is
    /// open, a session marker file sits in the backup folder so that other backup operations do not
    /// start.
    /// </summary>
    public class FileLevelRestoreSessionManager
    {
        #region Private variable declarations

        private readonly IProviderFactory providerFactory;
        private readonly ILogProvider logger;
        private IBackupHistoryManager backupData;

        private readonly string activeVmGuid = string.Empty;
        private readonly string activeTempWorkingDirectory = string.Empty;
        private readonly string activeBackupFolderPath = string.Empty;
        private readonly bool isHyperV;

        #endregion Private variable declarations

        #region Constructors
        
        public FileLevelRestoreSessionManager(IProviderFactory providerFactory, string vmGuid, string pathToVmBackupFolder,string tempWorkingDirectory, ILogProvider activeLogger = null, bool isHyperV = true)
        {
            // A null logger becomes a BlankLogProvider, so every Trace call in this class can run
            // without a null check.
            logger = activeLogger ?? new BlankLogProvider();
            this.isHyperV = isHyperV;
            // Illegal to initialise this class with a null providerFactory
            this.providerFactory = providerFactory ??
                               throw new ArgumentNullException("providerFactory");
            logger.Trace(logger.GetTypeMethodLabel(
                GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Start restore session");
            activeBackupFolderPath = pathToVmBackupFolder;
            activeTempWorkingDirectory = tempWorkingDirectory;
            activeVmGuid = vmGuid;
            backupData = providerFactory.GetIBackupHistoryManagerInstance(pathToVmBackupFolder, tempWorkingDirectory,
                providerFactory.BackupPathProvider.BackupDataDbFileName, logger);

            // Illegal to create a restore session if the main database is still in the original folder. If this happens something
            // is wrong with the backup and the restore software cannot be trusted and will not proceed.

            if (backupData.OriginalLockedDatabaseExists && backupData.IsLockFileActive)
            {
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Restore session ERROR - LOCKED");

                throw new Exception("ALTERR_FLRSESSIONMANAGER_007");
            }

            // If neither the locked nor the unlocked database is present, there is nothing to
            // restore from, so the session stops with 008.
            if (!backupData.OriginalLockedDatabaseExists && !backupData.OriginalUnlockedDatabaseExists)
            {
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Restore session ERROR - MISSING");

                throw new Exception("ALTERR_FLRSESSIONMANAGER_008");
            }

            var rollbackProvider = providerFactory.GetIRollbackProvider(backupData, pathToVmBackupFolder, activeLogger, false );

            // A pending rollback blocks the session with 006. All three checks run before the
            // marker file is written, so a constructor that throws leaves no marker behind.
            if ( rollbackProvider.IsRollbackRequired() )
            {
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Rollback required - Operation cannot continue until rollback has been successful");

                throw new Exception("ALTERR_FLRSESSIONMANAGER_006");
            }

            // Call GetBackupData to refresh the database and unlock the backup (we know the database exists)
            backupData.GetBackupData(true);

            // Create a file in the backup store to prevent other backup operations from starting
            Base.IO.TextWriter.WriteAllText(Paths.Combine(activeBackupFolderPath, FileAndFolderNames.FileLevelRestoreSession), string.Empty);

            logger.Trace(logger.GetTypeMethodLabel(
                GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Restore session started");
        }

        #endregion Constructors
         
        #region Public methods

        /// <summary>
        /// Used to populate the restore drive list 
        /// </summary>
        public void GetFileLevelRestoreDriveList(DateTime versionTimeStamp, out List<BackupFile> backupFilesList,
            out List<BackupFile> activeDrivesList, string encryptionKey = "")
        {
            // Both out lists start empty. activeDrivesList stays empty if no disk is matched.
            backupFilesList = new List<BackupFile>();
            activeDrivesList = new List<BackupFile>();

            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "start get restore file list");

            // backupData is null only after EndRestoreSession, so calling this on an ended session
            // throws 001.
            if (backupData  == null)
            {
                logger.Trace(logger.GetTypeMethodLabel(
                    GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Must initialise Backup Data first");

                throw new Exception("ALTERR_FLRSESSIONMANAGER_001");
            }

            // get the history entry
            BackupHistory backupHistory = backupData.GetHistoryEntry(versionTimeStamp, TimestampType.Start, true);

            // Populate the out variable for the backup file list
            backupFilesList = backupData.GetRestoreFileList(backupHistory).ToList();

            // get the current configration file
            BackupFile mainVmConfigurationFile = null;

            if (isHyperV)
            {
                // The Hyper-V configuration file is named after the VM guid plus ".xml", matched
                // ignoring case.
                mainVmConfigurationFile =
                    backupFilesList.FirstOrDefault(backupFile => backupFile.BackupFileName.Equals(activeVmGuid + ".xml",
                    StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // This takes the first file in list order whose name ends in config.cfg. This
                // EndsWith overload is case-sensitive.
                foreach (BackupFile backupFile in backupFilesList)
                {
                    if (backupFile.BackupFileName.EndsWith("config.cfg"))
                    {
                        mainVmConfigurationFile = backupFile;
                        break;
                    }
                }
            }

            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "mainVmConfigurationFile = {0}", mainVmConfigurationFile);

            if (mainVmConfigurationFile == null)
            {
                logger.Trace(logger.GetTypeMethodLabel(
                    GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Cannot find main VM Configuration file");

                throw new Exception("ALTERR_FLRSESSIONMANAGER_002");
            }

            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "mainVmConfigurationFile = " + mainVmConfigurationFile);

            //Copy the most recent VM config file to the temp directory
            string tempConfigFilePath = Paths.Combine(activeTempWorkingDirectory, mainVmConfigurationFile.BackupFileName + DateTime.Now.ToFileTimeUtc());
            // The temp copy name is the backup file name with the current UTC file time appended
            // and no separator, for example abc.xml followed by an 18-digit tick count. Repeated
            // calls therefore write separate copies.
            string mainVmConfigurationFileFullPath = Paths.CombineMultiple(activeBackupFolderPath, mainVmConfigurationFile.DirectoryIdentifier, mainVmConfigurationFile.ToString());

            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "tempConfigFilePath = " + tempConfigFilePath);
            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "mainVmConfigurationFileFullPath = " + mainVmConfigurationFileFullPath);

            try
            {
                // Overwrite is on, and the file's own Treatment and the encryption key are passed,
                // so the temp copy comes out readable for GetVirtualDisks.
                providerFactory.ExpressDataTransferProvider.Copy(mainVmConfigurationFileFullPath,
                    tempConfigFilePath, true, mainVmConfigurationFile.Treatment, encryptionKey, null);
            }
            catch (Exception ex)
            {
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Error decrypting / decompressing config file: ", mainVmConfigurationFile.ToString(), ex);
                // The error code and the config file name are joined by "|^|", and the original
                // exception is kept as the inner exception.
                throw new Exception("ALTERR_FLRSESSIONMANAGER_003|^|" + mainVmConfigurationFile, ex);
            }

            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Copied config file to temp folder (decrypted uncompressed if necessary)");

            // Get the list of virtual disks from the the configuration file
            List<VirtualDisk> vmActiveDriveList = isHyperV ? providerFactory.GetHyperVLocalHostEnvironmentProvider().GetVirtualDisks(null, tempConfigFilePath) :
                providerFactory.GetVmwareHostEnvironmentProvider(logger).GetVirtualDisks(null, tempConfigFilePath);

            // BCD loading is only necessary for Hyper-V, and requires restore extra info
            string bcdConfigurationCombined = string.Empty;

            if (isHyperV)
            {
                // Get the VSS metadata in to a string and then call the VssMetadataProvider.GetVssMetadataRenamedPath(metadata) to get it mapped
                // for us. This is necessary to support machines that have a differently lettered C: drive (for example, D: or E:) because Windows
                // does not update the C: drive reference in the BCD if this is the case.
                string vssMetadata = backupHistory.GuestOsRestoreExtraInfo;

                // Convert VSS metadata from base64 string to byte[] then to UTF8 string. Should fix issue with special chars being corrupted
                byte[] metaDataBase64;
                // Stored metadata may be base64 or raw text. Both paths leave
                // bcdConfigurationCombined as UTF-8 text.
                try
                {
                    metaDataBase64 = Convert.FromBase64String ( vssMetadata);
                }
                catch
                {
                    // The metadata is not base64, so encode the raw text first
                    vssMetadata = Convert.ToBase64String(Encoding.UTF8.GetBytes(backupHistory.GuestOsRestoreExtraInfo));
                    // For raw text, this round trip gives back the same text. A null
                    // GuestOsRestoreExtraInfo fails again inside this catch with
                    // ArgumentNullException, which is not caught here.
                    metaDataBase64 = Convert.FromBase64String(vssMetadata);
                }
                bcdConfigurationCombined = Encoding.UTF8.GetString(metaDataBase64);
            }

            if (isHyperV)
            {
                // The same variable is passed by ref for every disk. Any non-null value throws 004
                // at once, so a value never carries over to the next disk.
                Exception exceptionMessage = null;

                foreach (var disk in vmActiveDriveList)
                {
                    // First skip VFDs which are kept only to define disk geometry in Hyper-V Gen 1 VMs. They don't need to be restored and are no longer backed up in v6.3+
                    if (disk.DrivePath.EndsWith(".vfd", StringComparison.OrdinalIgnoreCase) ||
                        disk.DrivePath.EndsWith(".vfdx", StringComparison.OrdinalIgnoreCase))
                    {
                        logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Skipping Active Drive " + disk.DrivePath + " because it is a VFD file.");
                        continue;
                    }

                    logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Active Drive: " + disk.DrivePath);
                    ////get the dynamic path and trasnalte it along with the bcd file
                    string activeDrivePath = providerFactory.VssMetadataProvider.GetVssMetadataRenamedPath(bcdConfigurationCombined,
                        activeVmGuid, disk.DrivePath, ref exceptionMessage, null);

                    logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Log from GetVssMetadataOriginalPath:");

                    // A single disk that cannot be translated stops the whole list, so no partial
                    // activeDrivesList is returned by a normal exit.
                    if (exceptionMessage != null)
                    {
                        logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Cannot translate original file names from BCD");
                        logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), exceptionMessage);

                        throw new Exception("ALTERR_FLRSESSIONMANAGER_004");
                    }

                    foreach (BackupFile backupFile in backupFilesList)
                    {
                        logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Compare to: " + backupFile.SourceFilePath);

                        // Matching uses the full translated source path, ignoring case. The loop
                        // does not break, so every backup file with that path is added.
                        if (activeDrivePath.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase))
                        {
                            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "MATCH: " + backupFile.SourceFilePath);

                            // We have found the backup file for the "active drivePath" so populate the out variable activeDrivesList
                            activeDrivesList.Add(backupFile);
                        }
                    }
                }
            }
            else
            {
                // In the non-Hyper-V path, every backup file whose name is recognised as a VMware
                // disk counts as an active drive.
                foreach (BackupFile backupFile in backupFilesList)
                {
                    if (SourceFileTypes.IsFileVmwareDisk(backupFile.BackupFileName))
                    {
                        // We have found the backup file for the "active drivePath" so populate the out variable activeDrivesList
                        activeDrivesList.Add(backupFile);
                    }
                }
            }
        }

        /// <summary>
        /// Ends the current file restore session
        /// </summary>
        public void EndRestoreSession()
        {
            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Ending restore session");

            // A second call to EndRestoreSession finds backupData already null and throws 001.
            if (backupData == null)
            {
                logger.Trace(logger.GetTypeMethodLabel(
                    GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Must initialise Backup Data first");

                throw new Exception("ALTERR_FLRSESSIONMANAGER_001");
            }

            // The backup data is unlocked before the marker file is removed. Setting backupData to
            // null makes later calls on this session throw 001.
            backupData.UnlockBackupData();
            backupData = null;

            string fileLevelRestoreSessionFile = Paths.Combine(activeBackupFolderPath, FileAndFolderNames.FileLevelRestoreSession);

            // A missing marker file is not an error, so ending still succeeds if the file is
            // already gone.
            if (FileOp.Exists(fileLevelRestoreSessionFile))
            {
                FileOp.SafeDelete(fileLevelRestoreSessionFile);
            }

            logger.Trace(logger.GetTypeMethodLabel(
                GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Ended restore session");
        }

        #endregion Public methods
    }
}
