/*
 * Runs a connection action and retries it only when it fails with an AuthenticationException
 * carrying one specific message, waiting between tries until the configured deadline expires.
 * Every other exception is traced and rethrown at once.
 */
using System;
using System.Reflection;
using System.Security.Authentication;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.OffsiteServer.Client.ProxyHelpers
{
    public class ProxyClientRetry
    {
        private TimeSpan retryDelay;
        private Deadline deadline;
        private ILogProvider logProvider;

        public ProxyClientRetry(ProxyClientConfig proxyClientConfig, ILogProvider logProvider)
        {
            this.retryDelay = proxyClientConfig.RetryDelay;
            this.deadline = proxyClientConfig.Deadline;
            this.logProvider = logProvider;
        }

        /// <summary>
        /// Wraps a void action for the generic overload by returning null, so both overloads share
        /// the same retry loop.
        /// </summary>
        public void Execute(Action action)
        {
            Execute<object>(() =>
            {
                action();
                return null;
            });
        }

        public T Execute<T>(Func<T> action)
        {
            // tries only numbers the retries in the trace messages. The loop has no count limit
            // and ends only by a return or a throw.
            int tries = 0;

            do
            {
                try
                {
                    return action();
                }
                catch (AuthenticationException ex)
                {
                    if (ex.Message == "ALTERR_AGENTPROXY_001" && !this.deadline.Expired)
                    {
                        tries++;
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Retry {tries} to authenticate again in " + retryDelay.FormatTimeSpanAsHumanReadable(), ex);
                        // Waits through the deadline helper before looping back to call the action
                        // again.
                        deadline.SleepAtMost(this.retryDelay);
                        continue;
                    }
                    else
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to authenticate for " + (DateTime.UtcNow.Subtract(deadline.Value.UtcDateTime)).FormatTimeSpanAsHumanReadable(), ex);
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to open connection: ", ex);
                    throw;
                }
            }
            while (true);
        }
    }
}
