/*
 * Picks the file-level-restore session manager class that matches the virtual machine's host type,
 * and passes the same restore session, backup location and backup history to it.
 */
using System;
using Lannoto.Contracts.Interfaces;
using Lannoto.Store.Contracts.Locations;
using BackupLocation = Lannoto.Store.Contracts.Locations.BackupLocation;
using Lannoto.Providers.FileLevelRestore.Interfaces;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.FileLevelRestore.SessionManagers
{
    static class FlrSessionManagerFactory
    {

        public static IFileLevelRestoreSessionManager GetFileLevelRestoreSessionManager(HostType hostType, Guid realmId, BackupLocation backupLocation, IStoreRestoreSession restoreSession,
            IProviderFactory providerFactory, string tempWorkingDirectory, VirtualMachineIdentifier entityIdentifier,
            Lannoto.Contracts.Interfaces.BackupData.IBackupHistoryManager bdata, ILogProvider logProvider)
        {
            // Only the VMware manager receives the log provider, and its constructor throws
            // ArgumentNullException when the provider is null.
            switch (hostType)
            {
                case HostType.HyperV:
                    //should return Hyper-v FLR Store provider, 
                    return new HyperVFlrSessionManager(realmId, backupLocation, restoreSession, providerFactory, tempWorkingDirectory, entityIdentifier, bdata);
                case HostType.VmWare:
                    return new VmwareFlrSessionManager(realmId, backupLocation, restoreSession, logProvider, providerFactory, tempWorkingDirectory, entityIdentifier, bdata);
                case HostType.Proxmox:
                    return new ProxmoxFlrSessionManager(realmId, backupLocation, restoreSession, providerFactory, tempWorkingDirectory, entityIdentifier, bdata);
                // Any other host type throws NotSupportedException with "hostType" as its message.
                default:
                    throw new NotSupportedException("hostType");
            }
        }

    }
}
