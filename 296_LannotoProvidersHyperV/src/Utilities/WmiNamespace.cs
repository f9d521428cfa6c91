using Lannoto.Common.Utils.AltEnvironment;
using Lannoto.Providers.HostManagement.Helpers;

namespace Lannoto.Providers.HyperV.Utilities
{
    /// <summary>
    /// Picks the Hyper-V WMI namespace of this host: root\virtualization\v2 from Windows Server
    /// 2012 on, root\virtualization before it.
    /// </summary>
    public static class WmiNamespace
    {
        public const string VirtualizationV1 = @"root\virtualization";
        public const string VirtualizationV2 = @"root\virtualization\v2";

        public static string GetVirtualizationNamespace()
        {
            return EnvironmentInfo.Version.IsWindows2012OrAbove() ? VirtualizationV2 : VirtualizationV1;
        }
    }
}
