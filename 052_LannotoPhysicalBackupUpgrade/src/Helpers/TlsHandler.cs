/*
 * Widens the TLS protocol versions ServicePointManager allows for later web requests, logging each
 * outcome instead of throwing.
 */
using System;
using System.Net;
using System.Reflection;

namespace Lannoto.PhysicalBackup.Upgrade.Helpers
{
    public static class TlsHandler
    {
        public static void EnableTlsSettings()
        {
            var tls11 = SecurityProtocolType.Tls11;
            var tls12 = SecurityProtocolType.Tls12;
            // Casting the number compiles even where the enum has no TLS 1.3 member. The IsDefined
            // check below decides whether it is used.
            var tls13 = (SecurityProtocolType)12288; //3072  << 2 = 12288, just shift it by 2 since the value is 3, which represents a bit mask
            
            // Enum.IsDefined checks that the running framework knows these members before
            // assigning. The assignment replaces the current setting with TLS 1.0, 1.1 and 1.2.
            if (Enum.IsDefined(typeof(SecurityProtocolType), tls11) && Enum.IsDefined(typeof(SecurityProtocolType), tls12))
            {
                Logger.Info(Environment.NewLine + "Enabling TLS 1.0, 1.1 and 1.2");
                try
                {
                    ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls |
                        tls12 |
                        tls11;

                    Logger.Info(Environment.NewLine + "TLS 1.1, 1.0 and 1.2 enabled");
                }
                catch(Exception ex)
                {
                    Logger.Info(Environment.NewLine + string.Format("Failed to enable TLS 1.0, 1.1, 1.2 with exception: {0}", ex));
                }
            }
            else
            {
                Logger.Info(Environment.NewLine + "TLS 1.1, 1.2 not supported");
            }

            // TLS 1.3 is OR-ed into the current setting, so it adds to the versions set above. It
            // is only attempted when the framework defines the value.
            if (Enum.IsDefined(typeof(SecurityProtocolType), tls13))
            {
                try
                {
                    ServicePointManager.SecurityProtocol |= tls13;
                    Logger.Info(Environment.NewLine + "TLS 1.3 enabled");
                }
                catch (Exception ex)
                {
                    Logger.Info(Environment.NewLine + string.Format("Failed to enable TLS 1.3 with exception: {0}", ex));
                }
            }
            else
            {
                Logger.Info(Environment.NewLine + "TLS 1.3 not supported");
            }
        }
    }
}
