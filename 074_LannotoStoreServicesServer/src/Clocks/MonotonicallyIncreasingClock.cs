/*
 * Returns the local current time and refuses to go backwards. Each reading is compared, under a
 * lock, with the last one returned. An earlier reading throws TimeAnomalyException carrying the
 * gap and leaves lastNow unchanged. Equal readings are allowed.
 */
using System;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Services.Server.Clocks
{
    internal class MonotonicallyIncreasingClock : IClock
    {
        public DateTimeOffset Now
        {
            get
            {
                var now = DateTimeOffset.Now;
                lock (mutex)
                {
                    if (now < lastNow)
                    {
                        throw new TimeAnomalyException($"Time slipped backwards from {lastNow:o} to {now:o}", lastNow - now);
                    }
                    lastNow = now;
                }
                return now;
            }
        }
        private DateTimeOffset lastNow = DateTimeOffset.MinValue;
        private readonly object mutex = new object();
    }
}
