/*
 * Returns UTC times truncated to whole seconds that grow by at least one second on every call,
 * under a lock shared by all callers, and throws when the system clock moves back.
 */
using System;
using System.Runtime.CompilerServices;

namespace Lannoto.Store.Utils
{
    public static class StrictlyIncreasingClock
    {
        private static DateTime _lastUtcNow = TimeUtils.MinValueUtc;
        private static DateTime _lastAdjustedUtcNow = TimeUtils.MinValueUtc;
        private static readonly object _mutex = new object();

        public static DateTime TruncatedUtcNow
        {
            get
            {
                var utcNow = DateTime.UtcNow.Truncate();

                lock (_mutex)
                {
                    if (utcNow < _lastUtcNow)
                        throw new InvalidOperationException("Time slipped backwards from " + _lastUtcNow.ToString("o") + " to " + utcNow.ToString("o")) {Data = { { "Discrepancy", _lastUtcNow - utcNow } } };

                    // When the clock has not reached a second past the last value handed out, the
                    // result is that value plus one second. Example: three calls during 10:00:00
                    // give 10:00:00, 10:00:01 and 10:00:02; a call at 10:00:01 then gives
                    // 10:00:03.
                    if ((utcNow == _lastUtcNow) || (_lastAdjustedUtcNow >= utcNow))
                    {
                        // Lifts the adjusted baseline to the last real reading when that reading
                        // is newer, so adjusted values continue from the real clock.
                        if (_lastAdjustedUtcNow < _lastUtcNow)
                            _lastAdjustedUtcNow = _lastUtcNow;
                        utcNow = _lastAdjustedUtcNow + TimeSpan.FromSeconds(1);
                        _lastAdjustedUtcNow = utcNow;
                    }
                    else
                    {
                        // Only real readings are stored here, so the backwards check compares
                        // against actual clock values.
                        _lastUtcNow = utcNow;
                    }
                }
                
                return utcNow;
            }
        }
    }
}
