/*
 * Classifies the host's operating system into a HostOperatingSystemType from the values
 * EnvironmentInfo reports, and adds Version extension checks for minimum releases.
 * GetHostOperatingSystemType sorts out client systems first, then looks up the server build number
 * in a fixed table, so an unknown build falls through to UnsupportedWindowsServer. The table entry
 * for build 16299 also maps to UnsupportedWindowsServer; finding it only adds a second, named
 * trace line.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.AltEnvironment;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Version = Lannoto.Common.Utils.AltEnvironment.Version;

namespace Lannoto.Providers.HostManagement.Helpers
{
    public static class OsEnvironmentHelper
    {
        /// <summary>
        /// Maps the OS build number to a display name and type; any build not listed is reported as
        /// UnsupportedWindowsServer.
        /// </summary>
        private static readonly Dictionary<int, (string, HostOperatingSystemType)> SupportedBuildVersionList
            = new Dictionary<int, (string, HostOperatingSystemType)>
                  {
                      { 7601, ("Windows Server 2008 R2", HostOperatingSystemType.WindowsServer2008R2) },
                      { 9200, ("Windows Server 2012", HostOperatingSystemType.WindowsServer2012) },
                      { 9600, ("Windows Server 2012 R2", HostOperatingSystemType.WindowsServer2012R2) },
                      { 14393, ("Windows Server 2016", HostOperatingSystemType.WindowsServer2016) },
                      { 16299, ("Windows Server 1709", HostOperatingSystemType.UnsupportedWindowsServer) }
                  };

        public static HostOperatingSystemType GetHostOperatingSystemType()
        {
            var isServer = EnvironmentInfo.IsServer;
            var buildVersion = EnvironmentInfo.BuildNumber;
            // Logs the raw environment values before any decision, so every call leaves one trace
            // entry, even for clients and unknown builds.
            Tracer.Info($"Build version: {buildVersion} Product Name: {EnvironmentInfo.ProductName} Installation Type: {EnvironmentInfo.InstallationType}",
                        typeof(OsEnvironmentHelper),
                        nameof(GetHostOperatingSystemType));

            // A client OS is reported as WindowsClient whatever its build number.
            if (!isServer)
            {
                return HostOperatingSystemType.WindowsClient;
            }

            // Example: a server on build 14393 finds its entry and returns WindowsServer2016; a
            // server on build 17763 has no entry and returns here without the second trace line.
            if (!SupportedBuildVersionList.TryGetValue(buildVersion, out var hostOperatingSystemInfo))
            {
                return HostOperatingSystemType.UnsupportedWindowsServer;
            }

            Tracer.Info($"Build version: {buildVersion} Product Name: {hostOperatingSystemInfo.Item1} Installation Type: {EnvironmentInfo.InstallationType} {nameof(HostOperatingSystemType)}: {hostOperatingSystemInfo.Item2}", typeof(OsEnvironmentHelper), nameof(GetHostOperatingSystemType));

            return hostOperatingSystemInfo.Item2;
        }

        public static bool IsWindows2012OrAbove(this Version version)
        {
            // True when Major is at least 6 and Minor at least 2, or when Major is 10 or more: 6.2
            // and 6.3 give true, 6.1 gives false, 10.0 gives true.
            return (version.Major >= 6 && version.Minor >= 2) || version.Major >= 10;
        }

        public static bool IsWindows2012R2OrAbove(this Version version)
        {
            // Same rule with Minor at least 3: 6.2 gives false, while 6.3 and 10.0 give true.
            return (version.Major >= 6 && version.Minor >= 3) || version.Major >= 10;
        }
    }
}
