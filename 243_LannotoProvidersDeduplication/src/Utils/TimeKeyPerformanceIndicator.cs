using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Lannoto.Providers.Deduplication.Utils
{
    /// <summary>
    /// A labelled stopwatch: Start and Stop measure a stage, or CustomDuration gives the duration
    /// directly. With TotalDuration set, the stage is also shown as a share of the whole run.
    /// </summary>
    public class TimeKeyPerformanceIndicator : KeyPerformanceIndicator
    {
        private readonly Stopwatch stopwatch = new Stopwatch();

        /// <summary>
        /// startImmediately starts the stopwatch at once, so only Stop needs calling.
        /// </summary>
        public TimeKeyPerformanceIndicator(string label, bool startImmediately = false)
            : base(label)
        {
            if (startImmediately)
            {
                Start();
            }
        }

        /// <summary>
        /// When set, it is reported instead of the measured time.
        /// </summary>
        public TimeSpan? CustomDuration { get; set; }

        /// <summary>
        /// The whole run's duration, against which this stage's share is shown; zero shows none.
        /// </summary>
        public TimeSpan TotalDuration { get; set; }

        public TimeSpan Elapsed => CustomDuration ?? stopwatch.Elapsed;

        public void Start()
        {
            stopwatch.Start();
        }

        public void Stop()
        {
            stopwatch.Stop();
        }

        public override void RenderTo(IndentedTextWriter writer)
        {
            var elapsed = Elapsed;
            if (TotalDuration > TimeSpan.Zero)
            {
                writer.WriteLine("{0}: {1} ({2:0.0}%)", KpiLabel, elapsed, 100.0 * elapsed.Ticks / TotalDuration.Ticks);
            }
            else
            {
                writer.WriteLine("{0}: {1}", KpiLabel, elapsed);
            }
        }
    }
}
