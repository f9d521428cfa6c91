/*
 * Accumulates elapsed time in TimeSpan ticks over many timed sections. Each section starts a
 * Stopwatch and adds its elapsed ticks to Value once, when disposed. Time between Pause and Resume
 * is left out.
 */
using System;
using System.Diagnostics;

namespace Lannoto.Store.Tubes
{
    public class TelemetryTimer
    {
        public long Value { get; private set; }

        public interface ITimedSection : IDisposable
        {
            void Pause();
            void Resume();
        }

        public ITimedSection StartTimedSection()
        {
            return new TimedSection(this);
        }

        /// <summary>
        /// Handed out as ITimedSection, so the struct lives boxed and its disposed flag persists
        /// across calls, keeping a second Dispose from adding again.
        /// </summary>
        struct TimedSection : ITimedSection
        {
            readonly Stopwatch stopwatch;
            readonly TelemetryTimer telemetry;

            bool disposed;

            public TimedSection(TelemetryTimer telemetry)
            {
                disposed = false;
                this.telemetry = telemetry;
                stopwatch = Stopwatch.StartNew();
            }

            public void Dispose()
            {
                var elapsed = stopwatch.Elapsed;
                if (!disposed)
                {
                    disposed = true;
                    telemetry.Value += elapsed.Ticks;
                }
            }

            public void Pause()
            {
                stopwatch.Stop();
            }

            public void Resume()
            {
                stopwatch.Start();
            }
        }
    }
}
