/*
 * Merges the free and reserved frame intervals into disjoint intervals ordered from the highest
 * frame down, then enumerates that list. The list is built once in the constructor, so later
 * changes to either set are not seen.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Store.Contracts.Intervals;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    /// <summary>
    /// Enumerates the frames that are free or reserved (held for a moved page), merged into
    /// intervals, from the end of the file towards its start.
    /// </summary>
    internal sealed class ReservedOrFreeFrameEnumerator : IEnumerator<UInt32ClosedInterval>
    {
        private readonly IEnumerator<UInt32ClosedInterval> _merged;

        public ReservedOrFreeFrameEnumerator(UInt32IntervalSet freeFrames, UInt32IntervalSet reservedFrames)
        {
            var merged = new List<UInt32ClosedInterval>();
            foreach (var interval in freeFrames.Intervals.Concat(reservedFrames.Intervals).OrderByDescending(i => i.Right))
            {
                var last = merged.LastOrDefault();
                // Merges when the intervals touch or overlap; the ulong cast keeps Right =
                // uint.MaxValue from wrapping to 0. Example: [21,30] then [10,20] gives 21 >= 21,
                // merging into [10,30]; [5,8] then gives 9 < 10 and starts a new interval.
                if (last != null && (ulong)interval.Right + 1 >= last.Left)
                {
                    // Right stays last.Right because the input is sorted by Right descending; Min
                    // also covers an interval nested inside last.
                    merged[merged.Count - 1] = new UInt32ClosedInterval(System.Math.Min(last.Left, interval.Left), last.Right);
                }
                else
                {
                    merged.Add(interval);
                }
            }

            _merged = merged.GetEnumerator();
        }

        public UInt32ClosedInterval Current => _merged.Current;

        object IEnumerator.Current => Current;

        public bool MoveNext() => _merged.MoveNext();

        public void Reset() => _merged.Reset();

        public void Dispose() => _merged.Dispose();
    }
}
