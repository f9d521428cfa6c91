/*
 * Wraps a label and numeric progress so callers only set a number and get it reported through an
 * optional trace source. The constructor creates the progress value first, then a timed tracker
 * around it with a report interval. Every set of CurrentProgress stores the number and asks the
 * tracker to report it. StopProgress marks the value complete, reports once more and returns
 * elapsed time from the tracker's recorded times.
 */
using System;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Common.Utils.Progressing
{
    public sealed class ProgressTracer
    {
        private readonly TimedProgressTracker<string> _smartTracker;

        private ActivityProgress<string> _activityProgress;

        public ProgressTracer(
            string label,
            double maxProgress,
            TimeSpan traceInterval,
            ITraceSource tracer = null,
            double previousProgress = 0,
            TimeSpan? previousDuration = null,
            Formats quantityFormat = Formats.Quantity)
        {
            var progressTracer = new ActivityProgressTracer<string>(quantityFormat, null, tracer);
            _activityProgress = ActivityProgress.Create(label, previousProgress, maxProgress);
            // A previousDuration of 10 minutes gives the tracker a start time 10 minutes before
            // now; null passes no start time.
            _smartTracker = new TimedProgressTracker<string>(
                _activityProgress,
                progressTracer,
                previousDuration is null ? null as DateTime? : DateTime.UtcNow - previousDuration.Value)
            { ReportInterval = traceInterval };
            // Assigning through the property also sends an initial report with previousProgress.
            CurrentProgress = previousProgress;
        }

        /// <summary>
        /// Uses a one-minute report interval.
        /// </summary>
        public ProgressTracer(
            string label,
            double maxProgress,
            ITraceSource tracer = null,
            double previousProgress = 0,
            TimeSpan? previousDuration = null,
            Formats quantityFormat = Formats.Quantity)
            : this(
                  label,
                  maxProgress,
                  TimeSpan.FromMinutes(1.0),
                  tracer,
                  previousProgress,
                  previousDuration,
                  quantityFormat)
        {
        }

        public double CurrentProgress
        {
            get => _activityProgress.Current;
            set
            {
                _activityProgress.Current = value;
                _smartTracker.Report(_activityProgress);
            }
        }

        /// <returns>The actual time it took to complete the progress</returns>
        public TimeSpan StopProgress()
        {
            _activityProgress.Complete();
            _smartTracker?.Report(_activityProgress);
            // Elapsed time is the tracker's EndTime minus StartTime.
            return _smartTracker.TimedProgress.EndTime - _smartTracker.TimedProgress.StartTime;
        }
    }
}
