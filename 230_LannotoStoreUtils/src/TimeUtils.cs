/*
 * Provides a UTC-kinded minimum DateTime and helpers that drop sub-second precision.
 */
using System;

namespace Lannoto.Store.Utils
{
    public static class TimeUtils
    {
        public static readonly DateTime MinValueUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        public static readonly TimeSpan TruncateResolution = TimeSpan.FromSeconds(1);

        public static DateTime Truncate(this DateTime date)
        {
            // Removes the ticks below one second and keeps the Kind; example: 10:00:00.750 becomes
            // 10:00:00.
            return new DateTime(date.Ticks - (date.Ticks % TimeSpan.TicksPerSecond), date.Kind);
        }

        public static DateTime TruncatedUtcNow => DateTime.UtcNow.Truncate();
    }
}
