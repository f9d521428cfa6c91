/*
 * Represents a closed, inclusive range of unsigned 32-bit values that always satisfies left <=
 * right. The constructor swaps reversed bounds and the property setters reject values that would
 * break the ordering. The one-step grow, shrink and absorb methods return false instead of
 * throwing when a step would empty the range, break adjacency or wrap past 0 or uint.MaxValue.
 * Overlap subtraction hands the leftover pieces back as a UInt32IntervalSet. Equality, hashing and
 * ordering (left first, then right) use both bounds, and enumeration yields every value in
 * ascending order.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts.Intervals
{
    [DataContract]
    public sealed class UInt32ClosedInterval : IEquatable<UInt32ClosedInterval>, IComparable<UInt32ClosedInterval>, IEnumerable<uint>, ICloneable
    {
        /// <summary>
        /// Cached default comparer so CompareTo does not look it up on each call.
        /// </summary>
        private static readonly IComparer<uint> UInt32Comparer = Comparer<uint>.Default;

        private uint left;
        private uint right;

        [DataMember]
        public uint Left
        {
            get => left;
            set
            {
                if (value > right)
                    throw new ArgumentOutOfRangeException(nameof(Left));

                left = value;
            }
        }

        [DataMember]
        public uint Right
        {
            get => right;
            set
            {
                if (value < left)
                    throw new ArgumentOutOfRangeException(nameof(Right));

                right = value;
            }
        }

        /// <summary>
        /// Computed in ulong because the full range [0..uint.MaxValue] holds 2^32 values, which
        /// does not fit in uint; for example [3..7] gives 7 - 3 + 1 = 5.
        /// </summary>
        public ulong Length => ((ulong)right - left) + 1;

        /// <summary>
        /// Widens the range to the maximum before members are read, so each setter's check passes
        /// whichever bound arrives first; with the default 0/0 fields, setting Left = 5 would throw
        /// because 5 &gt; right.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            left = uint.MinValue;
            right = uint.MaxValue;
        }

        /// <summary>
        /// Defaults to the full uint range; bounds given in either order are accepted, so (9, 2)
        /// becomes [2..9].
        /// </summary>
        public UInt32ClosedInterval(uint bound1 = uint.MinValue, uint bound2 = uint.MaxValue)
        {
            if (bound1 <= bound2)
            {
                left = bound1;
                right = bound2;
            }
            else
            {
                left = bound2;
                right = bound1;
            }
        }

        public UInt32ClosedInterval(UInt32ClosedInterval other) : this(other.left, other.right)
        {
        }

        public bool Contains(uint value)
        {
            return (left <= value) && (value <= right);
        }

        /// <summary>
        /// Shrinks from the left only while more than one value remains, so the interval never
        /// becomes empty; [4..4] returns false.
        /// </summary>
        public bool TryRemoveLeft()
        {
            if (left < right)
            {
                left++;
                return true;
            }

            return false;
        }

        public bool TryRemoveRight()
        {
            if (left < right)
            {
                right--;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Grows left only when value is exactly left - 1, so [5..9] with 4 becomes [4..9]; the
        /// MinValue check stops value = uint.MaxValue, whose + 1 wraps to 0, from matching left =
        /// 0.
        /// </summary>
        public bool TryInsertLeft(uint value)
        {
            if (left == (value + 1) && (left != uint.MinValue))
            {
                left = value;
                return true;
            }

            return false;
        }

        public bool TryInsertRight(uint value)
        {
            // Mirror of TryInsertLeft: value 0 wraps to uint.MaxValue in value - 1, and the right
            // != MaxValue test rules that case out.
            if (right == (value - 1) && (right != uint.MaxValue))
            {
                right = value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Absorbs an interval that starts right after this one, so [0..4] with [5..9] becomes
        /// [0..9]; nextInterval itself is not changed, and the MaxValue check keeps right + 1 from
        /// wrapping.
        /// </summary>
        public bool TryInsertRight(UInt32ClosedInterval nextInterval)
        {
            if ((right != uint.MaxValue) && ((right + 1) == nextInterval.left))
            {
                right = nextInterval.right;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Touching ranges such as [0..4] and [5..9] do not overlap, while [0..5] and [5..9] share
        /// 5 and do.
        /// </summary>
        public bool OverlapsWith(UInt32ClosedInterval other)
        {
            return Left <= other.Right && other.Left <= Right;
        }

        /// <summary>
        /// Returns null when there is no overlap, and an empty set when other covers this interval
        /// entirely. For [0..9] minus [3..5], the result is {[0..2],[6..9]}, and the two pieces are
        /// separated by the removed values, as the set's constructor requires.
        /// </summary>
        public UInt32IntervalSet CalculateRemoveOverlap(UInt32ClosedInterval other)
        {
            if (OverlapsWith(other))
            {
                if (other.Left <= Left && Right <= other.Right)
                {
                    return new UInt32IntervalSet();
                }

                // Otherwise we will have maximum two resulting intervals
                var left = Left < other.Left
                    ? new UInt32ClosedInterval(Left, other.Left - 1)
                    : null;
                var right = other.Right < Right
                    ? new UInt32ClosedInterval(other.Right + 1, Right)
                    : null;

                // Check for these two special cases to create an UInt32IntervalSet
                // otherwise this is an invalid argument to constructor
                if (left == null)
                {
                    return new UInt32IntervalSet(right);
                }

                if (right == null)
                {
                    return new UInt32IntervalSet(left);
                }

                return new UInt32IntervalSet(left, right);
            }

            return null;
        }

        #region IEquatable<UInt32ClosedInterval> Members
        public override bool Equals(object obj)
        {
            return Equals(obj as UInt32ClosedInterval);
        }

        public bool Equals(UInt32ClosedInterval other)
        {
            // If parameter is null, return false.
            if (other is null)
                return false;

            // Optimization for a common success case.
            if (ReferenceEquals(this, other))
                return true;

            // If run-time types are not exactly the same, return false.
            if (other.GetType() != GetType())
                return false;

            return (other.left == left) && (other.right == right);
        }
        #endregion

        #region IComparable<UInt32ClosedInterval> Members
        /// <summary>
        /// A null comparand sorts first; otherwise order is by left and then by right, so [1..5]
        /// &lt; [1..7] &lt; [2..3].
        /// </summary>
        public int CompareTo(UInt32ClosedInterval other)
        {
            if (other is null)
            {
                return 1;
            }

            int result = UInt32Comparer.Compare(left, other.left);

            if (result == 0)
                result = UInt32Comparer.Compare(right, other.right);

            return result;
        }
        #endregion

        #region IEnumerable<uint> Members

        public override int GetHashCode()
        {
            return HashCode.Combine(left, right);
        }

        public override string ToString()
        {
            return $"[{left}..{right}]";
        }

        public IEnumerator<uint> GetEnumerator()
        {
            // A ulong counter is used because with right == uint.MaxValue a uint counter would
            // wrap to 0 and the loop would never end.
            for (ulong current = left; current <= right; current++)
                yield return (uint)current;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public object Clone()
        {
            return new UInt32ClosedInterval(Left, Right);
        }

        /// <summary>
        /// Handles null on either side without calling a member on null; two nulls compare equal.
        /// </summary>
        public static bool operator ==(
            UInt32ClosedInterval interval1,
            UInt32ClosedInterval interval2)
        {
            if (interval1 is { })
            {
                return interval1.Equals(interval2);
            }

            return interval2 is null;
        }

        public static bool operator !=(
            UInt32ClosedInterval interval1,
            UInt32ClosedInterval interval2)
        {
            return !(interval1 == interval2);
        }
        #endregion
    }
}
