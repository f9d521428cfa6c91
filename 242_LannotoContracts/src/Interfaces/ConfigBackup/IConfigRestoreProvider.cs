/*
 * Restores configuration from a backup location. It lists available versions and installations,
 * restores a chosen version for a named installation, and offers separate calls to stop and start
 * services. RestoreConfiguration takes optional flags and an optional password that defaults to
 * null.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.ConfigBackup
{
    public interface IConfigRestoreProvider
    {
        IList<DateTime> GetAvailableConfigBackupVersions(BackupLocation sourceBackupLocation, string machineName = "", bool isAosBackup = false);

        void StopServices();

        IConfigRestoreParams RestoreConfiguration(BackupLocation sourceBackupLocation, DateTime versionToRestore, string installationName, bool isAosBackup = false, bool dedupSerivceRestored = false, string attachConfigRestorePasswd = null);

        void StartServices();

        /// <summary>
        /// Returns a string-to-bool dictionary. Unlike the optional isAosBackup flag elsewhere,
        /// isObs has no default.
        /// </summary>
        Dictionary<string, bool> GetAvailableConfigBackupInstallations(BackupLocation sourceBackupLocation, bool isObs);
    }
}
