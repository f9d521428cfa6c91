/*
 * Builds the folder layout of an error report from the static Directory and FolderName that
 * ErrorReporterProvider sets before it gathers data, so each path returned here follows the report
 * being built. Four getters give the subfolders for install info, registry info, MSInfo and
 * Windows events. The dictionary method maps log, store, installer and override folders to places
 * under the install info subfolder, and the provider copies from those folders.
 */
using System.Collections.Generic;
using System.IO;
using Paths = Lannoto.EndPointBackup.Common.Paths;

namespace Lannoto.EndPointBackup.Providers.Manager.ErrorReporter
{
    /// <summary>
    /// Directories used when building an error report
    /// </summary>
    public static class ErrorReporterConstants
    {
        /// <summary>
        /// Each getter builds its path again on every call and caches nothing, so the result
        /// reflects whatever Directory and FolderName hold at that moment.
        /// </summary>
        public static string GetErrorReportFileDirectoryInstallInfo()
        {
            return Path.Combine(ErrorReporterProvider.Directory, ErrorReporterProvider.FolderName, "Install Info");
        }

        public static string GetErrorReportFileDirectoryRegistryInfo()
        {
            return Path.Combine(ErrorReporterProvider.Directory, ErrorReporterProvider.FolderName, "RegistryInfo");
        }

        public static string GetErrorReportFileDirectoryMsInfo()
        {
            return Path.Combine(ErrorReporterProvider.Directory, ErrorReporterProvider.FolderName, "MSInfo");
        }

        public static string GetErrorReportFileDirectoryWindowsEvent()
        {
            return Path.Combine(ErrorReporterProvider.Directory, ErrorReporterProvider.FolderName, "Windows Events");
        }

        /// <summary>
        /// Source directories mapped to their destination inside the report
        /// </summary>
        public static Dictionary<string, string> GetInstallInfoSourceDestinationDirectories()
        {
            var installInfoDirectory = GetErrorReportFileDirectoryInstallInfo();
            // Keyed by source directory: Add throws ArgumentException if two Paths getters return
            // the same folder, and that exception reaches the caller.
            var directories = new Dictionary<string, string>();
            // Path.Combine with a single argument returns that argument unchanged, so this key is
            // just the store service log directory.
            directories.Add(Path.Combine(Paths.GetStoreServiceLogsDir()), Path.Combine(installInfoDirectory, Paths.Directories.StoreService.ToString(), Paths.Directories.Logs.ToString()));
            directories.Add(Paths.GetResultStoreDir(), Path.Combine(installInfoDirectory, Paths.Directories.ResultStore.ToString()));
            directories.Add(Paths.GetCloudSDKLogDir(), Path.Combine(installInfoDirectory, Paths.Directories.Cloud.ToString(), Paths.Directories.SDK.ToString(), Paths.Directories.Logs.ToString()));
            directories.Add(Paths.GetInstallerDir(), Path.Combine(installInfoDirectory, Paths.Directories.Installer.ToString()));
            directories.Add(Paths.GetLogDir(), Path.Combine(installInfoDirectory, Paths.Directories.Logs.ToString()));
            directories.Add(Paths.GetOverridesDir(), Path.Combine(installInfoDirectory, Paths.Directories.Overrides.ToString()));
            return directories;
        }
    }
}
