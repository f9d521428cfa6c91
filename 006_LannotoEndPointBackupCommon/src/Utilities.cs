using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Lannoto.EndPointBackup.Contracts.Data.LocationManagement;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Masking;
using Lannoto.EndPointBackup.Contracts.Data.Overrides;
using Lannoto.WindowsAgent.Common;
using AgentUtilities = Lannoto.WindowsAgent.Common.Utilities;

namespace Lannoto.EndPointBackup.Common
{
    /// <summary>
    /// Host, file and masking helpers shared by the agent and the manager. Masking is the Windows
    /// agent's.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Name of the file in the overrides folder that holds "Name=Value" lines, one for each
        /// ConfigurationOverride property to replace.
        /// </summary>
        public const string ConfigurationOverrideFileName = "ConfigurationOverride.ini";

        /// <summary>
        /// Null when there is no override file. Unknown names and lines without '=' are skipped.
        /// </summary>
        public static ConfigurationOverride GetConfigurationOverride()
        {
            string path = Path.Combine(Paths.GetOverridesDir(), ConfigurationOverrideFileName);
            if (!File.Exists(path))
            {
                return null;
            }
            var configurationOverride = new ConfigurationOverride();
            foreach (string line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                PropertyInfo property = separator > 0 ? typeof(ConfigurationOverride).GetProperty(line.Substring(0, separator).Trim()) : null;
                if (property != null)
                {
                    string value = line.Substring(separator + 1).Trim();
                    property.SetValue(configurationOverride, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
                }
            }
            return configurationOverride;
        }

        /// <summary>
        /// False when the folder cannot be created.
        /// </summary>
        public static bool CreateDirectory(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error("Could not create directory " + path, ex);
                return false;
            }
        }

        /// <summary>
        /// Copies the files under source whose extension is listed, keeping the folder layout. A
        /// missing source copies nothing and succeeds; any failure gives false.
        /// </summary>
        public static bool CopyFolder(string source, string destination, IEnumerable<string> includedExtensions)
        {
            try
            {
                if (!Directory.Exists(source))
                {
                    return true;
                }
                var extensions = new HashSet<string>(includedExtensions, StringComparer.OrdinalIgnoreCase);
                foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).Where(f => extensions.Contains(Path.GetExtension(f))))
                {
                    string target = Path.Combine(destination, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error("Could not copy " + source + " to " + destination, ex);
                return false;
            }
        }

