using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.FileLevelRestore.Interfaces;
using Lannoto.Providers.SblStore;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.OnePass;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Store.Utils;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Lannoto.Providers.FileLevelRestore.SessionManagers
{
    /// <summary>
    /// One instance works against one machine's backup history in one store restore session. The
    /// temporary directory must already exist, because files are created directly in it.
    /// </summary>
    public class FileLevelRestoreSessionManager : IFileLevelRestoreSessionManager
    {
        private readonly IProviderFactory providerFactory;
        private readonly ILogProvider logger;
        private readonly bool isHyperV;

        private IBackupHistoryManager backupData = null;
        private readonly VirtualMachineIdentifier _entityIdentifier;
        private readonly string tempWorkingDirectory;
        private readonly IStoreRestoreSession _storeRestoreSession;

        bool IsServer2016 = false;

        public FileLevelRestoreSessionManager(Guid realmId, BackupLocation backupLocation,
            IStoreRestoreSession restoreSession, ILogProvider log, IProviderFactory providerFactory,
            string tempWorkingDirectory, VirtualMachineIdentifier entityIdentifier, bool isHyperV, IBackupHistoryManager bdata)
        {
            this.logger = log ?? throw new ArgumentNullException("log");
            this.isHyperV = isHyperV;

            this.providerFactory = providerFactory ?? throw new ArgumentNullException("providerFactory");
            this._storeRestoreSession = restoreSession ?? throw new ArgumentNullException("_storeRestoreSession");
            this._entityIdentifier = entityIdentifier ?? throw new ArgumentNullException("_entityIdentifier");
            this.tempWorkingDirectory = tempWorkingDirectory ?? throw new ArgumentNullException("tempWorkingDirectory"); ;

            Inception inception = SblStoreHelper.GetInception();

            Tracer.Info("Start restore session");

            // With no history manager supplied, one is built inside a realm management session.
            // The session blocks other sessions from joining the realm until both usings are
            // disposed, so the backup data must be loaded inside this block.
            if (bdata == null)
            {
                var realmOperationDescriptor = new RealmSessionOperationDescriptor(Guid.NewGuid(), null, Lannoto.Store.Utils.TimeUtils.Truncate(DateTime.UtcNow), SessionType.LoadData,
                backupLocation, realmId, entityIdentifier.EntityType, "VMB9", null, true);

                //Join the One Pass Realm of the selected store and obtain the Session Handle. Whilst this session is active other Sessions are unable to join the realm.
                using (var startedSession = inception.StartRealmManagementSession(realmOperationDescriptor, CancellationToken.None))

                //A Session Handle enables us to create a Store Query Operator. This Operator provides the necessary methods to communicate with the One Pass Realm.
                using (var queryOperator = inception.CreateStoreQueryOperation())
                {
                    // Loads or creates the backup data database in the temporary working directory
                    // before the realm session is released.
                    backupData = this.providerFactory.GetIBackupHistoryManagerInstanceSbl(queryOperator.Component, _entityIdentifier, tempWorkingDirectory, this.providerFactory.BackupPathProviderV7.BackupDataDbFileName, default(CancellationToken));
                    backupData.GetOrCreateBackupData(default(CancellationToken));
                }
            }
            else
            {
                backupData = bdata;
            }

            Tracer.Info("Restore session started");
        }

        public void GetFileLevelRestoreDriveList(DateTime versionTimeStamp, out List<BackupFile> backupFilesList, out List<BackupFile> activeDrivesList, out bool IsServer2016, string encryptionKey = "")
        {
            // An empty or null key string means an unencrypted backup and passes a null key.
            // Otherwise the key is derived with AesV2 and the dedup pepper.
            this.GetFileLevelRestoreDriveList(versionTimeStamp, out backupFilesList, out activeDrivesList, out IsServer2016,
                string.IsNullOrEmpty(encryptionKey) ? null : EncryptionKey.Create(EncryptionAlgorithm.AesV2, encryptionKey, Constants.DedupPwdPepper));
        }

        /// <summary>
        /// Fills the version's backup files and the subset that can be mounted for browsing. Both
        /// lists are assigned before any throw, so callers always receive non-null lists.
        /// </summary>
        public void GetFileLevelRestoreDriveList(DateTime versionTimeStamp, out List<BackupFile> backupFilesList, out List<BackupFile> activeDrivesList, out bool IsServer2016, EncryptionKey password)
        {
            IsServer2016 = false;

            backupFilesList = new List<BackupFile>();
            activeDrivesList = new List<BackupFile>();

            Tracer.Info("Start get restore file list");
            // The constructor always assigns backupData, so this only fires after
            // EndRestoreSession.
            if (backupData == null)
            {
                Tracer.Info("Must initialise Backup Data first");
                throw new Exception("ALTERR_FLRSESSIONMANAGER_001");
            }

            // Get thin(ish) backup history
            var backupHistory = backupData.GetHistoryEntry(versionTimeStamp, TimestampType.StoreCommitTimestamp, true);

            // Get all backup files from version
            backupFilesList = backupData.GetRestoreFileList(backupHistory).ToList();

            // Use list of backup files to save the original VM configuration file to a temporary location
            // where -if necessary - is has been decrypted and decompressed
            string tempConfigFilePath = null;

            // Hyper-V hosts of the listed OS types take the Server 2016 path, and their
            // configuration file is not copied.
            if (isHyperV)
            {
                // If the backup was made on Hyper-V Server 2016 then we can only default to being able to view files
                // The backup cannot be restored without the correct versions of the FLR, VDDK and VirtualDisk IO components
                if (!(backupHistory.HostOperatingSystem == Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.HyperVOne ||
                backupHistory.HostOperatingSystem == Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.HyperVGenerationOne))
                {
                    // 1 - Use main VM backup file to find the original configuration file and save it to the temp folder
                    var mainVmConfigurationFile = backupFilesList.First(backupFile => backupFile.BackupFileName.Equals(this._entityIdentifier.MachineId + ".xml", StringComparison.OrdinalIgnoreCase));

                    if (mainVmConfigurationFile == null)
                    {
                        Tracer.Info("Cannot find main VM Configuration file");
                        throw new Exception("ALTERR_FLRSESSIONMANAGER_002");
                    }
                    Tracer.Info("mainVmConfigurationFile = " + mainVmConfigurationFile);
                    // The file-time suffix keeps each call's temporary copy distinct. Without it,
                    // FileMode.Create would overwrite an earlier copy that might still be in use.
                    tempConfigFilePath = this.tempWorkingDirectory + @"\" + mainVmConfigurationFile.BackupFileName + DateTime.Now.ToFileTimeUtc();
                    Tracer.Info("tempConfigFilePath = " + tempConfigFilePath);

                    // The configuration file must also appear in the store's version mapping. The
                    // lookup is by exact, case-sensitive PlatformFilePath, unlike the
                    // case-insensitive name match above.
                    var vmSourceFile = this._storeRestoreSession.GetBackupVersionMappingFile().GetSourceFiles().Where(x => x.Filename == mainVmConfigurationFile.PlatformFilePath).FirstOrDefault();
                    if (vmSourceFile == null)
                    {
                        throw new Exception("ALTERR_ONEPASS_V7_003");
                    }

                    // Use one pass stream to read entine contents of xml VM configuration file to a new temp file
                    using (var fs = new CompatibleFileStream(tempConfigFilePath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None, false, null))
                    {
                        using (var opstream = new Store.OnePass.OnePassStream(this._storeRestoreSession, vmSourceFile, password, false))
                        {
                            // Copies in 128 KiB chunks until Read returns 0. Only bytesRead bytes
                            // are written, so a short final chunk is not padded.
                            var writeBuffer = new byte[128 * 1024];
                            int bytesRead;
                            while ((bytesRead = opstream.Read(writeBuffer, 0, writeBuffer.Length)) != 0)
                            {
                                fs.Write(writeBuffer, 0, bytesRead);
                            }
                        }
                    }
                    Tracer.Info("Copied config file to temp folder (decrypted uncompressed if necessary)");
                }
                else
                {
                    // If Server 2016 the activeDrivesList wil remain empty. Use the list of backup files instead to get the virtual disk list
                    this.IsServer2016 = IsServer2016 = true;
                }
            }
            else
            {
                // Create a temporary file to receive the config
                tempConfigFilePath = this.tempWorkingDirectory + @"\" + "vmwareconfig" + DateTime.Now.ToFileTimeUtc();
                // Opened with overlapped, unbuffered attributes and shared for reading only while
                // the VMware configuration is transferred. The stream is closed before the disk
                // list is read from the path.
                using (var outputStream = new CompatibleFileStream(tempConfigFilePath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite,
                    System.IO.FileShare.Read, FileOp.FileAttrib.Overlapped | FileOp.FileAttrib.NoBuffering, null))
                {
                    _storeRestoreSession.TransferVmConfigFile(outputStream, "VMW", password, false);
                }
            }

            // On this path no configuration file was copied. Every Hyper-V disk in the version
            // counts as mountable, matched on SourceFilePath and with no VSS mapping.
            if (IsServer2016)
            {
                // Files to mount are just a list of all virtual disks in the backup
                activeDrivesList.AddRange(backupFilesList.Where(x => SourceFileTypes.IsFileHyperVDisk(x.SourceFilePath)));
                return;
            }

            // 2 - Use loaded XML file from config temp file to get virtual disk paths
            List<Contracts.Data.HostManagement.VirtualDisk> virtualDiskPaths = isHyperV ?
                providerFactory.GetHyperVLocalHostEnvironmentProvider().GetVirtualDisks(null, tempConfigFilePath) :
                providerFactory.GetVmwareHostEnvironmentProvider(logger).GetVirtualDisks(null, tempConfigFilePath);

            // 3 - Get VSS metadata from Genesis XML file
            // Do this for each drive not just the first in the list
            string vssMetadata = string.Empty;
            if (isHyperV)
            {
                // 3 - a) Get the Metadata from Genesis xml file
                string base64Metadata = backupHistory.GuestOsRestoreExtraInfo;
                byte[] base64decoded;

                // Genesis metadata may arrive base64-encoded or as raw text. If decoding fails,
                // the raw string is re-encoded and decoded again, so the bytes used are simply its
                // UTF-8 bytes. A null value still throws from the fallback.
                try
                {
                    base64decoded = Convert.FromBase64String(base64Metadata);
                }
                catch
                {
                    base64Metadata = Convert.ToBase64String(Encoding.UTF8.GetBytes(backupHistory.GuestOsRestoreExtraInfo));
                    base64decoded = Convert.FromBase64String(base64Metadata);
                }

                vssMetadata = System.Text.Encoding.UTF8.GetString(base64decoded);
            }

            if (isHyperV)
            {
                foreach (var item in virtualDiskPaths)
                {
                    // 3 - Get original drive name using this by loading the vss metadata XML from above and searching for the current drive
                    // The performs the same logic as what is dones when restoring
                    if (item.DrivePath.EndsWith(".vfd", StringComparison.OrdinalIgnoreCase) || item.DrivePath.EndsWith(".vfdx", StringComparison.OrdinalIgnoreCase)) // We do not want VFD drives that the assignment has as the DriveLetter
                    {
                        Tracer.Info($"Skipping Active Drive {item.DrivePath} because it is a VFD file.");
                        continue;
                    }
                    Tracer.Info($"Active Drive: {item.DrivePath}");
                    Exception ex = null;
                    // Translates the disk path from the configuration file into the path recorded
                    // in the backup. Any exception reported through ex aborts the whole listing,
                    // so no partial drive list is ever returned.
                    var originalPath = providerFactory.VssMetadataProvider.GetVssMetadataRenamedPath(vssMetadata, this._entityIdentifier.MachineId, item.DrivePath, ref ex);
                    Tracer.Info("Log from GetVssMetadataOriginalPath:");
                    if (ex != null)
                    {
                        Tracer.Warn("Cannot translate original file names from BCD", ex);
                        throw new Exception("ALTERR_FLRSESSIONMANAGER_004");
                    }

                    // Every backup file whose source path matches is added. If two entries share
                    // the same source path, both appear in the list.
                    foreach (var backupFile in backupFilesList)
                    {
                        Tracer.Info("Compare to: " + backupFile.SourceFilePath);
                        if (originalPath.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase))
                        {
                            Tracer.Info($"MATCH: {backupFile.SourceFilePath}");
                            activeDrivesList.Add(backupFile);
                        }
                    }
                }
            }
            else
            {
                foreach (var item in backupFilesList)
                {
                    // VMware disks are chosen by the stored file name alone. No configuration
                    // lookup or VSS translation is involved, so virtualDiskPaths goes unused on
                    // this path.
                    if (SourceFileTypes.IsFileVmwareDisk(item.BackupFileName))
                    {
                        activeDrivesList.Add(item);
                    }
                }
            }
        }

        public void EndRestoreSession()
        {
            Tracer.Info("Ending restore session");
            // Calling this twice throws, and so does any later listing on this instance.
            if (backupData == null)
            {
                Tracer.Error("Must initialise Backup Data first");
                throw new Exception("ALTERR_FLRSESSIONMANAGER_001");
            }

            backupData = null;
            Tracer.Info("Ended restore session");
        }
    }
}
