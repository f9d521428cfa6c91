using System;
using System.Diagnostics;

namespace Lannoto.Common.DataTransfer.Tubes
{
    internal static class TickExtensions
    {
        /// <summary>
        /// Converts Stopwatch ticks to TimeSpan ticks; falls back to floating point when the exact
        /// product would overflow.
        /// </summary>
        public static long StopwatchTicksToTimeSpanTicks(this long stopwatchTicks)
        {
            try
            {
                return checked(stopwatchTicks * TimeSpan.TicksPerSecond) / Stopwatch.Frequency;
            }
            catch (OverflowException)
            {
                return (long)((double)stopwatchTicks / Stopwatch.Frequency * TimeSpan.TicksPerSecond);
            }
        }
    }
}
