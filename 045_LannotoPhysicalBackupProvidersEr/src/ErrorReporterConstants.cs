/*
 * Builds the folder paths of an error report under ErrorReporterProvider's directory and folder
 * name, and maps product data directories to matching copies inside the install-info folder. Paths
 * are computed on each call, so they follow the provider's current values.
 */
using Lannoto.PhysicalBackup.Common;
using System.Collections.Generic;
using System.IO;

namespace Lannoto.PhysicalBackup.Providers.ErrorReporter
{
    public static class ErrorReporterConstants
    {
        public static string GetErrorReportFileDirectoryInstallInfo()
        {
            return Path.Combine(ErrorReporterProvider.Directory, ErrorReporterProvider.FolderName, "Install Info");

        }

        public static string GetErrorReportFileDirectoryWindowsEvent()
        {
            return Path.Combine(ErrorReporterProvider.Directory, ErrorReporterProvider.FolderName, "Windows Events");
        }

        public static string GetErrorReportFileDirectoryMsInfo()
        {
            return Path.Combine(ErrorReporterProvider.Directory, ErrorReporterProvider.FolderName, "MSInfo");
        }

        /// <summary>
        /// Each destination repeats its source's subfolder name under Install Info, so
        /// StoreService/Logs under the base directory maps to Install Info/StoreService/Logs.
        /// </summary>
        public static Dictionary<string, string> GetInstallInfoSourceDestinationDirectories()
        {
            string folder = GetErrorReportFileDirectoryInstallInfo();
            // Keys are source directories; two sources resolving to the same path would make this
            // initializer throw on the duplicate key.
            return new Dictionary<string, string> {
                { Paths.GetLogDir(), Path.Combine(folder, Paths.Directories.Log.ToString()) },
                { Paths.GetConfigDir(), Path.Combine(folder, Paths.Directories.Config.ToString()) },
                { Path.Combine(Paths.GetBaseDir(), "StoreService", "Logs"), Path.Combine(folder, "StoreService", "Logs") },
                { Path.Combine(Paths.GetBaseDir(), "Store", "Verification"), Path.Combine(folder, "Store", "Verification") },
                { Paths.GetResultStoreDir(), Path.Combine(folder, Paths.Directories.ResultStore.ToString()) }
            };
        }
    }
}
