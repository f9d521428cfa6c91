using System;
using System.IO;
using System.Linq;

namespace Lannoto.EndPointBackup.Common
{
    /// <summary>
    /// The product's folders under %ProgramData%\Lannoto\LannotoEndPointAgent, the same root the
    /// Windows agent providers use, in a subfolder per profile when a profile name is set (the
    /// manager, its web server, or a concurrent agent started with "-profile:NAME"). Nothing is
    /// created here; Utilities.CreateDirectories creates the profile's folders.
    /// </summary>
    public static class Paths
    {
        public enum ProfileNames
        {
            EndpointAgent,
            Manager,
            _4720
        }

        /// <summary>
        /// Folder names; also the names under which the error reporter copies each folder.
        /// </summary>
        public enum Directories
        {
            Config,
            Configuration,
            Logs,
            Archive,
            Vss,
            OpControllers,
            Overrides,
            ErrorReporter,
            Installer,
            ResultStore,
            StoreService,
            Store_Logs,
            Ops,
            Cloud,
            SDK
        }

        const string ProfileArgumentPrefix = "-profile:";

        /// <summary>
        /// Empty for the agent's default profile, which uses the root folder itself.
        /// </summary>
        public static string CurrentProfileName { get; private set; } = string.Empty;

        public static void SetProfileName(ProfileNames profileName)
        {
            CurrentProfileName = profileName == ProfileNames.EndpointAgent ? string.Empty : profileName.ToString();
        }

        /// <summary>
        /// Uses the profile named by a "-profile:NAME" (or "/profile:NAME") argument, which puts the
        /// agent in concurrent agent mode; without one the default agent profile is set. Returns
        /// whether a profile argument was given.
        /// </summary>
        public static bool SetAgentProfileNameAccordingToArgs()
        {
            string profileArgument = Environment.GetCommandLineArgs().Skip(1)
                .Select(a => a.Replace('/', '-'))
                .FirstOrDefault(a => a.StartsWith(ProfileArgumentPrefix, StringComparison.OrdinalIgnoreCase));
            string profileName = profileArgument?.Substring(ProfileArgumentPrefix.Length).Trim();
            CurrentProfileName = profileName ?? string.Empty;
            return !string.IsNullOrEmpty(profileName);
        }

        public static bool IsAgentRunningInConcurrentAgentMode()
        {
            return !string.IsNullOrEmpty(CurrentProfileName) &&
                   !Enum.GetNames(typeof(ProfileNames)).Contains(CurrentProfileName);
        }

        public static string GetRootDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lannoto", "LannotoEndPointAgent");
        }

        public static string GetBaseDir()
        {
            return string.IsNullOrEmpty(CurrentProfileName) ? GetRootDir() : Path.Combine(GetRootDir(), CurrentProfileName);
        }

        /// <summary>
        /// The folder the program runs from.
        /// </summary>
        public static string GetInstallationDir() => AppDomain.CurrentDomain.BaseDirectory;

        static string InBase(params Directories[] folders) => Path.Combine(new[] { GetBaseDir() }.Concat(folders.Select(f => f.ToString())).ToArray());

        public static string GetConfigDir() => InBase(Directories.Config);
        public static string GetConfigPath() => Path.Combine(GetConfigDir(), "Config.altj");
        public static string GetConfigBackupPath() => GetConfigPath() + ".bak";
        public static string GetEndpointDetailsPath() => Path.Combine(GetConfigDir(), "EndpointDetails.altj");
        public static string GetEndpointDetailsBackupPath() => GetEndpointDetailsPath() + ".bak";

        /// <summary>
        /// The default profile's endpoint details, which a concurrent agent copies into its own.
        /// </summary>
        public static string GetCommonEndpointDetailsPath() => Path.Combine(GetRootDir(), Directories.Config.ToString(), "EndpointDetails.altj");

        public static string GetConfigDatabasePath() => Path.Combine(GetConfigDir(), "Config.db");
        public static string GetKeyVaultDatabasePath() => Path.Combine(GetConfigDir(), "KeyVault.db");
        public static string GetResultStoreDir() => InBase(Directories.ResultStore);
        public static string GetResultStorePath() => Path.Combine(GetResultStoreDir(), "ResultStore.db");
        public static string GetStorageHistoryPath() => Path.Combine(GetResultStoreDir(), "StorageHistory.db");
        public static string GetOverridesDir() => InBase(Directories.Overrides);
        public static string GetErrorReporterDir() => InBase(Directories.ErrorReporter);
        public static string GetInstallerDir() => InBase(Directories.Installer);
        public static string GetUpgradeStatusFilePath() => Path.Combine(GetInstallerDir(), "UpgradeStatus.txt");
        public static string GetCloudSDKDir() => InBase(Directories.Cloud, Directories.SDK);
        public static string GetCloudSDKLogDir() => InBase(Directories.Cloud, Directories.SDK, Directories.Logs);
        public static string GetStoreServiceDir() => InBase(Directories.StoreService);
        public static string GetStoreServiceLogsDir() => InBase(Directories.StoreService, Directories.Logs);
        public static string GetStoreServiceOpsDir() => InBase(Directories.StoreService, Directories.Logs, Directories.Ops);
        public static string GetLogDir() => InBase(Directories.Logs);
        public static string GetVssLogsDir() => InBase(Directories.Logs, Directories.Vss);
        public static string GetOpControllersDir() => InBase(Directories.Logs, Directories.OpControllers);
        public static string GetLogArchiveDir() => InBase(Directories.Logs, Directories.Archive);
        public static string GetLogArchiveVssDir() => InBase(Directories.Logs, Directories.Archive, Directories.Vss);
        public static string GetLogArchiveOpControllerDir() => InBase(Directories.Logs, Directories.Archive, Directories.OpControllers);
        public static string GetLogArchiveStoreServiceDir() => InBase(Directories.Logs, Directories.Archive, Directories.StoreService);
        public static string GetLogArchiveStoreServiceOpsDir() => InBase(Directories.Logs, Directories.Archive, Directories.StoreService, Directories.Ops);
    }
}
