/*
 * Static, lazily cached facts about the running Windows installation, each read once from the
 * CurrentVersion registry key through RegistryHelper. A null backing field means the value has not
 * been read yet. After the first access, the stored value is returned without querying the
 * registry again. IsServer is derived from InstallationType, and BuildNumber comes from the shared
 * Version instance.
 */
using Lannoto.Common.Utils.AltEnvironment;
using System;

namespace Lannoto.Common.Utils.AltEnvironment
{
    public class EnvironmentInfo
    {
        private static Version _version;
        private static string _productName;
        private static bool? _isServer;
        private static string _installationType;

        public static Version Version
        {
            get {
                if (_version == null)
                {
                    _version = new Version();
                }
                return _version;
            }
        }
        /// <summary>
        /// Convert.ToInt32 parses the Build string, so a non-numeric build throws FormatException
        /// here.
        /// </summary>
        public static int BuildNumber { get { return Convert.ToInt32(Version.Build); } }
        public static string ProductName {
            get {
                if (_productName == null)
                {
                    _productName = RegistryHelper.GetRegistryCurrentVersion<string>("ProductName");
                }
                return _productName;
            }
        }
        public static bool IsServer {
            get {
                if (!_isServer.HasValue)
                {
                    // String.Contains is ordinal and case-sensitive, so only an exact "Server"
                    // substring yields true.
                    _isServer = InstallationType.Contains("Server");
                }
                return _isServer.Value;
            }
        }

        public static string InstallationType
        {
            get
            {
                if (_installationType == null)
                {
                    _installationType = RegistryHelper.GetRegistryCurrentVersion<string>("InstallationType");
                }
                return _installationType;
            }
        }
    }
}
