/*
 * Central table of the paths, file names, URLs and process name the upgrade uses. Every value is
 * an expression-bodied property, so each path is rebuilt from the special folders on every access.
 * Folders nest as profile folder, Installers, Upgrade, Rollback. Logs, marker files and the
 * download land in Upgrade and the rollback copy in Rollback, while CurrentInstallationExePath
 * points into the program-files install folder.
 */
using System;
using System.IO;

namespace Lannoto.Installers.Upgrade.Helpers
{
    public static class Globals
    {
        /// <summary>
        /// Derived paths: ProgramData\Vellarel\VMBackup\Installers\Upgrade, and Rollback beneath
        /// it. Cleanup deletes Rollback recursively, so it must not hold anything that has to
        /// survive.
        /// </summary>
        public static string ProfileFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Vellarel\VMBackup");

        /// <summary>
        /// Resolved from ProgramFiles, which in a 32-bit process on 64-bit Windows is the x86
        /// folder.
        /// </summary>
        public static string InstallationFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Vellarel\VMBackup");

        public static string CurrentInstallationExePath => Path.Combine(InstallationFolder, Net4InstallerName);

        public static string InstallersFolder => Path.Combine(ProfileFolder, @"Installers");

        public static string UpgradeFolder => Path.Combine(InstallersFolder, @"Upgrade");

        public static string RollbackFolder => Path.Combine(UpgradeFolder, @"Rollback");

        public static string Net4InstallerName => "Vellarel.VMBackup.exe";

        public static string Net4InstallerPath => Path.Combine(InstallersFolder, Net4InstallerName);

        /// <summary>
        /// Same path as Net4RollbackPath. Both resolve to Rollback\Vellarel.VMBackup.exe.
        /// </summary>
        public static string Net4InstallerPathBackup => Path.Combine(RollbackFolder, Net4InstallerName);

        public static string Net4RollbackPath => Path.Combine(RollbackFolder, Net4InstallerName);

        public static string ExtractedNet4InstallerPath => Path.Combine(UpgradeFolder, Net4InstallerName);

        public static string UpgradeLogFileName => "UpgradeLog.txt";

        public static string LannotoInstallerLogFileName => "Install.log";

        public static string LannotoUninstallerLogFileName => "Uninstall.log";

        public static string UpgradeLogPath => Path.Combine(UpgradeFolder, UpgradeLogFileName);

        public static string VMBInstallerLogPath => Path.Combine(UpgradeFolder, LannotoInstallerLogFileName);

        public static string VMBUninstallerLogPath => Path.Combine(UpgradeFolder, LannotoUninstallerLogFileName);

        public static string BaseDownloadUrl => @"https://downloads.altarosoftware.example/Vellarel.VMBackup.exe";
        /// <summary>
        /// This is the base name only: Arguments.GetVersionUrl appends an underscore-joined version
        /// and .exe.
        /// </summary>
        public static string VersionDownloadUrl => @"https://downloads.altarosoftware.example/Vellarel.VMBackup";

        /// <summary>
        /// The name is given without .exe, as Process.GetProcessesByName expects.
        /// </summary>
        public static string ManagementConsoleProcess => @"ManagementConsole";

        /// <summary>
        /// Marker file that is created before the new version installs. It is deleted when that
        /// install fails or when a rollback starts.
        /// </summary>
        public static string SubAgentUpgradeFileName => Path.Combine(UpgradeFolder, "SubAgentUpgrade.dat");

        /// <summary>
        /// Marker file that is created when a rollback reinstall starts and removed again if that
        /// reinstall fails.
        /// </summary>
        public static string InstallerRolledBackFileName => Path.Combine(UpgradeFolder, "InstallerRolledBack.dat");
    }
}
