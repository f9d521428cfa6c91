/*
 * Backs up and restores configuration against backup locations. The source side produces a
 * BackupSourceReturn with a rollover count that defaults to 10. The destination side receives the
 * file name, a checksum and an IConfigBackupFileDownload. Restore picks a version by DateTime from
 * the list of available versions, and a separate call reports whether to override the config
 * backup schedule.
 */
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.ConfigBackup
{
    public interface IConfigBackupProvider
    {
        BackupSourceReturn BackupSourceConfig(int rolloverCount = 10, bool isAosBackup = false);

        /// <summary>
        /// rolloverCount and the AOS flag correspond to BackupSourceConfig, but here the flag is
        /// named aosConfigBackup and both come after the download details.
        /// </summary>
        void BackupDestinationConfig(BackupLocation destinationBackupLocation, IConfigBackupFileDownload fileDownload, ILogProvider destinationLogger, string tempFolderPath, string fileName, byte[] checksum, bool aosConfigBackup = false, int rolloverCount = 10);

        void RestoreConfig(BackupLocation sourceBackupLocation, DateTime versionToRestore, bool isSameHost);

        IList<DateTime> GetAvailableConfigBackupVersions(BackupLocation sourceBackupLocation, string machineName = "", bool isAosBackup = false);

        bool OverrideConfigBackupSchedule();
    }
}
