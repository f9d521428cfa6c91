using System;
using System.IO;

namespace Lannoto.Providers.Config.Helpers
{
    /// <summary>
    /// Where the file based settings live: one JSON file each, in the shared Lannoto folder under
    /// the machine's common application data, which is created when first asked for.
    /// </summary>
    public static class FileSystem
    {
        public static string GetLicenseDetailsLocation()
        {
            return GetSettingsFile("LicenseDetails.json");
        }

        public static string GetAppSavedSettingsLocation()
        {
            return GetSettingsFile("AppSavedSettings.json");
        }

        public static string GetProtectedSavedSettignsLocation()
        {
            return GetSettingsFile("ProtectedSavedSettings.json");
        }

        private static string GetSettingsFile(string fileName)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lannoto");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }
    }
}
