/*
 * Builds the file lists for one backup version of a Proxmox virtual machine. It takes the
 * version's backup files from the base class and restores the VM configuration to a temp file.
 * Every backup file that is not a configuration file is then treated as a browsable disk.
 * isHyperV2016 is always false here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Providers.FileLevelRestore.SessionManagers
{
    public class ProxmoxFlrSessionManager : BaseFlrSessionManager
    {
        public ProxmoxFlrSessionManager(Guid realmId, BackupLocation backupLocation, IStoreRestoreSession restoreSession,
            IProviderFactory providerFactory, string tempWorkingDirectory, VirtualMachineIdentifier entityIdentifier,
            IBackupHistoryManager bdata)
            : base(realmId, backupLocation, restoreSession, providerFactory, tempWorkingDirectory, entityIdentifier, bdata)
        {

        }

        public override void GetFileLevelRestoreDriveList(DateTime versionTimeStamp, out List<Lannoto.Vmb.SharedContracts.Data.BackupData.BackupFile> backupFilesList, out List<Lannoto.Vmb.SharedContracts.Data.BackupData.BackupFile> activeDrivesList, out bool isHyperV2016, EncryptionKey password)
        {
            isHyperV2016 = false;
            backupFilesList = new List<Lannoto.Vmb.SharedContracts.Data.BackupData.BackupFile>();
            activeDrivesList = new List<Lannoto.Vmb.SharedContracts.Data.BackupData.BackupFile>();

            //get the backupfilesList
            Lannoto.Vmb.SharedContracts.Data.BackupData.BackupHistory bh;
            backupFilesList = GetRestoreFileList(versionTimeStamp, out bh).ToList();

            //extract the config file and push it to the temp directory (for disks browsing purposes)
            string tempConfigFilePath = Paths.Combine(_tempWorkingDirectory, "proxmoxconfig" + DateTime.Now.ToFileTimeUtc());
            // FileShare.Read lets other readers open the file while it is written. The stream is
            // closed before the method continues, and the file stays on disk.
            using (CompatibleFileStream temporaryVmConfigurationFileStream = new CompatibleFileStream(tempConfigFilePath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
            {
                _storeRestoreSession.TransferVmConfigFile(temporaryVmConfigurationFileStream, "PMX", password);
            }

            //Translating backup file names to original disk 
            foreach (Lannoto.Vmb.SharedContracts.Data.BackupData.BackupFile bckFile in backupFilesList)
            {
                //Ignoring config file
                if (!SourceFileTypes.IsConfigFile(bckFile.BackupFileName))
                {
                    activeDrivesList.Add(bckFile);
                }
            }
        }
    }
}
