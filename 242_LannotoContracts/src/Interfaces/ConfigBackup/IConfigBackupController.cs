/*
 * Contract for backing up configuration to a backup location, restoring one version picked by its
 * timestamp, and listing the version timestamps stored there.
 */
using Lannoto.Contracts.Data.Config;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.ConfigBackup
{
    public interface IConfigBackupController
    {
        /// <summary>
        /// The encryption key defaults to null and rolloverCount defaults to 10.
        /// </summary>
        void BackupConfig(BackupLocation destinationBackupLocation, string encryptionKey = null, int rolloverCount = 10);

        void RestoreConfig(BackupLocation sourceBackupLocation, DateTime versionToRestore, bool isSameHost, string encryptionKey = null);

        IList<DateTime> GetAvailableConfigBackupVersions(BackupLocation sourceBackupLocation);
    }
}
