/*
 * Sets the process-wide ServicePointManager protocols in two steps, replacing them with TLS 1.0,
 * 1.1 and 1.2 and then adding TLS 1.3, and logs each outcome. Failures are logged, not thrown.
 */
using System;
using System.Net;

namespace Lannoto.Installers.Upgrade.Helpers
{
    public static class TlsHandler
    {
        public static void EnableTlsSettings()
        {
            const SecurityProtocolType Tls11 = SecurityProtocolType.Tls11;
            const SecurityProtocolType Tls12 = SecurityProtocolType.Tls12;
            const SecurityProtocolType Tls13 = SecurityProtocolType.Tls13;

            // Runs only when both 1.1 and 1.2 are named members of the enum at run time; otherwise
            // the existing setting is kept.
            if (Enum.IsDefined(typeof(SecurityProtocolType), Tls11) && Enum.IsDefined(typeof(SecurityProtocolType), Tls12))
            {
                Logger.Log(Environment.NewLine + "Enabling TLS 1.0, 1.1 and 1.2");

                try
                {
                    // Plain assignment discards any protocols set earlier, such as SystemDefault,
                    // leaving exactly these three.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | Tls12 | Tls11;

                    Logger.Log(Environment.NewLine + "TLS 1.1, 1.0 and 1.2 enabled");
                }
                catch (Exception ex)
                {
                    Logger.Log(Environment.NewLine + string.Format("Failed to enable TLS 1.0, 1.1, 1.2 with exception: {0}", ex));
                }
            }
            else
            {
                Logger.Log(Environment.NewLine + "TLS 1.1, 1.2 not supported");
            }

            if (Enum.IsDefined(typeof(SecurityProtocolType), Tls13))
            {
                try
                {
                    // OR adds TLS 1.3 to the set chosen above instead of replacing it; if that
                    // step was skipped or failed, 1.3 joins the prior setting.
                    ServicePointManager.SecurityProtocol |= Tls13;

                    Logger.Log(Environment.NewLine + "TLS 1.3 enabled");
                }
                catch (Exception ex)
                {
                    Logger.Log(Environment.NewLine + string.Format("Failed to enable TLS 1.3 with exception: {0}", ex));
                }
            }
            else
            {
                Logger.Log(Environment.NewLine + string.Format("TLS 1.3 not supported"));
            }
        }
    }
}
