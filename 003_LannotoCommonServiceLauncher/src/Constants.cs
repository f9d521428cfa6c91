/*
 * Holds the default service name and description used when installing or uninstalling the service.
 */
namespace Lannoto.Common.ServiceLauncher
{
    public static class Constants
    {
        public static string ServiceName = "Lannoto Sevice Host";
        public static string ServiceDescription = "Instruction Processor for Lannoto Service Host Plugins";
    }
}
