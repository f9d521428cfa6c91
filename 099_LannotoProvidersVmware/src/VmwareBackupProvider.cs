/*
 * Backs up one VMware virtual machine through a host session, behind IVmwareBackupProvider. The
 * constructor reads a username and password from the host's credentials, builds a SessionManager
 * for the host address, and builds a BackupOperation for the machine's system id. Nearly every
 * other method forwards to that operation or session. PrepareBackup and ReleaseBackup use the same
 * fixed snapshot name, so the snapshot made for the backup is the one removed afterwards.
 * ReleaseBackup disposes the session, so it belongs after every other call.
 */
namespace Lannoto.Providers.Vmware
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Lannoto.Contracts.Interfaces.Controllers.Helpers;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.Vmware;
    using Lannoto.Contracts.Data.HostManagement.Vss;
    using Lannoto.Providers.Vmware.Streams;

    public class VmwareBackupProvider : IVmwareBackupProvider
    {
        /// <summary>
        /// PrepareBackup creates the snapshot under this name and ReleaseBackup removes it by the
        /// same name, so both calls must keep using this one constant.
        /// </summary>
        private const string LannotoBackupSnapshotName = "LANNOTO_BACKUP_TEMP_SNAPSHOT_DO_NOT_MANUALLY_DELETE";
        private const string LannotoBackupSnapshotDescription = "Lannoto Temporary Backup Snapshot. This is required for Lannoto to perform the backup operation. Do not delete manually as this snapshot will be automatically deleted when Lannoto backup has been completed.";

        private ILogProvider logProvider;
        private SessionManager session;

        private BackupOperation backupOperation;

        public VmwareBackupProvider(ILogProvider logProvider, Host host, VirtualMachine virtualMachine)
        {
            // A null logger is replaced with BlankLogProvider, so the session and the backup
            // operation always receive a non-null logger.
            this.logProvider = logProvider ?? new BlankLogProvider();

            string username;
            string password;
            // Only network credentials and user account credentials are accepted; any other type
            // throws before a session is built.
            switch (host.Credentials.CredentialType)
            {
                case CredentialTypes.NetworkCredentials:
                    var networkCredential = (NetworkCredential)host.Credentials;
                    username = networkCredential.Username;
                    password = networkCredential.Password;
                    break;
                case CredentialTypes.UserAccount:
                    var userAccountCredential = (UserAccountCredential)host.Credentials;
                    username = userAccountCredential.Username;
                    password = userAccountCredential.Password;
                    break;
                default:
                    throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_001");
            }

            // Username, host address and VM system id must be non-empty, but the password is not
            // checked, so an empty password passes through to the session.
            if (string.IsNullOrEmpty(username)) throw new ArgumentNullException("username");
            if (string.IsNullOrEmpty(host.HostAddress)) throw new ArgumentNullException("HostAddress");
            if (string.IsNullOrEmpty(virtualMachine.VirtualMachineSystemId)) throw new ArgumentNullException("VirtualMachineSystemId");

            // This one session is shared by the backup operation, every backup stream and
            // GetServerTime, and it is disposed only in ReleaseBackup.
            this.session = new SessionManager(host.HostAddress, username, password, this.logProvider);

            this.backupOperation = new BackupOperation(this.logProvider, session, virtualMachine.VirtualMachineSystemId);
        }

        public bool PrepareBackup(string tempFolderPath, out bool vssSuccess, out NotSupportedReason notSupportedReason, out IEnumerable<string> vssDocuments)
        {
            // The out values are filled entirely by the backup operation; this method only adds
            // the fixed snapshot name and description.
            return this.backupOperation.PrepareBackup(tempFolderPath, LannotoBackupSnapshotName, LannotoBackupSnapshotDescription, out vssSuccess, out notSupportedReason, out vssDocuments);
        }

        public MemoryStream GetVirtualMachineConfigStream()
        {
            return this.backupOperation.GetConfigStream();
        }

        public IEnumerable<Vmdk> GetVirtualDisks()
        {
            return this.backupOperation.GetVirtualDisksKeys();
        }

        public string GetPreviousDiskChangeId()
        {
            return this.backupOperation.PreviousDiskChangeId;
        }

        public string GetCurrentDiskChangeId()
        {
            return this.backupOperation.CurrentDiskChangeId;
        }

        public DateTime GetSnapshotCreateTime()
        {
            return backupOperation.SnapshotCreateTime;
        }

        public bool IsCbtEnabled()
        {
            return this.backupOperation.CbtEnabled;
        }

        public bool IsDiskActiveAreasSupported()
        {
            return this.backupOperation.ActiveDiskAreasSupported;
        }

        public long GetDiskCapacity()
        {
            return this.backupOperation.DiskCapacity;
        }

        public bool IsFullBackup()
        {
            return this.backupOperation.FullBackup;
        }

        public void SetupVirtualDisk(string virtualDiskKey, string changeId)
        {
            this.backupOperation.SetupVirtualDisk(virtualDiskKey, changeId);
        }

        public Stream GetBackupStream()
        {
            // Each call returns a new stream built over the same session and backup operation, so
            // streams share their state.
            return new VmwareBackupStream(this.session, this.backupOperation, true);
        }

        public DateTime GetServerTime()
        {
            // The time comes from the host's service instance, not from the local clock.
            return this.session.VimService.CurrentTime(this.session.ServiceInstanceMor);
        }

        public void ReleaseBackup()
        {
            // Removing the snapshot needs the open session, so it must run before Dispose.
            this.backupOperation.RemoveSnapshot(LannotoBackupSnapshotName);
            this.session.Dispose();
        }

        /// <summary>
        /// The default block size is 128 * 1024 = 131072 bytes; both alignment values are passed
        /// through unchanged.
        /// </summary>
        public IEnumerable<ChangedBlock> GetChangedBlocks(string changeId, bool align = true, long alignToBlockSize = 128 * 1024)
        {
            return this.backupOperation.GetChangedBlocks(changeId, align, alignToBlockSize);
        }

        public long GetChangedBlocksSize(string changeId, bool align = true, long alignToBlockSize = 128 * 1024)
        {
            // This uses the same defaults as GetChangedBlocks and forwards to the backup operation
            // in the same way.
            return this.backupOperation.GetChangedBlocksSize(changeId, align, alignToBlockSize);
        }
    }
}
