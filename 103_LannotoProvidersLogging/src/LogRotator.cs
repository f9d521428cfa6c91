/*
 * Runs log rotation on an Rx timer whose first tick fires 20 minutes after Start and then every 20
 * minutes. Start only creates a timer when none exists, and Stop disposes it and clears the field
 * so Start can create a new one. ProcessLogs skips a tick while the previous rotation is still
 * running.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Reactive.Linq;

namespace Lannoto.Providers.Logging
{
    public class LogRotator : ILogRotator
	{
        private readonly ILogProvider logProvider;
        private readonly ILogRotationProvider logRotationProvider;
        private bool logRotationInProgress = false;
        private IDisposable timer;

        public LogRotator(ILogProvider logProvider, ILogRotationProvider logRotationProvider)
        {
            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }
            if (logRotationProvider == null)
            {
                throw new ArgumentNullException(nameof(logRotationProvider));
            }

            this.logProvider = logProvider;
            this.logRotationProvider = logRotationProvider;
        }

        public void Start()
        {
            if (timer == null)
            {
                // Each tick's count argument goes to ProcessLogs, which ignores it.
                timer = Observable.Timer(TimeSpan.FromMinutes(20), TimeSpan.FromMinutes(20)).Subscribe(ProcessLogs);
            }
            Tracer.Debug("Started Log Rotator", this, "Start");
        }

        public void Stop()
        {
            Tracer.Debug("Stopped Log Rotator", this, "Stop");
            timer?.Dispose();
            timer = null;
        }

        private void ProcessLogs(long count)
        {
            // A plain flag set on this path that blocks overlapping ticks; it is reset after
            // RotateLogs returns.
            if (logRotationInProgress)
                return;

            logRotationInProgress = true;
            logRotationProvider.RotateLogs();
            logRotationInProgress = false;
        }
    }
}
