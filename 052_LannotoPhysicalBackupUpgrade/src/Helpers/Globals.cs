/*
 * Central names and paths for the tool. Everything lives under the common application data folder,
 * in the folders named by Directories.Lannoto and Directories.LannotoPhysicalServerBackup, with
 * Installers, Installers/Upgrade and Upgrade/Rollback nested inside. The path properties are
 * computed on each access rather than stored.
 */
using System;
using System.IO;

namespace Lannoto.PhysicalBackup.Upgrade.Helpers
{
    public static class Globals
    {
        public enum Directories
        {
            ProgramData,
            Lannoto,
            LannotoPhysicalServerBackup,
            Logs,
            OpControllers,
            Notifs,
            Config,
            Results,
            Overrides,
            Databases,
            Installers
        }

        /// <summary>
        /// Program writes the integer value of these members to the status file, from Unknown as 0
        /// to InstallationFailed as 5. Reordering the members changes what the file means.
        /// </summary>
        public enum InstallationStatus
        {
            Unknown,
            Failed,
            Installing,
            Installed,
            Rolledback,
            InstallationFailed
        }

        public static string GetBaseDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Directories.Lannoto.ToString(), Directories.LannotoPhysicalServerBackup.ToString());

        }

        public static string BaseDownloadUrl => "https://downloads.vendor.example/altarophysicalbackupsetup.exe";
        public static string VersionDownloadUrl => "https://downloads.vendor.example/altarophysicalbackupsetup";

        public static string ProfileFolder => GetBaseDir();
        public static string InstallersFolder => Path.Combine(ProfileFolder, "Installers");
        public static string UpgradeFolder => Path.Combine(InstallersFolder, "Upgrade");
        public static string RollbackFolder => Path.Combine(UpgradeFolder, "Rollback");

        public static string OrigianlInstallerName => "altarophysicalbackupsetup.exe";

        /// <summary>
        /// Download.Execute saves the new installer here, and Upgrade.Install always launches the
        /// file at this path.
        /// </summary>
        public static string OriginalInstallerPath => Path.Combine(UpgradeFolder, OrigianlInstallerName);

        public static string InstallerPathBackup => Path.Combine(RollbackFolder, "backup_" + "altarophysicalbackupsetup.exe");

        public static string UpgradeLogFileName => "UpgradeTool";
        public static string LannotoInstallerLogFileName => "LannotoInstall.log";
        public static string LannotoUninstallerLogFileName => "LannotoUninstall.log";

        /// <summary>
        /// This is a folder, not a file: Logger.Dump joins it with UpgradeLogFileName. The status
        /// file in the same folder stays there during Cleanup because Cleanup skips .dat files.
        /// </summary>
        public static string LannotoUpgradeToolLogPath => UpgradeFolder;
        public static string LannotoInstallerLogPath => Path.Combine(UpgradeFolder, LannotoInstallerLogFileName);
        public static string LannotoUninstallerLogPath => Path.Combine(UpgradeFolder, LannotoUninstallerLogFileName);
        public static string UpgradeStatusFilepath => Path.Combine(UpgradeFolder, "UpgradeStatus.dat");
    }
}
