/*
 * Per-thread set of accumulating wall-clock timers, each a QuickTimingsBasic that counts Start
 * calls and sums local-time intervals.
 */
using System;

namespace Lannoto.Providers.Deduplication.Utils
{
    public class QuickTimings
    {
        public long ThreadID;
        public QuickTimingsBasic LookupTime = new QuickTimingsBasic();
        public QuickTimingsBasic IncompleteTime = new QuickTimingsBasic();
        public QuickTimingsBasic LifeTimeTime = new QuickTimingsBasic();

        public QuickTimingsBasic DedupTime = new QuickTimingsBasic();
    }

    public class QuickTimingsBasic
    {
        public DateTime startTime;
        public TimeSpan totalElapsed = TimeSpan.Zero;
        public long Counter;

        /// <summary>
        /// Stop measures from the latest Start, so calls must be paired; Counter counts Starts, not
        /// completed intervals.
        /// </summary>
        public void Start()
        {
            Counter++;
            this.startTime = DateTime.Now;
        }

        /// <summary>
        /// Add the elapsed time since the last call to Start() to the total time.
        /// </summary>
        public void Stop()
        {
            var elapsed = DateTime.Now - startTime;
            totalElapsed = totalElapsed.Add(elapsed);
        }
    }
}
