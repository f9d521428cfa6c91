/*
 * Stores a set of uint values as a list of closed intervals sorted by position, disjoint and
 * separated by at least one absent value, so adjacent runs are merged into one. A binary search
 * finds the interval holding a value or the position where it belongs. Insertion and removal
 * extend, shrink, merge or split intervals to keep that layout. Callers can take values from the
 * front, carve a run of a given length out of the first interval long enough, measure covered
 * span, value count and gaps, and list the complement. A mutable enumerator walks values in order
 * and can delete the current value without losing its place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Store.Contracts.Interfaces;

namespace Lannoto.Store.Contracts.Intervals
{
    public class UInt32IntervalSet : ICloneable, IEnumerable<uint>
    {
        private readonly List<UInt32ClosedInterval> _intervals;

        /// <summary>
        /// A null argument is treated as empty; the list is copied, but the interval objects are
        /// shared with the caller.
        /// </summary>
        public UInt32IntervalSet(IEnumerable<UInt32ClosedInterval> initialSet)
        {
            initialSet = initialSet ?? Array.Empty<UInt32ClosedInterval>();
            if (!HasValidStructure(initialSet))
                throw new ArgumentException(nameof(initialSet));

            _intervals = new List<UInt32ClosedInterval>(initialSet);
        }

        public UInt32IntervalSet() : this(Array.Empty<UInt32ClosedInterval>())
        {
        }

        public UInt32IntervalSet(params UInt32ClosedInterval[] initialSet)
            : this((IEnumerable<UInt32ClosedInterval>)initialSet)
        {
        }

        /// <summary>
        /// Requires each interval to begin at least two past the previous right, so [0..4],[6..9]
        /// passes while [0..4],[5..9] fails because adjacent runs should be merged. A previous
        /// right of uint.MaxValue fails before computing + 1, which would wrap.
        /// </summary>
        public static bool HasValidStructure(IEnumerable<UInt32ClosedInterval> set)
        {
            if (set is null)
                return false;

            UInt32ClosedInterval previousInterval = null;
            foreach (var interval in set)
            {
                if (previousInterval != null)
                {
                    if (previousInterval.Right == uint.MaxValue ||
                        (previousInterval.Right + 1) >= interval.Left)
                        return false;
                }

                previousInterval = interval;
            }

            return true;
        }

        public bool HasValidStructure()
        {
            return HasValidStructure(_intervals);
        }

        /// <summary>
        /// Returns the index of the containing interval, or ~insertionIndex when no interval holds
        /// the value. For {[0..4],[10..14]} and 7: m = 1 sends r to 1, m = 0 sends l to 1, and the
        /// result is ~1 = -2.
        /// </summary>
        private int BinarySearch(uint element)
        {
            int l = 0, r = _intervals.Count;
            while (l < r)
            {
                int m = (l + r) / 2;

                var compared = _intervals[m];
                if (compared.Contains(element))
                {
                    return m;
                }

                if (element < compared.Left)
                {
                    r = m;
                }
                else
                {
                    l = m + 1;
                }
            }

            // If not found, return bitwise complement of this index,
            // to follow .NET convention for negative values
            return ~l;
        }

        public UInt32ClosedInterval First => _intervals.FirstOrDefault();

        public UInt32ClosedInterval Last => _intervals.LastOrDefault();

        public bool IsEmpty => _intervals.Count == 0;

        public bool Contains(uint element)
        {
            return BinarySearch(element) >= 0;
        }

        /// <summary>
        /// Span from the first left to the last right, including gaps; {[0..9],[20..29]} gives 30.
        /// </summary>
        public ulong GetTotalCoveredLength()
        {
            if (!_intervals.Any())
                return 0;

            return (ulong)Last.Right - First.Left + 1;
        }

        /// <summary>
        /// Sums whole intervals up to the first one whose left reaches boundary; an interval that
        /// straddles boundary counts fully. For {[0..9],[20..29]}, boundary 20 gives 10 and
        /// boundary 25 gives 20.
        /// </summary>
        public ulong GetTotalLength(ulong? boundary = null)
        {
            ulong length = 0;
            foreach (var interval in _intervals)
            {
                if (boundary != null && interval.Left >= boundary)
                    break;

                length += interval.Length;
            }

            return length;
        }

        /// <summary>
        /// Span minus values present; the example set gives 30 - 20 = 10.
        /// </summary>
        public ulong GetTotalGapLength()
        {
            return GetTotalCoveredLength() - GetTotalLength();
        }

        public void Insert(uint element)
        {
            if (!TryInsert(element))
                throw new InvalidOperationException($"Element {element} already present in interval set");
        }

        /// <summary>
        /// Tries, in order, to extend the following interval leftward, then to extend the previous
        /// one rightward, and only then inserts a single-value interval. For {[0..4],[6..9]} and 5,
        /// the search yields ~1, [6..9] becomes [5..9], [0..4] absorbs it to form [0..9], and the
        /// now redundant entry at index 1 is removed.
        /// </summary>
        public bool TryInsert(uint element)
        {
            int index = BinarySearch(element);
            if (index < 0)
            {
                index = ~index;

                if (index < _intervals.Count && _intervals[index].TryInsertLeft(element))
                {
                    // Element inserted on left of an existing interval
                    // Check if we can merge with previous interval
                    if (index > 0 && _intervals[index - 1].TryInsertRight(_intervals[index]))
                        _intervals.RemoveAt(index);
                }
                else if (!(index > 0 && _intervals[index - 1].TryInsertRight(element)))
                {
                    _intervals.Insert(index, new UInt32ClosedInterval(element, element));
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the first and last intervals before the binary search, so values taken from
        /// either end are found without searching.
        /// </summary>
        private int FindIntervalIndex(uint element)
        {
            if (First is { })
            {
                if (First.Contains(element))
                    return 0;

                if (Last.Contains(element))
                    return _intervals.Count - 1;
            }

            return BinarySearch(element);
        }

        /// <summary>
        /// Removing the left end of a single-value interval drops the whole interval, so the Right
        /// branch only sees intervals with left &lt; right. A value strictly inside is split:
        /// [3..9] without 5 becomes [3..4],[6..9], which keeps the one-value gap the structure
        /// requires.
        /// </summary>
        private void Remove(int intervalIndex, uint element)
        {
            if (_intervals[intervalIndex].Left == element)
            {
                if (!_intervals[intervalIndex].TryRemoveLeft())
                    _intervals.RemoveAt(intervalIndex);
            }
            else if (_intervals[intervalIndex].Right == element)
            {
                if (!_intervals[intervalIndex].TryRemoveRight())
                {
                    throw new NotSupportedException("Unexpected code path 9C03A7EE182D4E5599F3CEDB92D52FDE");
                }
            }
            else
            {
                var rightInterval = new UInt32ClosedInterval(element + 1, _intervals[intervalIndex].Right);
                _intervals[intervalIndex].Right = element - 1;
                _intervals.Insert(intervalIndex + 1, rightInterval);
            }
        }

        public void Remove(uint element)
        {
            var index = FindIntervalIndex(element);
            if (index < 0)
                throw new InvalidOperationException($"Could not find element {element} in interval set");

            Remove(index, element);
        }

        public uint RemoveFirst()
        {
            if (IsEmpty)
                throw new InvalidOperationException("Interval set is empty");

            var firstElement = _intervals[0].Left;
            Remove(0, firstElement);

            return firstElement;
        }

        /// <summary>
        /// Hands out the whole first interval object when it is no longer than maxLength; otherwise
        /// splits off its first maxLength values, so [10..19] with 4 returns [10..13] and leaves
        /// [14..19].
        /// </summary>
        public UInt32ClosedInterval RemoveFromFirstInterval(uint maxLength)
        {
            if (IsEmpty)
            {
                return null;
            }

            var firstInterval = _intervals[0];
            if (firstInterval.Length <= maxLength)
            {
                _intervals.RemoveAt(0);
                return firstInterval;
            }

            var removedInterval = new UInt32ClosedInterval(firstInterval.Left, checked(firstInterval.Left + maxLength - 1));
            firstInterval.Left = removedInterval.Right + 1;
            return removedInterval;
        }

        /// <summary>
        /// First-fit search for an interval at least length long, taking from its left. For
        /// {[0..2],[10..19]} and 5, [0..2] is too short, so [10..14] is returned and [15..19]
        /// stays. Returns null when no interval is long enough.
        /// </summary>
        public UInt32ClosedInterval RemoveFirstContiguousInterval(uint length)
        {
            for (int i = 0; i < _intervals.Count; i++)
            {
                var interval = _intervals[i];

                if (interval.Length == length)
                {
                    _intervals.RemoveAt(i);
                    return interval;
                }

                if (interval.Length > length)
                {
                    var removedInterval = new UInt32ClosedInterval(
                        interval.Left,
                        checked(interval.Left + length - 1));

                    interval.Left = removedInterval.Right + 1;
                    return removedInterval;
                }
            }

            return null;
        }

        public override string ToString()
        {
            return "{" + string.Join(",", _intervals) + "}";
        }

        /// <summary>
        /// Counts values present; same result as GetTotalLength without a boundary.
        /// </summary>
        public ulong Length
        {
            get
            {
                ulong length = 0;
                foreach (var interval in _intervals)
                {
                    length += interval.Length;
                }

                return length;
            }
        }

        public IEnumerator<uint> GetEnumerator()
        {
            return _intervals.SelectMany(interval => interval).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IMutableEnumerator<uint> GetMutableEnumerator()
        {
            return new MutableEnumerator(this);
        }

        /// <summary>
        /// intervalIndex of -1 means the enumerator is before the first value; otherwise current is
        /// a value inside _intervals[intervalIndex]. Both fields are read afresh from the live
        /// list, so removals made through RemoveAndMoveNext stay consistent.
        /// </summary>
        private sealed class MutableEnumerator : IMutableEnumerator<uint>
        {
            private readonly UInt32IntervalSet intervalSet;
            private int intervalIndex;
            private uint current;

            public MutableEnumerator(UInt32IntervalSet intervalSet)
            {
                this.intervalSet = intervalSet;
                Reset();
            }

            public uint Current => current;

            object IEnumerator.Current => current;

            public bool MoveNext()
            {
                if (intervalIndex == -1)
                {
                    intervalIndex = 0;

                    if (intervalSet._intervals.Count > 0)
                    {
                        current = intervalSet._intervals[intervalIndex].Left;
                        return true;
                    }
                }
                else if (intervalIndex < intervalSet._intervals.Count)
                {
                    if (current < intervalSet._intervals[intervalIndex].Right)
                    {
                        current++;
                        return true;
                    }

                    intervalIndex++;

                    if (intervalIndex < intervalSet._intervals.Count)
                    {
                        current = intervalSet._intervals[intervalIndex].Left;
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Steps back one value before removing, so the following MoveNext lands on the next
            /// surviving value whether the interval shrank, split or vanished. For [3..9] with
            /// current 5, MovePrev sets current to 4, the split gives [3..4],[6..9], and MoveNext
            /// moves to 6.
            /// </summary>
            public bool RemoveAndMoveNext()
            {
                if (intervalIndex < 0 || intervalIndex >= intervalSet._intervals.Count)
                    throw new InvalidOperationException("No current value to remove");

                var index = intervalIndex;
                var element = Current;

                MovePrev();
                intervalSet.Remove(index, element);

                return MoveNext();
            }

            /// <summary>
            /// At an interval's left end, moves to the previous interval's right end; before the
            /// first interval, it returns to the -1 start state, which MoveNext treats as a fresh
            /// start.
            /// </summary>
            private void MovePrev()
            {
                if (Current == intervalSet._intervals[intervalIndex].Left)
                {
                    intervalIndex--;
                    if (intervalIndex >= 0)
                    {
                        current = intervalSet._intervals[intervalIndex].Right;
                    }
                    else
                    {
                        current = 0;
                    }
                }
                else
                {
                    current--;
                }
            }

            public void Reset()
            {
                intervalIndex = -1;
                current = 0;
            }

            public void Dispose()
            {
                // Nothing to do here
            }
        }

        /// <summary>
        /// Clones each interval, because intervals are mutable and shared instances would let edits
        /// in one set change the other.
        /// </summary>
        public object Clone()
        {
            var newIntervals = new List<UInt32ClosedInterval>();
            foreach (var interval in Intervals)
            {
                newIntervals.Add((UInt32ClosedInterval)interval.Clone());
            }

            return new UInt32IntervalSet(newIntervals);
        }

        private bool Equals(UInt32IntervalSet other)
        {
            if (other == this)
                return true;

            if (other is null)
                return false;

            return Intervals.SequenceEqual(other.Intervals);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as UInt32IntervalSet);
        }

        /// <summary>
        /// Hashes intervals in order, matching Equals, which compares the interval sequences
        /// element by element.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = new System.HashCode();
            foreach (var interval in Intervals)
                hashCode.Add(interval.GetHashCode());

            return hashCode.ToHashCode();
        }

        public IReadOnlyList<UInt32ClosedInterval> Intervals => _intervals;

        /// <summary>
        /// Yields the gaps from 0 up to upperBound; {[5..9],[20..29]} with 100 gives [0..4],
        /// [10..19] and [30..100]. Stopping once an interval reaches upperBound also keeps Right +
        /// 1 from wrapping when Right is uint.MaxValue.
        /// </summary>
        public IEnumerable<UInt32ClosedInterval> Invert(uint upperBound = uint.MaxValue)
        {
            uint lowerBound = 0;

            foreach (var interval in _intervals)
            {
                if (lowerBound < interval.Left)
                    yield return new UInt32ClosedInterval(lowerBound, Math.Min(interval.Left - 1, upperBound));

                if (interval.Right >= upperBound)
                    yield break;

                lowerBound = interval.Right + 1;
            }

            yield return new UInt32ClosedInterval(lowerBound, upperBound);
        }
    }
}
