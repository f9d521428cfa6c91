/*
 * Builds the list of backed-up files and the list of browsable disk images for one backup version
 * of a Hyper-V virtual machine. The base class supplies the file list and the backup history, and
 * the history's host operating system type decides which path is taken. For the two Server 2016
 * backup plugin types, every Hyper-V disk file in the list is browsable. Otherwise the VM's XML
 * configuration is restored to a temp file and its disks are read from it. Each disk path is
 * translated through the VSS metadata kept in the history, and backup files whose source path
 * matches are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.OnePass;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;
using Lannoto.Vmb.SharedContracts.Data.BackupData;

namespace Lannoto.Providers.FileLevelRestore.SessionManagers
{
    public class HyperVFlrSessionManager : BaseFlrSessionManager
    {
        private bool _isServer2016;

        public HyperVFlrSessionManager(Guid realmId, BackupLocation backupLocation, IStoreRestoreSession restoreSession,
            IProviderFactory providerFactory, string tempWorkingDirectory, VirtualMachineIdentifier entityIdentifier,
            IBackupHistoryManager bdata)
            : base(realmId, backupLocation, restoreSession, providerFactory, tempWorkingDirectory, entityIdentifier, bdata)
        {
        }

        /// <summary>
        /// backupFilesList holds every file of the version, and activeDrivesList holds the disk
        /// files that can be browsed. isHyperV2016 is true only for the Server 2016 plugin types,
        /// and password is used only on the other path, to read the configuration.
        /// </summary>
        public override void GetFileLevelRestoreDriveList(DateTime versionTimeStamp, out List<BackupFile> backupFilesList, out List<BackupFile> activeDrivesList, out bool isHyperV2016, EncryptionKey password)
        {
            Exception ex = null;
            isHyperV2016 = false;
            backupFilesList = new List<BackupFile>();
            activeDrivesList = new List<BackupFile>();

            BackupHistory bh;
            backupFilesList = GetRestoreFileList(versionTimeStamp, out bh).ToList();

            string tempConfigFilePath = null;
            if (bh.HostOperatingSystem != HostOperatingSystemType.Server2016_MicrosoftVhdxBackupPlugin
                && bh.HostOperatingSystem != HostOperatingSystemType.Server2016_RCT_MicrosoftVhdxBackupPlugin)
            {
                // The main configuration file is named after the machine id and compared without
                // regard to case, so for id "VM1" a backup file named "vm1.XML" matches.
                BackupFile mainVmConfigurationFile = backupFilesList.FirstOrDefault(backupFile => backupFile.BackupFileName.Equals(string.Concat(_entityIdentifier.MachineId, ".xml"), StringComparison.OrdinalIgnoreCase));
                if (mainVmConfigurationFile == null)
                {
                    Tracer.Warn("Cannot find main VM Configuration file", this);
                    throw new Exception("ALTERR_FLRSESSIONMANAGER_002");
                }
                Tracer.Debug("mainVmConfigurationFile = " + mainVmConfigurationFile);

                // Appending the current UTC file-time tick count gives repeated calls different
                // temp file names.
                tempConfigFilePath = Paths.Combine(_tempWorkingDirectory, mainVmConfigurationFile.BackupFileName + DateTime.Now.ToFileTimeUtc().ToString());
                Tracer.Debug("tempConfigFilePath = " + tempConfigFilePath);

                // The backup file is linked to its stored source file through the path in the
                // version mapping. Without a match, the configuration cannot be read.
                SourceFile mainSourceFile = _storeRestoreSession
                                        .GetBackupVersionMappingFile()
                                        .GetSourceFiles()
                                        .Where(x => x.Filename == mainVmConfigurationFile.PlatformFilePath)
                                        .FirstOrDefault();

                if (mainSourceFile == null)
                {
                    throw new Exception("ALTERR_ONEPASS_V7_003");
                }

                // FileMode.Create truncates any existing file. FileShare.None keeps other handles
                // off the file while OnePassStream, opened with the given key, copies the stored
                // file into it.
                using (CompatibleFileStream temporaryVmConfigurationFileStream = new CompatibleFileStream(tempConfigFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    using (OnePassStream op = new OnePassStream(_storeRestoreSession, mainSourceFile, password))
                    {
                        op.CopyTo(temporaryVmConfigurationFileStream);
                    }
                }
                Tracer.Debug("Copied config file to temp folder (decrypted uncompressed if necessary)");
            }
            else
            {
                // This would mean the VHDX is stored mixed with config now, no need to decompress and decrypt.
                isHyperV2016 = true;
                _isServer2016 = true;
            }

            // For 2016 we simply read all the VHDX files and put them in the activeDriveList
            if (isHyperV2016)
            {
                // Files are chosen only by whether their SourceFilePath is a Hyper-V disk type; no
                // configuration is read on this path.
                activeDrivesList.AddRange(backupFilesList.Where(x => Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes.IsFileHyperVDisk(x.SourceFilePath)));
            } 
            //else get active drive list
            else
            {
                List<VirtualDisk> driveList = _providerFactory.GetHyperVLocalHostEnvironmentProvider().GetVirtualDisks(null, tempConfigFilePath);

                //get disks from the vmcx - here they DO translate all original names in the BCD files (*** in case the .xml references vhds - it received a setting NOT to translate them ***)
                string guestRestoreExtraInfoString = string.Empty;

                string guestOsRestoreExtraInfoBase64 = bh.GuestOsRestoreExtraInfo;
                byte[] temp;
                try
                {
                    // If GuestOsRestoreExtraInfo is valid Base64, it is decoded to UTF-8 text. If
                    // not, the text is encoded as UTF-8 Base64 and decoded again, so
                    // guestRestoreExtraInfoString ends up equal to the stored text.
                    temp = Convert.FromBase64String(guestOsRestoreExtraInfoBase64);
                }
                catch
                {
                    guestOsRestoreExtraInfoBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(bh.GuestOsRestoreExtraInfo));
                    temp = Convert.FromBase64String(guestOsRestoreExtraInfoBase64);
                }
                guestRestoreExtraInfoString = System.Text.Encoding.UTF8.GetString(temp);

                foreach (VirtualDisk activeDrive in driveList)
                {
                    //39736: we only jump to this error if we cannot find configuration files, ignore VFDx files in that case
                    if (activeDrive.DrivePath.EndsWith(".vfd", StringComparison.OrdinalIgnoreCase) || activeDrive.DrivePath.EndsWith(".vfdx", StringComparison.OrdinalIgnoreCase))
                    {
                        Tracer.Debug("Skipping Active Drive " + activeDrive.DrivePath + " because it is a VFD file.");
                        continue;
                    }

                    Tracer.Debug("Active Drive: " + activeDrive.DrivePath);
                    // translate the file name (in GuestRestoreExtraInfo we might have recorded the renaming done on this vhd, as seen from the VSS host memory)

                    string sourceDrive = _providerFactory.VssMetadataProvider.GetVssMetadataRenamedPath(guestRestoreExtraInfoString, _entityIdentifier.MachineId, activeDrive.DrivePath, out ex);
                    Tracer.Debug("Log from GetVssMetadataOriginalPath:");
                    if (ex != null)
                    {
                        Tracer.Warn("Cannot translate original file names from BCD", ex, this);
                        throw new Exception("ALTERR_FLRSESSIONMANAGER_004");
                    }

                    //foreach each file look if it is from the drive types we can browse
                    foreach (BackupFile bckFile in backupFilesList)
                    {
                        Tracer.Debug("Compare to: " + bckFile.SourceFilePath);
                        // Matching ignores only case. A disk with no matching backup file is left
                        // out, and a disk that matches several files adds each of them.
                        if (sourceDrive.Equals(bckFile.SourceFilePath, StringComparison.OrdinalIgnoreCase))
                        {
                            Tracer.Debug("MATCH: " + bckFile.SourceFilePath);
                            activeDrivesList.Add(bckFile);
                        }
                    }
                }
            }
        }

        private bool IsMainVmConfigurationFile(BackupFile backupFile)
        {
            return (backupFile.BackupFileName.Equals(_entityIdentifier.MachineId + ".xml",
                        StringComparison.OrdinalIgnoreCase));
        }
    }
}
