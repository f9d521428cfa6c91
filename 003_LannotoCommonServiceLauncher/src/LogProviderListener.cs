/*
 * Adapts System.Diagnostics tracing to an ILogProvider, forwarding every traced message to its
 * Trace method.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System.Diagnostics;

namespace Lannoto.Common.ServiceLauncher
{
    internal class LogProviderListener : TraceListener
    {
        private readonly ILogProvider logProvider;

        public LogProviderListener(ILogProvider logProvider)
        {
            this.logProvider = logProvider;
        }

        public override void Write(string message)
        {
            logProvider.Trace("", message);
        }

        /// <summary>
        /// Uses the same Trace call as Write, so WriteLine adds no line break of its own.
        /// </summary>
        public override void WriteLine(string message)
        {
            logProvider.Trace("", message);
        }
    }
}
