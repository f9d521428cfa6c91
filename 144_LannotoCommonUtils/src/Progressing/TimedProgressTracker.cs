using System;
using System.Collections.Generic;
using Lannoto.Common.Core;

namespace Lannoto.Common.Utils.Progressing
{
    /// <summary>
    /// Progress reporting class that measures the elapsed time.
    /// </summary>
    public class TimedProgressTracker<TActivity> : IProgress<ActivityProgress<TActivity>>
    {
        /// <summary>
        /// Optional interval between progress reports to forward.
        /// </summary>
        public TimeSpan ReportInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Slave processor that gets the progress data, with associated start and end times.
        /// </summary>
        public readonly IProgress<TimedProgress<TActivity>> ProgressListener;

        /// <summary>
        /// Optional comparer for activity names, if need be for something more than equality.
        /// </summary>
        public readonly IEqualityComparer<TActivity> ActivityEqualityComparer;

        /// <summary>
        /// Latest progress information saved, with process start and end times.
        /// </summary>
        private TimedProgress<TActivity> _timedProgress;

        /// <summary>
        /// Last time the internal progress was reported to the listener.
        /// </summary>
        private DateTime _lastReported = Constants.MinValueUtc;

        /// <summary>
        /// Lock to support multi-threaded progress reporting.
        /// </summary>
        private readonly object _mutex = new object();

        /// <summary>
        /// Initializes the timed progress tracker.
        /// </summary>
        /// <param name="selectedActivity">
        /// Name of the activity being tracked, other ones are ignored.
        /// </param>
        /// <param name="progressListener">
        /// Receiver of processed progress data.
        /// </param>
        /// <param name="activityEqualityComparer">
        /// Optional comparer for activity names, if need be for something more than equality.
        /// </param>
        public TimedProgressTracker(
            TActivity selectedActivity,
            IProgress<TimedProgress<TActivity>> progressListener,
            IEqualityComparer<TActivity> activityEqualityComparer = null)
        {
            _timedProgress = new TimedProgress<TActivity>(selectedActivity);
            ProgressListener = progressListener ?? throw new ArgumentNullException(nameof(progressListener));
            ActivityEqualityComparer = activityEqualityComparer ?? EqualityComparer<TActivity>.Default;
        }

        /// <summary>
        /// Initializes a timed progress tracker without a listener: it only keeps the timing of the
        /// selected activity, read through TimedProgress.
        /// </summary>
        /// <param name="selectedActivity">
        /// Name of the activity being tracked, other ones are ignored.
        /// </param>
        public TimedProgressTracker(TActivity selectedActivity)
        {
            _timedProgress = new TimedProgress<TActivity>(selectedActivity);
            ActivityEqualityComparer = EqualityComparer<TActivity>.Default;
        }

        /// <summary>
        /// Combines a tracker with another progress listener: each report goes to both.
        /// </summary>
        public static IProgress<ActivityProgress<TActivity>> operator |(TimedProgressTracker<TActivity> left, IProgress<ActivityProgress<TActivity>> right)
        {
            return new ProgressFork<ActivityProgress<TActivity>>(left, right);
        }

        /// <summary>
        /// Combines a progress listener with a tracker: each report goes to both.
        /// </summary>
        public static IProgress<ActivityProgress<TActivity>> operator |(IProgress<ActivityProgress<TActivity>> left, TimedProgressTracker<TActivity> right)
        {
            return new ProgressFork<ActivityProgress<TActivity>>(left, right);
        }

        /// <summary>
        /// Initializes the timed progress tracker with a previous progress state and optional start time.
        /// </summary>
        /// <remarks>The start time is assumed to be the time when the progress was 0.</remarks>
        /// <param name="lastProgress">Process state, as previously reported.</param>
        /// <param name="progressListener">Receiver of processed progress data.</param>
        /// <param name="startTime">Optional start time, UTC or local, if the activity is ongoing.</param>
        /// <param name="activityEqualityComparer">
        /// Optional comparer for activity names, if need be for something more than equality.
        /// </param>
        public TimedProgressTracker(
            ActivityProgress<TActivity> lastProgress,
            IProgress<TimedProgress<TActivity>> progressListener,
            DateTime? startTime = null,
            IEqualityComparer<TActivity> activityEqualityComparer = null)
            : this(lastProgress.Activity, progressListener, activityEqualityComparer)
        {
            if (startTime.HasValue)
            {
                if (startTime.Value.Kind == DateTimeKind.Unspecified)
                {
                    throw new ArgumentException("Start time kind cannot be unspecified", nameof(startTime));
                }
                // The start time is stored as UTC to match the MinValueUtc and MaxValueUtc
                // sentinels.
                _timedProgress.StartTime = startTime.Value.ToUniversalTime();
            }
            _timedProgress.LastProgress = lastProgress;
            if (lastProgress.IsComplete)
            {
                if (_timedProgress.StartTime == Constants.MinValueUtc)
                {
                    _timedProgress.StartTime = DateTime.UtcNow;
                }
                // Already complete: zero duration and zero ETA.
                _timedProgress.EndTime = _timedProgress.StartTime;
            }
        }

        /// <summary>
        /// Get the name of the activity being tracked.
        /// </summary>
        public TActivity Activity => _timedProgress.Activity;

        /// <summary>
        /// Obtains the latest progress update.
        /// </summary>
        /// <remarks>Should be only used after progress is complete.</remarks>
        public TimedProgress<TActivity> TimedProgress => _timedProgress;

        /// <summary>
        /// Reports new progress if it is the selected activity, forwarding one may be ongoing at the moment.
        /// </summary>
        public void Report(ActivityProgress<TActivity> currentProgress)
        {
            // Reports for other activities are ignored.
            if (!ActivityEqualityComparer.Equals(currentProgress.Activity, Activity))
            {
                return;
            }

            lock (_mutex)
            {
                var now = DateTime.UtcNow;
                // Forward when the maximum changes, on the first report, or when progress moves
                // forward and either reaches the maximum or the interval has elapsed. Other
                // updates are dropped entirely, not stored.
                if (_timedProgress.LastProgress.Maximum != currentProgress.Maximum
                    || _timedProgress.StartTime == Constants.MinValueUtc
                    || (_timedProgress.LastProgress.Current < currentProgress.Current
                        && (currentProgress.Current == currentProgress.Maximum
                            || now - _lastReported > ReportInterval)))
                {
                    // Looks like arbitrary progress updates can occur when StartTime isn't known yet, so we have
                    // to process both first and last update, in case there are no other updates in-between.
                    if (_timedProgress.StartTime == Constants.MinValueUtc)
                    {
                        // The first forwarded report defines the start, whatever progress it
                        // already carries.
                        _timedProgress.StartTime = DateTime.UtcNow;
                    }
                    // EndTime is set once; later complete reports keep the original end.
                    if (currentProgress.IsComplete && _timedProgress.EndTime == Constants.MaxValueUtc)
                    {
                        _timedProgress.EndTime = now;
                    }
                    _timedProgress.LastProgress = currentProgress;
                    // The listener, if any, is called while the lock is held, so it must not
                    // report back into this tracker.
                    ProgressListener?.Report(_timedProgress);
                    _lastReported = now;
                }
            }
        }
    }
}
