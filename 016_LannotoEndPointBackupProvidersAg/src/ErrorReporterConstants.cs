/*
 * Builds the folder layout of one error report: each path sits under
 * ErrorReporterProvider.Directory joined with ErrorReporterProvider.FolderName. Both are static
 * fields that the provider sets at the start of each report run. These methods must therefore be
 * called only after they are set, and the results change from one run to the next.
 */
using System.Collections.Generic;
using System.IO;
using Lannoto.EndPointBackup.Common;

namespace Lannoto.EndPointBackup.Providers.Agent.ErrorReporter
{
    public static class ErrorReporterConstants
    {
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
            return Path.Combine(ErrorReporterProvider.Directory, ErrorReporterProvider.FolderName,
                "Windows Events");
        }

        /// <summary>
        /// Maps each agent source directory to its copy target inside the "Install Info" folder.
        /// For example, the store service's Logs folder goes to Install Info/Store_Logs/Logs. A
        /// dictionary initializer throws ArgumentException if two Paths getters return the same
        /// source path.
        /// </summary>
        public static Dictionary<string, string> GetInstallInfoSourceDestinationDirectories()
        {
            var errorFileDirectoryInstallInfo = GetErrorReportFileDirectoryInstallInfo();
            return new Dictionary<string, string>
            {
                {
                    Path.Combine(Paths.GetStoreServiceDir(), "Logs"),
                    Path.Combine(errorFileDirectoryInstallInfo, Paths.Directories.Store_Logs.ToString(), "Logs")
                },
                {
                    Paths.GetResultStoreDir(), Path.Combine(errorFileDirectoryInstallInfo,
                        Paths.Directories.ErrorReporter.ToString())
                },
                {
                    Paths.GetInstallerDir(), Path.Combine(errorFileDirectoryInstallInfo,
                        Paths.Directories.Installer.ToString())
                },
                {
                    Paths.GetLogDir(),
                    Path.Combine(errorFileDirectoryInstallInfo, Paths.Directories.Logs.ToString())
                },
                {
                    Paths.GetOverridesDir(), Path.Combine(errorFileDirectoryInstallInfo,
                        Paths.Directories.Overrides.ToString())
                }
            };
        }
    }
}
