/*
 * Sets the process-wide ServicePointManager protocol set to TLS 1.0, 1.1 and 1.2 when the runtime
 * defines 1.1 and 1.2, tracing each outcome.
 */
using System;
using System.Net;
using Lannoto.Contracts.Interfaces.Logging;
using System.Reflection;

namespace Lannoto.Base.Security
{
    public static class Tls12
    {
        public static void EnableTls12(ILogProvider logProvider)
        {
            var tls11 = SecurityProtocolType.Tls11;
            var tls12 = SecurityProtocolType.Tls12;

            // If either value is undefined, the protocol setting is left untouched.
            if(Enum.IsDefined(typeof(SecurityProtocolType), tls11) && 
                Enum.IsDefined(typeof(SecurityProtocolType), tls12))
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(Tls12).ToString(), MethodBase.GetCurrentMethod().Name), "Enabling TLS 1.0, 1.1 and 1.2");

                try
                {
                    // This replaces the whole flag set, so any other previously enabled protocol
                    // is dropped.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | tls12 | tls11;
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(Tls12).ToString(), MethodBase.GetCurrentMethod().Name), "TLS 1.1, 1.0 and 1.2 enabled");
                }
                catch(Exception e)
                {
                    // Failures are only traced, not rethrown, so callers cannot tell whether the
                    // setting took effect.
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(Tls12).ToString(), MethodBase.GetCurrentMethod().Name), "Failed to enable TLS 1.0, 1.1 and 1.2", e);
                }
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(Tls12).ToString(), MethodBase.GetCurrentMethod().Name), "TLS 1.1 and 1.2 not supported");
            }
        }
    }
}
