/*
 * Mutable static interval values read by the provider; ApiClientProviderMainTimer is a short, so
 * it cannot exceed 32767.
 */
namespace Lannoto.Providers.OffsiteServer.CmcLink
{
    public class Settings
    {
        public static short ApiClientProviderMainTimer = 30000;
        public static int AosCmcProviderSocketReconnectionTimer = 300000;
        public static int CmcSyncConfigTimer = 21600000;
        public static int ApiClientProviderMainTimerLong = 600000;
    }
}
