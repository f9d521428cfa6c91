using System;
using System.Runtime.CompilerServices;
using System.Text;
using Lannoto.Common.Core;

namespace Lannoto.Common.Utils.Progressing
{
    /// <summary>
    /// A value type, so a copy taken from the tracker does not see later updates.
    /// </summary>
    public struct TimedProgress<TActivity> : IActivityProgress<TActivity>
    {
        /// <summary>
        /// Time the process began, or MinValue (not started) and remains incremental after its ended.
        /// If greater than EndTime, it means the process finished and started again.
        /// </summary>
        /// <remarks>
        /// Protected by this object's lock, not thread safe otherwise, expected to be read after process completed.
        /// </remarks>
        public DateTime StartTime;

        /// <summary>
        /// Time the process has ended, or MaxValue if ongoing (default).
        /// </summary>
        /// <remarks>
        /// Protected by this object's lock, not thread safe otherwise, expected to be read after process completed.
        /// </remarks>
        public DateTime EndTime;

        /// <summary>
        /// Information about the latest reported progress.
        /// </summary>
        /// <remarks>
        /// Protected by this object's lock, not thread safe otherwise, expected to be read after process completed.
        /// </remarks>
        public ActivityProgress<TActivity> LastProgress;

        /// <summary>
        /// Remaining ETA time above which showing the actual end-time or a date plus a time becomes an improper estimate.
        /// It will show something like ETA "infinity" if the remaining is expected to be higher. Used in ToString.
        /// </summary>
        /// <remarks>
        /// Expected to be read only.
        /// </remarks>
        public TimeSpan RemainingLimit;

        /// <summary>
        /// Initializes a default instance of <see cref="TimedProgress{T}"/>.
        /// </summary>
        /// <param name="activity">The activity that we're timing.</param>
        public TimedProgress(TActivity activity)
        {
            StartTime = Constants.MinValueUtc;
            EndTime = Constants.MaxValueUtc;
            RemainingLimit = TimeSpan.FromDays(30);
            LastProgress = ActivityProgress.Create(activity);
        }

        /// <summary>
        /// Get the name of the activity being tracked.
        /// </summary>
        /// <remarks>No locking needed in case of accesses to constant member <see cref="LastProgress"/>.</remarks>
        public TActivity Activity => LastProgress.Activity;

        /// <summary>
        /// Computes the duration, progress rate, and ETA consistently while lock is held by caller.
        /// </summary>
        /// <param name="now">The apparent current time, in UTC or local time kind.</param>
        /// <returns>
        /// Duration (either actual or apparent if ongoing), steady progress rate (zero if not enough info), ETA "now".
        /// </returns>
        public (TimeSpan duration, double rate, TimeSpan etaDuration) ComputeStatistics(DateTime now)
        {
            if (now.Kind != DateTimeKind.Utc && now.Kind != DateTimeKind.Local)
            {
                throw new ArgumentException("Now kind cannot be unspecified", nameof(now));
            }

            // Before completion the duration runs to the supplied now.
            var end = EndTime < Constants.MaxValueUtc ? EndTime : now.ToUniversalTime();
            if (StartTime > Constants.MinValueUtc)
            {
                var duration = end - StartTime;
                // The rate is based on Current since StartTime. A zero duration gives infinity or
                // NaN.
                double rate = LastProgress.Current / duration.TotalSeconds;
                TimeSpan eta;
                if (EndTime < Constants.MaxValueUtc)
                {
                    eta = TimeSpan.Zero;
                }
                else
                {
                    var remainingProgress = LastProgress.Remaining;
                    // An unbounded maximum gives an unknown ETA.
                    if (remainingProgress == double.PositiveInfinity)
                    {
                        eta = TimeSpan.MaxValue;
                    }
                    else
                    {
                        // FromSeconds throws on overflow or NaN, for example when the rate is
                        // zero. Those cases become an unknown ETA.
                        try
                        {
                            eta = TimeSpan.FromSeconds(remainingProgress / rate);
                        }
                        catch
                        {
                            eta = TimeSpan.MaxValue;
                        }
                    }
                }
                return (duration, rate, eta);
            }
            // Not started: no duration, zero rate and an unknown ETA.
            return (TimeSpan.Zero, 0.0, TimeSpan.MaxValue);
        }

        public (TimeSpan duration, double rate, TimeSpan etaDuration) ComputeStatistics()
        {
            return ComputeStatistics(DateTime.UtcNow);
        }

        /// <remarks>No locking needed in case of accesses to constant member <see cref="LastProgress"/>.</remarks>
        public string ToString(Formats format, DateTime? now, (TimeSpan duration, double rate, TimeSpan etaDuration)? statistics = null)
        {
            // Only these two formats have a rate layout below.
            if (format != Formats.Quantity && format != Formats.ByteQuantity)
            {
                throw new ArgumentException(nameof(format));
            }
            if (now.HasValue && now.Value.Kind != DateTimeKind.Utc && now.Value.Kind != DateTimeKind.Local)
            {
                throw new ArgumentException("Now kind cannot be unspecified", nameof(now));
            }

            now ??= DateTime.UtcNow;
            statistics ??= ComputeStatistics(now.Value);

            var result = new StringBuilder(LastProgress.ToString(format));
            // Timing columns are omitted for an ongoing task that has run under one second, where
            // the rate is unreliable.
            if (EndTime != Constants.MaxValueUtc || statistics.Value.duration >= TimeSpan.FromSeconds(1))
            {
                result.Append(FormattableString.Invariant(
                    $"  Duration {StringUtilities.FormatTimeSpanAsHumanReadable(statistics.Value.duration),11}"));

                // Avg. Rate output
                if (format == Formats.Quantity)
                {
                    result.Append(FormattableString.Invariant($"  Avg. Rate {statistics.Value.rate,15:N0}/s"));
                }
                else
                {
                    result.Append(ByteQuantityFormatter.ApplyTabular($"  Avg. Rate {statistics.Value.rate,12}/s"));
                }

                if (EndTime == Constants.MaxValueUtc)
                {
                    // ETA output
                    if (statistics.Value.etaDuration < TimeSpan.MaxValue)
                    {
                        // Beyond RemainingLimit, 30 days by default, a clock time would mislead,
                        // so ∞ is shown.
                        if (statistics.Value.etaDuration <= RemainingLimit)
                        {
                            var eta = (now + statistics.Value.etaDuration).Value;
                            // The date is shown only when the finish falls on another day,
                            // compared in now's kind.
                            if (eta.Date == now.Value.Date)
                            {
                                result.Append(FormattableString.Invariant($"  ETA {eta.ToLocalTime():HH':'mm':'ss}"));
                            }
                            else
                            {
                                result.Append(FormattableString.Invariant($"  ETA {eta.ToLocalTime():yyyy'-'MM'-'dd'T'HH':'mm':'ss}"));
                            }
                        }
                        else
                        {
                            result.Append("  ETA ∞");
                        }
                    }
                }
            }
            return result.ToString();
        }

        public string ToString(Formats format) => ToString(format, null);

        public override string ToString() => ToString(Formats.Quantity, null);

        /// <summary>
        /// Extracts the latest progress from the value.
        /// </summary>
        public static implicit operator ActivityProgress<TActivity>(TimedProgress<TActivity> timedProgress) => timedProgress.LastProgress;
    }
}
