/*
 * Turns on TLS protocol versions process-wide through ServicePointManager.SecurityProtocol, in two
 * independent steps: first it sets TLS 1.0, 1.1 and 1.2 together, then it adds TLS 1.3 on top.
 * Each step runs only when the running framework's SecurityProtocolType defines the needed values.
 * Any exception from a step is logged at trace level and swallowed, so a failing setter does not
 * stop the method.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Reflection;
using System.Net;

namespace Lannoto.Base.Security
{
    public static class Tls13
    {
        /// <summary>
        /// Enable TLS 1.0, 1.1, 1.2 and 1.3
        /// </summary>
        public static void EnableTls13(ILogProvider logProvider)
        {
            // These enum values are fixed into the compiled code, so Enum.IsDefined below checks
            // whether the runtime's own enum actually knows them.
            SecurityProtocolType tls11 = SecurityProtocolType.Tls11;
            SecurityProtocolType tls12 = SecurityProtocolType.Tls12;
            SecurityProtocolType tls13 = SecurityProtocolType.Tls13;
            if (Enum.IsDefined(typeof(SecurityProtocolType), tls11) && Enum.IsDefined(typeof(SecurityProtocolType), tls12))
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(Tls13).ToString(), MethodBase.GetCurrentMethod().Name), "Enabling TLS 1.0, 1.1 and 1.2");
                try
                {
                    // Plain assignment replaces whatever protocols were set before with exactly
                    // these three.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | tls12 | tls11;
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(Tls13).ToString(), MethodBase.GetCurrentMethod().Name), "TLS 1.1, 1.0 and 1.2 enabled");
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(Tls13).ToString(), MethodBase.GetCurrentMethod().Name), string.Format("Failed to enable TLS 1.0, 1.1, 1.2 with exception: {0}", ex));
                }
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(Tls13).ToString(), MethodBase.GetCurrentMethod().Name), "TLS 1.1, 1.2 not supported");
            }

            if (Enum.IsDefined(typeof(SecurityProtocolType), tls13))
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(Tls13).ToString(), MethodBase.GetCurrentMethod().Name), "Enabling TLS 1.3");
                try
                {
                    // The OR keeps the flags from the first step; if that step was skipped or
                    // failed, TLS 1.3 is added to the earlier setting instead.
                    ServicePointManager.SecurityProtocol |= tls13;
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(Tls13).ToString(), MethodBase.GetCurrentMethod().Name), "TLS 1.3 enabled");
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(Tls13).ToString(), MethodBase.GetCurrentMethod().Name), string.Format("Failed to enable TLS 1.3 with exception: {0}", ex));
                }
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(Tls13).ToString(), MethodBase.GetCurrentMethod().Name), "TLS 1.3 not supported");
            }
        }
    }
}
