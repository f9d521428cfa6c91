using System;
using System.IO;
using System.Reflection;

namespace Lannoto.PhysicalBackup.Common
{
    /// <summary>
    /// The service's folders under %ProgramData%\Lannoto\LannotoPhysicalServerBackup (the layout the
    /// upgrade tool shares) and the files kept in them. Nothing is created here.
    /// </summary>
    public static class Paths
    {
        /// <summary>
        /// Folder names; ToString gives the name as written.
        /// </summary>
        public enum Directories
        {
            Log,
            Config,
            ResultStore,
            WinAgent,
            ApbDataDirectory
        }

        public static string GetBaseDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Lannoto", "LannotoPhysicalServerBackup");
        }

        /// <summary>
        /// The folder of the running assemblies.
        /// </summary>
        public static string GetInstallationDir()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public static string GetLogDir() => Path.Combine(GetBaseDir(), "Logs");

        public static string GetOpControllersDir() => Path.Combine(GetLogDir(), "OpControllers");

        public static string GetConfigDir() => Path.Combine(GetBaseDir(), "Config");

        public static string GetConfigPath() => Path.Combine(GetConfigDir(), "config.json");

        public static string GetResultStoreDir() => Path.Combine(GetBaseDir(), "Results");

        public static string GetResultStorePath() => Path.Combine(GetResultStoreDir(), "results.db");

        public static string GetStorageHistoryPath() => Path.Combine(GetBaseDir(), "Databases", "storagehistory.db");

        public static string GetEmailNotifDir() => Path.Combine(GetBaseDir(), "Notifs");

        public static string GetOverridesDir() => Path.Combine(GetBaseDir(), "Overrides");

        public static string GetErrorReporterDir() => Path.Combine(GetBaseDir(), "ErrorReporter");

        public static string GetCloudSDKDir() => Path.Combine(GetBaseDir(), "CloudSDK");

        public static string GetInstallerDir() => Path.Combine(GetBaseDir(), "Installers");

        /// <summary>
        /// Written by the upgrade tool while it installs a new version.
        /// </summary>
        public static string GetUpgradeStatusFilePath() => Path.Combine(GetInstallerDir(), "Upgrade", "UpgradeStatus.dat");
    }
}
