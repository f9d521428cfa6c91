/*
 * Declares how a backup server provider handles one virtual machine's backups at a server backup
 * location on a host. It can apply retention up to a cutoff date, delete the folder, measure the
 * folder size, and resolve restore details for a timestamp.
 */
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.DataTransfer;
using System;

namespace Lannoto.Contracts.Interfaces.BackupServer
{
    public interface IBackupServerProvider
    {
        /// <summary>
        /// Retention and folder deletion both report through RetentionResults, while the folder
        /// size comes back as a plain long.
        /// </summary>
        RetentionResults PerformRetention(ServerBackupLocation serverBackupLocation, Host host, VirtualMachineRestoreDetails virtualMachine, string backupFolderPath, DateTime cutoffDate);
        RetentionResults DeleteFolder(ServerBackupLocation serverBackupLocation, Host host, VirtualMachineRestoreDetails virtualMachine);
        long GetFolderSize(ServerBackupLocation serverBackupLocation, Host host, VirtualMachineRestoreDetails virtualMachine);
        VirtualMachineRestoreDetails GetVirtualMachineRestoreDetails(ServerBackupLocation serverBackupLocation, Host host, VirtualMachine virtualMachine, DateTime timestamp, TimestampType timestampType);
    }
}
