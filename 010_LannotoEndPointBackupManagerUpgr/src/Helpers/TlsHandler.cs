/*
 * Enables TLS 1.0–1.2 and then TLS 1.3 for outbound connections process-wide through
 * ServicePointManager, but only where the running framework's SecurityProtocolType defines those
 * values. Each step is checked with Enum.IsDefined first, and any failure is only logged, never
 * thrown.
 */
namespace Lannoto.EndPointBackup.Manager.Upgrade.Helpers
{
    using System;
    using System.Net;

    public static class TlsHandler
    {
        public static void EnableTlsSettings()
        {
            SecurityProtocolType tls11 = SecurityProtocolType.Tls11;
            SecurityProtocolType tls12 = SecurityProtocolType.Tls12;
            // Cast from a raw number rather than a named member so it compiles where the enum
            // lacks one; IsDefined below decides at run time whether it is usable.
            SecurityProtocolType tls13 = (SecurityProtocolType)0x3000;

            if (Enum.IsDefined(typeof(SecurityProtocolType), tls11) && Enum.IsDefined(typeof(SecurityProtocolType), tls12))
            {
                Logger.Info(Environment.NewLine + "Enabling TLS 1.0, 1.1 and 1.2");
                try
                {
                    // Assigns rather than adds, so any protocols set earlier in the process are
                    // replaced by these three.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | tls12 | tls11;
                    Logger.Info(Environment.NewLine + "TLS 1.1, 1.0 and 1.2 enabled");
                }
                catch (Exception exception)
                {
                    Logger.Info(Environment.NewLine + $"Failed to enable TLS 1.0, 1.1, 1.2 with exception: {exception}");
                }
            }
            else
            {
                Logger.Info(Environment.NewLine + "TLS 1.1, 1.2 not supported");
            }

            if(Enum.IsDefined(typeof(SecurityProtocolType), tls13))
            {
                try
                {
                    // ORs onto the current value, keeping what the first block set, or the earlier
                    // setting if that block was skipped or failed.
                    ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | tls13;
                    Logger.Info(Environment.NewLine + "TLS 1.3 enabled");
                }
                catch (Exception exception)
                {
                    Logger.Info(Environment.NewLine + $"Failed to enable TLS 1.3 with exception: {exception}");
                }
            }
            else
            {
                Logger.Info(Environment.NewLine + "TLS 1.3 not supported");
            }
        }
    }
}
