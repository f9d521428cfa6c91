/*
 * Builds the file lists for one backup version of a VMware virtual machine. The base class
 * supplies the version's backup files, and the VM configuration is restored to a temp file and
 * read for its virtual disks. Every backup file whose name marks it as a VMware disk is returned
 * as a browsable drive, and isHyperV2016 is always false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Providers.FileLevelRestore.SessionManagers
{
    public class VmwareFlrSessionManager : BaseFlrSessionManager
    {
        private readonly ILogProvider _logger;

        public VmwareFlrSessionManager(Guid realmId, BackupLocation backupLocation, IStoreRestoreSession restoreSession, ILogProvider log,
            IProviderFactory providerFactory, string tempWorkingDirectory, VirtualMachineIdentifier entityIdentifier,
            IBackupHistoryManager bdata)
            : base(realmId, backupLocation, restoreSession, providerFactory, tempWorkingDirectory, entityIdentifier, bdata)
        {
            // The logger is required because it is passed to the VMware host environment provider
            // when the disks are read.
            _logger = log ?? throw new ArgumentNullException("log");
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
            string tempConfigFilePath = Paths.Combine(_tempWorkingDirectory, "vmwareconfig" + DateTime.Now.ToFileTimeUtc());
            using (CompatibleFileStream temporaryVmConfigurationFileStream = new CompatibleFileStream(tempConfigFilePath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
            {
                // TransferVmConfigFile writes the stored configuration into the temp stream using
                // the given key. FileShare.Read lets others read the file while it is written.
                _storeRestoreSession.TransferVmConfigFile(temporaryVmConfigurationFileStream, "VMW", password);
            }
            
            //get all the files with their original names
            List<VirtualDisk> driveList = _providerFactory.GetVmwareHostEnvironmentProvider(_logger).GetVirtualDisks(null, tempConfigFilePath);
            
            //Translating backup file names to original disks
            foreach (Lannoto.Vmb.SharedContracts.Data.BackupData.BackupFile bckFile in backupFilesList)
            {
                // Selection looks only at BackupFileName. Files of other types, such as the
                // configuration file, stay in backupFilesList but are left out of
                // activeDrivesList.
                if (SourceFileTypes.IsFileVmwareDisk(bckFile.BackupFileName))
                {
                    activeDrivesList.Add(bckFile);
                }
            }
        }
    }
}
