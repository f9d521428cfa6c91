/*
 * Runs a file-level restore session against one VM's backup folder and works out which backed-up
 * files are that VM's disks. The constructor either opens the backup history database or takes one
 * from the caller. It refuses to start when the database is locked or missing, then writes an
 * empty session marker file into the backup folder. GetFileLevelRestoreDriveList takes one backup
 * version and copies that version's VM configuration file into the temp directory. It asks the
 * Hyper-V or VMware host provider which disks the configuration lists, then matches them to backup
 * files. EndRestoreSession releases the database only if this instance opened it, deletes the
 * marker, and does its work once.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.FileLevelRestore.Interfaces;
using Lannoto.Providers.FileLevelRestore.Mounting;
using Lannoto.Resources.Strings;
using System;
using Lannoto.Base.Utilities.SourceFileTypes;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.IO.Xml;
using Lannoto.Base.Utilities;
using DiscUtils.Ntfs;
using Lannoto.Providers.FileLevelRestore.Createsession;
using System.Reflection;
using DiscUtils.Vhdx;
using Lannoto.Providers.FileLevelRestore.Drivers;
using System.IO;
using Lannoto.Base;
using System.Text;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using DiscUtils.Vhd;
using Lannoto.Providers.Deduplication.Streams;
using Lannoto.Providers.Deduplication.Streams.Compression;
using Lannoto.Providers.Deduplication.Streams.Encryption;
using Lannoto.Providers.ISCSI;
using DiscUtils;

namespace Lannoto.Providers.FileLevelRestore.SessionManagers {
    public class FileLevelRestoreSessionManagerV5 : IFileLevelRestoreSessionManager {
        private readonly IProviderFactory providerFactory;
        private readonly ILogProvider logger;
        private readonly bool isHyperV;
        private IBackupHistoryManager backupData;
        /// <summary>
        /// True only when the constructor created the history manager itself; EndRestoreSession
        /// then unlocks it and clears the reference, while a manager passed in by the caller is
        /// left untouched.
        /// </summary>
        private readonly bool ownsbackupdata;
        /// <summary>
        /// Set at the very end of EndRestoreSession, so repeat calls do nothing, while a call that
        /// threw partway can be retried.
        /// </summary>
        private bool sessionEnded;

        private readonly string activeVmGuid = string.Empty;
        private readonly string activeTempWorkingDirectory = string.Empty;
        private readonly string activeBackupFolderPath = string.Empty;

        /// <summary>
        /// A non-null bdata skips both database checks and the initial load, but the session marker
        /// is still written.
        /// </summary>
        public FileLevelRestoreSessionManagerV5(IProviderFactory providerFactory, string vmGuid, string pathToVmBackupFolder, string tempWorkingDirectory, ILogProvider activeLogger = null, bool isHyperV = true, IBackupHistoryManager bdata = null) {
            logger = activeLogger ?? new BlankLogProvider();
            this.isHyperV = isHyperV;
            if (providerFactory != null) this.providerFactory = providerFactory;
            else throw new ArgumentNullException(nameof(providerFactory));

            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Start restore session");

            activeBackupFolderPath = pathToVmBackupFolder;
            activeTempWorkingDirectory = tempWorkingDirectory;
            activeVmGuid = vmGuid;

            if (bdata == null) {
                ownsbackupdata = true;
                backupData = providerFactory.GetIBackupHistoryManagerInstance(pathToVmBackupFolder, tempWorkingDirectory, providerFactory.BackupPathProviderV7.BackupDataDbFileName, logger);
                // A locked database whose lock file is no longer active passes this check; only
                // the combination of both throws.
                if (backupData.OriginalLockedDatabaseExists && backupData.IsLockFileActive) {
                    logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Restore session ERROR - LOCKED");
                    throw new Exception("ALTERR_FLRSESSIONMANAGER_007");
                }
                // Neither the locked nor the unlocked form of the database exists, so there is
                // nothing to restore from.
                if (!backupData.OriginalLockedDatabaseExists && !backupData.OriginalUnlockedDatabaseExists) {
                    logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Restore session ERROR - MISSING");
                    throw new Exception("ALTERR_FLRSESSIONMANAGER_008");
                }
                backupData.GetBackupData(true);
            }
            else {
                backupData = bdata;
            }
            // The marker is only written after the database checks pass, so a failed constructor
            // leaves no marker behind; EndRestoreSession deletes it again.
            TextWriter.WriteAllText(Paths.Combine(activeBackupFolderPath, FileAndFolderNames.FileLevelRestoreSession), string.Empty);

            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Restore session started");

        }

        public void GetFileLevelRestoreDriveList(DateTime versionTimeStamp, out List<BackupFile> backupFilesList, out List<BackupFile> activeDrivesList, out bool isServer2016, string encryptionKey = "") {
            isServer2016 = false; // legacy V5 doesn't have the ability to restore Server 2016 VMs.
            backupFilesList = new List<BackupFile>();
            activeDrivesList = new List<BackupFile>();
            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "start get restore file list");

            if (backupData == null) {
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Must initialise Backup Data first");
                throw new Exception("ALTERR_FLRSESSIONMANAGER_001");
            }
            // The requested version is looked up as a UTC timestamp, and the files that version
            // needs for a restore come from that history entry.
            BackupHistory backupHistory = backupData.GetHistoryEntry(versionTimeStamp, TimestampType.UTC, true);
            backupFilesList = backupData.GetRestoreFileList(backupHistory).ToList();

            //find main VM configuration file
            BackupFile mainVmConfigurationFile = null;
            if (isHyperV) {
                // The Hyper-V configuration is the file named exactly after the VM GUID plus
                // ".xml", compared without regard to case, so "ABC.xml" matches a GUID of "abc".
                mainVmConfigurationFile = backupFilesList.FirstOrDefault(backupFile => backupFile.BackupFileName.Equals(activeVmGuid + ".xml", StringComparison.OrdinalIgnoreCase));
            }
            else {
                // For VMware the first file whose name ends in "config.cfg" is used; this
                // comparison is case-sensitive and later matches are ignored.
                foreach (BackupFile backupFile in backupFilesList) {
                    if (backupFile.BackupFileName.EndsWith("config.cfg")) {
                        mainVmConfigurationFile = backupFile;
                        break;
                    }
                }
            }

            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "mainVmConfigurationFile = {0}", mainVmConfigurationFile?.ToString());

            if (mainVmConfigurationFile == null) {
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Cannot find main VM Configuration file");
                throw new Exception("ALTERR_FLRSESSIONMANAGER_002");
            }
            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "mainVmConfigurationFile = " + mainVmConfigurationFile);

            // Appending the current UTC file time to the configuration file name keeps copies from
            // separate calls apart in the shared temp directory.
            string tempConfigFilePath = Paths.Combine(activeTempWorkingDirectory,
                mainVmConfigurationFile.BackupFileName + DateTime.Now.ToFileTimeUtc());
            // The source path is built from the backup folder, the file's DirectoryIdentifier and
            // the file's string form.
            string mainVmConfigurationFileFullPath = Paths.CombineMultiple(activeBackupFolderPath,
                mainVmConfigurationFile.DirectoryIdentifier, mainVmConfigurationFile.ToString());

            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "tempConfigFilePath = " + tempConfigFilePath);
            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "mainVmConfigurationFileFullPath = " + mainVmConfigurationFileFullPath);

            try {
                //copy config file into temp folder
                providerFactory.ExpressDataTransferProvider.Copy(mainVmConfigurationFileFullPath, tempConfigFilePath, true, mainVmConfigurationFile.Treatment, encryptionKey);
            } catch (Exception ex) {
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Error decrypting / decompressing config file: ", mainVmConfigurationFile.ToString(), ex);
                throw new Exception("ALTERR_FLRSESSIONMANAGER_003|^|" + mainVmConfigurationFile, ex);
            }
            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Copied config file to temp folder (decrypted uncompressed if necessary)");

            // The disk list comes from parsing the temp copy, not the stored file, so the copy
            // must finish first.
            List<VirtualDisk> activeDrives = isHyperV ? providerFactory.GetHyperVLocalHostEnvironmentProvider().GetVirtualDisks(null, tempConfigFilePath) : providerFactory.GetVmwareHostEnvironmentProvider(logger).GetVirtualDisks(null, tempConfigFilePath);

            string vssXml = string.Empty;
            if (isHyperV) {
                string guestOsRestoreExtraInfo = backupHistory.GuestOsRestoreExtraInfo;
                try {
                    byte[] test = Convert.FromBase64String(guestOsRestoreExtraInfo);
                } catch {
                    guestOsRestoreExtraInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(backupHistory.GuestOsRestoreExtraInfo));
                    byte[] ignore = Convert.FromBase64String(guestOsRestoreExtraInfo);
                }
                vssXml = Encoding.UTF8.GetString(Convert.FromBase64String(guestOsRestoreExtraInfo));
            }
            // Shared across loop iterations; each metadata lookup overwrites it.
            Exception comparisonException = null;
            if (isHyperV) {
                foreach (VirtualDisk activeDrive in activeDrives) {
                    //Unsupported VFDs and VFDXs raise a lot of load errors in the get comparison stage because engine replaces these files with a copy of the VHD/VHDX
                    if (activeDrive.DrivePath.EndsWith(".vfd", StringComparison.OrdinalIgnoreCase) || activeDrive.DrivePath.EndsWith(".vfdx", StringComparison.OrdinalIgnoreCase)) {
                        logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Skipping Active Drive {activeDrive.DrivePath} because it is a VFD file.");
                        continue;
                    }

                    logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Active Drive: {activeDrive.DrivePath}");

                    // The drive path from the configuration is translated through the VSS metadata
                    // into the path the backup recorded. A failure on any single drive aborts the
                    // whole list with _004.
                    string originalFilePath = providerFactory.VssMetadataProvider.GetVssMetadataRenamedPath(vssXml, activeVmGuid, activeDrive.DrivePath, out comparisonException);
                    logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Log from GetVssMetadataOriginalPath:");
                    if (comparisonException != null) {
                        logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Cannot translate original file names from BCD");
                        logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), comparisonException);
                        throw new Exception("ALTERR_FLRSESSIONMANAGER_004");
                    }

                    // The loop does not stop at the first match, so every backup file whose
                    // SourceFilePath equals the translated path is added, and so is each further
                    // match.
                    foreach (BackupFile backupFile in backupFilesList) {
                        logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Compare to: " + backupFile.SourceFilePath);
                        if (originalFilePath.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase)) {
                            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "MATCH: " + backupFile.SourceFilePath);
                            activeDrivesList.Add(backupFile);
                        }
                    }
                }
            }
            else {
                // For VMware, every file whose backup name is a VMware disk type is added; the
                // disks parsed from the configuration are not consulted.
                foreach (BackupFile backupFile in backupFilesList) {
                    if (SourceFileTypes.IsFileVmwareDisk(backupFile.BackupFileName)) {
                        activeDrivesList.Add(backupFile);
                    }
                }
            }
        }

        /// <summary>
        /// Only the string-key overload does any work in this class; calling this EncryptionKey
        /// overload throws NotSupportedException.
        /// </summary>
        public void GetFileLevelRestoreDriveList(DateTime versionTimeStamp, out List<BackupFile> backupFilesList, out List<BackupFile> activeDrivesList, out bool IsServer2016, EncryptionKey key = null) {
            throw new NotSupportedException();
        }
        
        public void EndRestoreSession() {
            if (!sessionEnded) {
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Ending restore session");

                if (backupData == null) {
                    logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Must initialise Backup Data first");
                    throw new Exception("ALTERR_FLRSESSIONMANAGER_001");
                }

                // Clearing the reference after unlocking makes any later
                // GetFileLevelRestoreDriveList call on this instance throw _001.
                if (ownsbackupdata) {
                    backupData.UnlockBackupData();
                    backupData = null;
                }

                string fileLocation = Paths.Combine(activeBackupFolderPath, FileAndFolderNames.FileLevelRestoreSession);

                //delete file
                if (FileOp.Exists(fileLocation))
                    FileOp.SafeDelete(fileLocation);

                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Ended restore session");
                sessionEnded = true;
            }
        }
    }
}
