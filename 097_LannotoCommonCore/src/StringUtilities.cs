using System;

namespace Lannoto.Common.Core
{
    /// <summary>
    /// Short human-readable renderings of sizes and durations for logs, in the invariant culture.
    /// </summary>
    public static class StringUtilities
    {
        /// <summary>
        /// Binary units with up to two decimals, for example 1536 gives "1.5 KiB".
        /// </summary>
        public static string FormatBytesAsHumanReadable(this long bytes) => ByteQuantityFormatter.ApplyDefault($"{bytes}");

        /// <summary>
        /// Compact by size: "250 ms", "12.5 s", "3m 07s", "2h 05m 09s",
        /// "4d 03h 10m". Negative spans get a leading "-".
        /// </summary>
        public static string FormatTimeSpanAsHumanReadable(this TimeSpan span)
        {
            if (span < TimeSpan.Zero)
            {
                return "-" + FormatTimeSpanAsHumanReadable(span.Duration());
            }
            if (span.TotalSeconds < 1)
            {
                return FormattableString.Invariant($"{span.TotalMilliseconds:0} ms");
            }
            if (span.TotalMinutes < 1)
            {
                return FormattableString.Invariant($"{span.TotalSeconds:0.0} s");
            }
            if (span.TotalHours < 1)
            {
                return FormattableString.Invariant($"{span.Minutes}m {span.Seconds:00}s");
            }
            if (span.TotalDays < 1)
            {
                return FormattableString.Invariant($"{span.Hours}h {span.Minutes:00}m {span.Seconds:00}s");
            }
            return FormattableString.Invariant($"{span.Days}d {span.Hours:00}h {span.Minutes:00}m");
        }

        /// <summary>
        /// Ticks are TimeSpan ticks (100 ns).
        /// </summary>
        public static string FormatTicksAsHumanReadable(long ticks) => FormatTimeSpanAsHumanReadable(TimeSpan.FromTicks(ticks));

        /// <summary>
        /// A size for the text of an error shown to the user, as FormatBytesAsHumanReadable.
        /// </summary>
        public static string ConvertToSizeString(long bytes) => FormatBytesAsHumanReadable(bytes);
    }
}
