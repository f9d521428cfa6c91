/*
 * Runs a file-level restore session for a VM stored in a repository addressed by customer, cluster
 * and VM id. The constructor resolves the VM's folder through the repository's realm path provider
 * and loads backup history for restore unless a manager is supplied. It then writes an empty
 * session marker into that folder. GetFileLevelRestoreDriveList turns a text password into an
 * AES-256 key and delegates to the key overload. That overload picks a version and chooses active
 * drives in one of three ways. Server Core 2016 and Nano Server Hyper-V hosts skip the
 * configuration and take every Hyper-V disk. Other Hyper-V hosts stream the configuration to a
 * temp file and match disks through VSS metadata. VMware fetches its configuration from the
 * repository and takes every VMware disk file. EndRestoreSession drops the history reference and
 * deletes the marker.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Exceptions;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Streams.Compression;
using Lannoto.Providers.Deduplication.Streams.Encryption;
using Lannoto.Providers.FileLevelRestore.Mounting;
using Lannoto.Providers.FileLevelRestore;
using System;
using Lannoto.Providers.FileLevelRestore.Interfaces;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Resources.Strings;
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
using DiscUtils.Vhd;
using Lannoto.Providers.Deduplication.Streams;
using Lannoto.Providers.ISCSI;
using DiscUtils;

namespace Lannoto.Providers.FileLevelRestore.SessionManagers {
    public class FileLevelRestoreSessionManagerV7 : IFileLevelRestoreSessionManager {
        private readonly IProviderFactory providerFactory;
        private readonly ILogProvider logger;
        private readonly bool isHyperV;
        private IBackupHistoryManager backupData;
        private readonly string customerId;
        private readonly string clusterId;
        private readonly string vmId;
        private readonly string tempWorkingDirectory;
        private readonly string vmBackupFolder;
        private bool IsServer2016 = false;
        /// <summary>
        /// Handed unchanged to OnePassStreamV7 when the configuration file is read from the
        /// repository.
        /// </summary>
        private readonly string tempMappingPath;
        private readonly RepositoryProvider repoProvider;

        /// <summary>
        /// Every identifier except customerId is checked for null; customerId is passed on as
        /// given.
        /// </summary>
        public FileLevelRestoreSessionManagerV7(RepositoryProvider repoProvider, ILogProvider log, IProviderFactory providerFactory, string tempWorkingDirectory, string customerId, string clusterId, string vmId, bool isHyperV, string tempMappingPath, IBackupHistoryManager bdata) {
            logger = log ?? new BlankLogProvider();
            this.isHyperV = isHyperV;
            this.tempMappingPath = tempMappingPath;

            this.providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
            this.repoProvider = repoProvider ?? throw new ArgumentNullException(nameof(repoProvider));
            this.clusterId = clusterId ?? throw new ArgumentNullException(nameof(clusterId));
            this.vmId = vmId ?? throw new ArgumentNullException(nameof(vmId));
            this.tempWorkingDirectory = tempWorkingDirectory ?? throw new ArgumentNullException(nameof(tempWorkingDirectory));
            if (repoProvider == null) {
                throw new ArgumentNullException(nameof(repoProvider));
            }

            this.customerId = customerId;
            this.repoProvider = repoProvider;
            // The VM folder derived from the three ids locates both the history database and the
            // session marker.
            vmBackupFolder = repoProvider.SelectedRealmPathProvider.GetVmFolder(customerId, clusterId, vmId);

            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Start restore session");

            if (bdata == null) {
                backupData = this.providerFactory.GetIBackupHistoryManagerInstance(vmBackupFolder, tempWorkingDirectory, this.providerFactory.BackupPathProviderV7.BackupDataDbFileName, logger);
                // Unlike the constructor's database path in the same namespace's other session
                // manager, this one runs no lock or existence checks before loading.
                backupData.GetBackupDataForRestore();
            }
            else {
                backupData = bdata;
            }
            // The marker is an empty file whose presence spans the session; EndRestoreSession
            // deletes it.
            TextWriter.WriteAllText(Paths.Combine(vmBackupFolder, FileAndFolderNames.FileLevelRestoreSession), string.Empty);

            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Restore session started");

        }

        public void GetFileLevelRestoreDriveList(DateTime versionTimeStamp, out List<BackupFile> backupFilesList, out List<BackupFile> activeDrivesList, out bool IsServer2016, string encryptionKey = "") {
            // A null or empty password becomes a null key. Otherwise the key is built with AES-256
            // from the password and Constants.DedupPwdPepper.
            GetFileLevelRestoreDriveList(versionTimeStamp, out backupFilesList, out activeDrivesList, out IsServer2016, String.IsNullOrEmpty(encryptionKey) ? null : EncryptionKey.Create(EncryptionAlgorithm.AES256, encryptionKey, Constants.DedupPwdPepper));
        }

        public void GetFileLevelRestoreDriveList(DateTime versionTimeStamp, out List<BackupFile> backupFilesList, out List<BackupFile> activeDrivesList, out bool IsServer2016, EncryptionKey password) {
            Exception comparisonException = null;
            IsServer2016 = false;

            backupFilesList = new List<BackupFile>();
            activeDrivesList = new List<BackupFile>();
            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "start get restore file list");

            if (backupData == null) {
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Must initialise Backup Data first");
                throw new Exception("ALTERR_FLRSESSIONMANAGER_001");
            }
            BackupHistory backupHistory = backupData.GetHistoryEntry(versionTimeStamp, TimestampType.UTC, true);
            backupFilesList = backupData.GetRestoreFileList(backupHistory).ToList();

            string tempConfigFilePath = null;
            if (isHyperV) {
                if (backupHistory.HostOperatingSystem == HostOperatingSystemType.ServerCore2016 || backupHistory.HostOperatingSystem == HostOperatingSystemType.NanoServer) {
                    this.IsServer2016 = IsServer2016 = true;
                } else { 
                    // The file is matched by the VM id plus ".xml", compared without regard to
                    // case.
                    BackupFile mainVmConfigurationFile = backupFilesList.FirstOrDefault(backupFile => backupFile.BackupFileName.Equals(vmId + ".xml", StringComparison.OrdinalIgnoreCase));
                    if (mainVmConfigurationFile == null) {
                        logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Cannot find main VM Configuration file");
                        throw new Exception("ALTERR_FLRSESSIONMANAGER_002");
                    }
                    logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "mainVmConfigurationFile = " + mainVmConfigurationFile);

                    // The current UTC file time suffix keeps configuration copies from separate
                    // calls apart.
                    tempConfigFilePath = Paths.Combine(tempWorkingDirectory, mainVmConfigurationFile.BackupFileName + DateTime.Now.ToFileTimeUtc().ToString());
                    logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "tempConfigFilePath = " + tempConfigFilePath);

                    //create decompressed / decrypted copy of config file into temp folder
                    using (var dst = new CompatibleFileStream(tempConfigFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, logger))
                    using (var src = new OnePassStreamV7(providerFactory, logger, null, repoProvider, customerId, clusterId, vmId, versionTimeStamp, mainVmConfigurationFile.PlatformFilePath, password, false, tempMappingPath)) {
                        // The buffer is 32 × 4096 = 131072 bytes. The loop stops when Read returns
                        // 0, and each pass writes exactly the count that was read.
                        var rawBuff = new byte[32 * 4096];
                        int rawReadSize;
                        while ((rawReadSize = src.Read(rawBuff, 0, rawBuff.Length)) != 0) {
                            dst.Write(rawBuff, 0, rawReadSize);
                        }
                    }
                    logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Copied config file to temp folder (decrypted uncompressed if necessary)");
                }
            }
            else {
                // The temp file is opened with the Temporary attribute, and "VMW" with the
                // snapshot timestamp selects which configuration the repository writes into it.
                tempConfigFilePath = Paths.Combine(tempWorkingDirectory, "vmwareconfig" + DateTime.Now.ToFileTimeUtc().ToString());
                using (var dst = new CompatibleFileStream(tempConfigFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, FileOp.FileAttrib.Temporary, logger))
                    repoProvider.FetchVmConfigFile(customerId, clusterId, vmId, "VMW", snapId: versionTimeStamp, dst, password: password);
            }

            if (IsServer2016) {
                // Hyper-V disks are picked by their SourceFilePath, not their backup name, and no
                // configuration or VSS metadata is involved.
                activeDrivesList.AddRange(backupFilesList.Where(x => SourceFileTypes.IsFileHyperVDisk(x.SourceFilePath)));
            }
            else {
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
                if (isHyperV) {
                    foreach (VirtualDisk activeDrive in activeDrives) {
                        //Unsupported VFDs and VFDXs raise a lot of load errors in the get comparison stage because engine replaces these files with a copy of the VHD/VHDX
                        if (activeDrive.DrivePath.EndsWith(".vfd", StringComparison.OrdinalIgnoreCase) || activeDrive.DrivePath.EndsWith(".vfdx", StringComparison.OrdinalIgnoreCase)) {
                            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Skipping Active Drive {activeDrive.DrivePath} because it is a VFD file.");
                            continue;
                        }

                        logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Active Drive: {activeDrive.DrivePath}");

                        // Any single drive whose path cannot be translated aborts the whole list
                        // with _004.
                        string originalFilePath = providerFactory.VssMetadataProvider.GetVssMetadataRenamedPath(vssXml, vmId, activeDrive.DrivePath, out comparisonException);
                        logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Log from GetVssMetadataOriginalPath:");
                        if (comparisonException != null) {
                            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Cannot translate original file names from BCD");
                            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), comparisonException);
                            throw new Exception("ALTERR_FLRSESSIONMANAGER_004");
                        }

                        // Every backup file whose SourceFilePath equals the translated path,
                        // ignoring case, is added, with no stop after the first.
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
                    // The VMware branch ignores the disks parsed from the configuration and
                    // selects by backup file name alone.
                    foreach (BackupFile backupFile in backupFilesList) {
                        if (SourceFileTypes.IsFileVmwareDisk(backupFile.BackupFileName)) {
                            activeDrivesList.Add(backupFile);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With no guard flag, a second call finds backupData null and throws _001. The history
        /// manager is only dereferenced, never unlocked.
        /// </summary>
        public void EndRestoreSession() {
            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Ending restore session");

            if (backupData == null) {
                logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Must initialise Backup Data first");
                throw new Exception("ALTERR_FLRSESSIONMANAGER_001");
            }

            // After this, GetFileLevelRestoreDriveList on this instance throws _001.
            backupData = null;

            string fileLocation = Paths.Combine(vmBackupFolder, FileAndFolderNames.FileLevelRestoreSession);

            //delete file
            if (FileOp.Exists(fileLocation))
                FileOp.SafeDelete(fileLocation);
            
            logger.Trace(logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Ended restore session");
        }
    }
}