        public static void SaveTextFile(string text, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Zips the folder into "folder.zip" beside it.
        /// </summary>
        public static bool ZipFolder(string folderPath) => AgentUtilities.ZipFolder(folderPath, folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        /// <summary>
        /// Deletes the folder with all it holds (the Windows agent's delete), or, without
        /// deleteFolder, only what it holds. False on failure.
        /// </summary>
        public static bool DeleteFilesAndFolders(string directory, bool deleteFolder)
        {
            if (deleteFolder)
            {
                return AgentUtilities.DeleteFilesAndFolders(directory);
            }
            return new DirectoryInfo(directory).EnumerateFileSystemInfos().All(entry => entry is DirectoryInfo
                ? AgentUtilities.DeleteFilesAndFolders(entry.FullName)
                : AgentUtilities.DeleteFile(entry.FullName));
        }

        /// <summary>
        /// Seconds as "1h 02m 03s"; shorter spans leave out the leading zero parts.
        /// </summary>
        public static string GetReadableTimespan(int seconds)
        {
            var span = TimeSpan.FromSeconds(seconds);
            if (span.TotalHours >= 1)
            {
                return $"{(int)span.TotalHours}h {span.Minutes:00}m {span.Seconds:00}s";
            }
            return span.TotalMinutes >= 1 ? $"{span.Minutes}m {span.Seconds:00}s" : $"{span.Seconds}s";
        }

        public static string GetReadableSize(long bytes) => bytes.GetFormattedDiskSize();

        public static bool FileExists(string path) => File.Exists(path);

        public static string ReadFileContents(string path) => File.ReadAllText(path);

        public static bool DeleteFile(string path) => AgentUtilities.DeleteFile(path);

        public static void CopyFile(string source, string destination) => File.Copy(source, destination, true);

        /// <summary>
        /// The value of "AccountName=" in an Azure storage connection string; null without one.
        /// </summary>
        public static string GetAccountNameFromConnString(string connectionString)
        {
            return GetConnectionStringValue(connectionString, "AccountName");
        }

        /// <summary>
        /// The storage account of a connection string, or of a SAS connection string or SAS URL,
        /// whose account is the first label of the blob endpoint's host
        /// ("https://acct.blob.core.windows.net/...").
        /// </summary>
        public static string GetAccountNameFromSasOrConnString(string connectionOrSas, out bool isSas)
        {
            isSas = connectionOrSas != null && (connectionOrSas.IndexOf("SharedAccessSignature=", StringComparison.OrdinalIgnoreCase) >= 0 || connectionOrSas.IndexOf("sig=", StringComparison.OrdinalIgnoreCase) >= 0);
            string accountName = GetAccountNameFromConnString(connectionOrSas);
            if (accountName != null || connectionOrSas == null)
            {
                return accountName;
            }
            string endpoint = GetConnectionStringValue(connectionOrSas, "BlobEndpoint") ?? connectionOrSas;
            return Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out Uri uri) ? uri.Host.Split('.')[0] : null;
        }

        /// <summary>
        /// The "sig" parameter of a shared access signature, as written (still URL-encoded).
        /// </summary>
        public static string GetSignatureFromSharedAccessSignature(string sharedAccessSignature)
        {
            foreach (string parameter in (sharedAccessSignature ?? string.Empty).Split('?', '&', ';'))
            {
                if (parameter.StartsWith("sig=", StringComparison.OrdinalIgnoreCase))
                {
                    return parameter.Substring(4);
                }
            }
            return null;
        }

        static string GetConnectionStringValue(string connectionString, string name)
        {
            foreach (string part in (connectionString ?? string.Empty).Split(';'))
            {
                int separator = part.IndexOf('=');
                if (separator > 0 && part.Substring(0, separator).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return part.Substring(separator + 1).Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// The path without its root: "C:\\Users\\a" gives "Users\\a"; a relative path or null is
        /// returned as it is.
        /// </summary>
        public static string RemoveRootFromPath(string path)
        {
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path))
            {
                return path;
            }
            return path.Substring(Path.GetPathRoot(path).Length);
        }

        static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Windows' installation type: "Client", "Server" or "Server Core".
        /// </summary>
        static string InstallationType => (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType", "Client") ?? "Client";

        public static bool IsServerCore() => IsWindows && InstallationType == "Server Core";

        /// <summary>
        /// Windows 7 or later; other systems are the Mono hosts the product also runs on.
        /// </summary>
        public static bool IsClientOsSupported() => !IsWindows || Environment.OSVersion.Version >= new Version(6, 1);

        /// <summary>
        /// Windows Server 2008 R2 or later; other systems are the Mono hosts the product also runs on.
        /// </summary>
        public static bool IsServerOsSupported() => !IsWindows || (InstallationType != "Client" && Environment.OSVersion.Version >= new Version(6, 1));

        /// <summary>
        /// Outgoing HTTPS uses TLS 1.2 (besides what is already allowed).
        /// </summary>
        public static void EnforceTLS()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        public static int GetProcessId() => Process.GetCurrentProcess().Id;

        /// <summary>
        /// MD5 of the UTF-8 text, as lowercase hex.
        /// </summary>
        public static string GetMd5Hash(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Creates the current profile's folders.
        /// </summary>
        public static void CreateDirectories()
        {
            foreach (string folder in new[] { Paths.GetConfigDir(), Paths.GetLogDir(), Paths.GetLogArchiveDir(), Paths.GetOpControllersDir(), Paths.GetVssLogsDir(),
                Paths.GetOverridesDir(), Paths.GetErrorReporterDir(), Paths.GetInstallerDir(), Paths.GetResultStoreDir(), Paths.GetCloudSDKDir(), Paths.GetStoreServiceLogsDir() })
            {
                Directory.CreateDirectory(folder);
            }
        }

        /// <summary>
        /// Keeps the folder's inherited permissions as its own and stops inheriting (Windows ACLs).
        /// </summary>
        public static void DisablePermissionInheritance(string path)
        {
            DirectorySecurity security = Directory.GetAccessControl(path);
            security.SetAccessRuleProtection(true, true);
            Directory.SetAccessControl(path, security);
        }

        /// <summary>
        /// Takes every permission of the built-in Users group off the folder (Windows ACLs).
        /// </summary>
        public static void RemoveBuiltInUsersPermission(string path)
        {
            DirectorySecurity security = Directory.GetAccessControl(path);
            security.PurgeAccessRules(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null));
            Directory.SetAccessControl(path, security);
        }

        /// <summary>
        /// Whether the share can be reached with the credentials and written to. On Windows the
        /// share is connected with them first.
        /// </summary>
        public static BackupLocationAvailablityStatus CheckNetworkLocation(string uncPath, string domain, string username, string password)
        {
            if (IsWindows && !string.IsNullOrEmpty(username))
            {
                var resource = new NetResource { Type = 1, RemoteName = uncPath.TrimEnd('\\') };
                string user = string.IsNullOrEmpty(domain) ? username : domain + "\\" + username;
                int result = WNetAddConnection2(resource, password, user, 0);
                if (result == 1326 || result == 86)
                {
                    return BackupLocationAvailablityStatus.IncorrectCredentials;
                }
                if (result != 0 && result != 1219)
                {
                    return BackupLocationAvailablityStatus.NotConnected;
                }
            }
            if (!Directory.Exists(uncPath))
            {
                return BackupLocationAvailablityStatus.NotConnected;
            }
            string probe = Path.Combine(uncPath, "lannoto_write_check_" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return BackupLocationAvailablityStatus.Connected;
            }
            catch (Exception)
            {
                return BackupLocationAvailablityStatus.NoWriteAccess;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        /// <summary>
        /// A value from the program's App.config appSettings, as SetConfigValue saved it (Mono's
        /// ConfigurationManager.AppSettings keeps the values of the program's start: its
        /// RefreshSection does nothing); null when absent.
        /// </summary>
        public static string GetConfigValue(string key) => ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key]?.Value;

        /// <summary>
        /// Writes an appSettings value into the program's App.config. False when it cannot be saved.
        /// </summary>
        public static bool SetConfigValue(string key, string value)
        {
            try
            {
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                configuration.AppSettings.Settings.Remove(key);
                configuration.AppSettings.Settings.Add(key, value);
                configuration.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error("Could not save setting " + key, ex);
                return false;
            }
        }

        public static string MaskFilePaths(string path) => AgentUtilities.MaskFilePaths(path);

        public static string GetOsVersion() => Environment.OSVersion.VersionString;

        public static string GetSystemVersion() => Environment.OSVersion.Version.ToString();

        public static string GetSystemLanguage() => CultureInfo.InstalledUICulture.Name;

        public static string GetMachineName() => Environment.MachineName;

        public static string GetServiceName() => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name;

        /// <summary>
        /// The override's ProductVersion when one is set, else the program's version.
        /// </summary>
        public static string GetServiceVersion()
        {
            string overrideVersion = GetConfigurationOverride()?.ProductVersion;
            return !string.IsNullOrEmpty(overrideVersion) ? overrideVersion : (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
        }

        public static string GetDotNetFrameworkVersion() => Environment.Version.ToString();

        /// <summary>
        /// IPv4 address of each working network interface, with that interface's MAC address.
        /// </summary>
        public static Dictionary<string, string> GetIpMacAddresses()
        {
            var addresses = new Dictionary<string, string>();
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
            {
                string mac = networkInterface.GetPhysicalAddress().ToString();
                foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    addresses[address.Address.ToString()] = mac;
                }
            }
            return addresses;
        }

        /// <summary>
        /// 24 random bytes as Base64 (32 characters).
        /// </summary>
        public static string GenerateSecurePassword() => MaskingHelper.GenerateSecurePassword(24);


        public static string MaskFirstLastCharacters(string word) => AgentUtilities.MaskFirstLastCharacters(word);

        public static string MaskIPAddress(string ipAddress) => AgentUtilities.MaskIPAddress(ipAddress);

        public static string MaskEveryTwoCharacters(string plainString) => AgentUtilities.MaskEveryTwoCharacters(plainString);

        public static string MaskExceptFirstCharacters(string plainString, int numberOfFirstCharacters = 0, bool returnMaskedCharacters = true) =>
            AgentUtilities.MaskExceptFirstCharacters(plainString, numberOfFirstCharacters, returnMaskedCharacters);

        /// <summary>
        /// The licence text inside a signed licence key. The licence authority's key format and
        /// verification key are not part of this build, so no key verifies: always null, and
        /// every licence is refused.
        /// </summary>
        public static string DecryptKeyToString(string signedLicenseKey)
        {
            return null;
        }
    }
}
