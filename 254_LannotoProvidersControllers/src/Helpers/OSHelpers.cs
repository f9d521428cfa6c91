/*
 * Extension that returns true only for the WindowsServer2016 and WindowsServer2019 values and
 * false for every other value.
 */
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Providers.Controllers.Helpers
{
    public static class OSHelpers
    {
        public static bool IsWindowsServer2016OrLater(this HostOperatingSystemType osType)
        {
            return osType == HostOperatingSystemType.WindowsServer2016 ||
                osType == HostOperatingSystemType.WindowsServer2019;
        }
    }
}
