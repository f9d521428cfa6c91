using System;

namespace Lannoto.Base.Utilities
{
    /// <summary>
    /// A time with a corresponding action that you want 'soon', unless that thing will cause issue, in which case we don't want it.
    /// </summary>
    public class Deadline : IEquatable<Deadline>, IComparable<Deadline>
    {
        /// <summary>
        /// DateTimeOffset.MaxValue marks "never expires"; Remaining and RemainingNonNegative test
        /// for it before subtracting.
        /// </summary>
        public static readonly DateTimeOffset InfiniteDateTimeOffset = DateTimeOffset.MaxValue;
        public static readonly Deadline Infinite = new Deadline(InfiniteDateTimeOffset);
        /// <summary>
        /// Infinite timeout for e.g. `TryLockProgress`.
        /// </summary>
        public static readonly TimeSpan InfiniteTimeSpan = TimeSpan.FromMilliseconds(-1);

        // the time until which the last exclusive step should start
        public readonly DateTimeOffset Value;

        /// <summary>
        /// Copies only the absolute time, so the copy expires at the same moment as the original.
        /// </summary>
        public Deadline(Deadline deadline)
        {
            if (deadline == null)
            {
                throw new ArgumentNullException("deadline");
            }
            this.Value = deadline.Value;
        }

        public Deadline(DateTimeOffset deadline)
        {
            this.Value = deadline;
        }

        /// <summary>
        /// A DateTime with Unspecified kind is rejected because its offset cannot be told for the
        /// conversion to DateTimeOffset.
        /// </summary>
        public Deadline(DateTime deadline)
        {
            if (deadline.Kind == DateTimeKind.Unspecified)
            {
                throw new ArgumentException("Specify the kind of the deadline", "deadline");
            }
            this.Value = deadline;
        }

        /// <summary>
        /// A relative timeout is fixed against the clock at construction; -1 ms means infinite and
        /// any other negative value is rejected.
        /// </summary>
        public Deadline(TimeSpan timeout)
        {
            if (timeout >= TimeSpan.Zero)
            {
                this.Value = DateTimeOffset.Now.Add(timeout);
            }
            else
            {
                if (timeout == InfiniteTimeSpan)
                {
                    this.Value = InfiniteDateTimeOffset;
                }
                else
                {
                    throw new ArgumentException("Timeout must be non-negative or infinite", "timeout");
                }
            }
        }

        /// <summary>
        /// Same rules as the TimeSpan constructor, in milliseconds: 0 expires at once, -1 is
        /// infinite.
        /// </summary>
        public Deadline(int timeoutMillis)
        {
            if (timeoutMillis >= 0)
            {
                this.Value = DateTimeOffset.Now.Add(TimeSpan.FromMilliseconds(timeoutMillis));
            }
            else
            {
                if (timeoutMillis == Deadline.InfiniteMillis)
                {
                    this.Value = InfiniteDateTimeOffset;
                }
                else
                {
                    throw new ArgumentException("Timeout must be non-negative or infinite", "timeoutMillis");
                }
            }
        }

        public bool Equals(Deadline other)
        {
            return (object)other == this || (other != null && object.Equals(this.Value, other.Value));
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as Deadline);
        }

        public override int GetHashCode()
        {
            return this.Value.GetHashCode();
        }

        public bool IsInfinite
        {
            get
            {
                return this.Equals(Deadline.Infinite);
            }
        }

        /// <summary>
        /// Time until deadline expires, not clamped to zero
        /// </summary>
        private TimeSpan Remaining
        {
            // Infinite is reported as TimeSpan.MaxValue so Expired stays false without the
            // subtraction.
            get
            {
                if (this.Value == Deadline.Infinite.Value)
                {
                    return TimeSpan.MaxValue;
                }

                return ((TimeSpan)this.Value.Subtract(DateTimeOffset.Now));
            }
        }

        /// <summary>
        /// Time until deadline expires, minimum 0 (immediately)
        /// </summary>
        public TimeSpan RemainingNonNegative
        {
            // Infinite returns -1 ms rather than a large span so the result can be passed straight
            // to waits as "no timeout".
            get
            {
                if (this.Value == Deadline.Infinite.Value)
                {
                    return Deadline.InfiniteTimeSpan;
                }

                // Past deadlines give a negative span, clamped to zero so waits return at once.
                TimeSpan remaining = ((TimeSpan)this.Value.Subtract(DateTimeOffset.Now));

                return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
            }
        }

        public int RemainingMillisNonNegative
        {
            get
            {
                // The cast turns -1 ms into InfiniteMillis; finite spans beyond about 24.8 days
                // exceed Int32 and the cast result is not reliable.
                return (int)this.RemainingNonNegative.TotalMilliseconds;
            }
        }

        public bool Expired
        {
            get
            {
                return this.Remaining <= TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Sleep until remaining time expires or delay, whichever is shorter. 
        /// Sleeping may return early due to interrupts, etc, so check for Expired after calling this, at least once.
        /// </summary>
        /// <param name="delay">Maximum time to sleep, regardless of deadline. Must be >= 0.</param>
        /// <returns>true if processing should continue, false if deadline has expired</returns>
        public bool SleepAtMost(TimeSpan delay)
        {
            if (delay < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("delay", "Delay must be non-negative");
            }

            // Remaining, not RemainingNonNegative, is used so an infinite deadline sleeps the full
            // delay instead of -1.
            TimeSpan remaining = this.Remaining;
            if (remaining <= TimeSpan.Zero)
            {
                // expired!
                return false;
            }
            if (remaining < delay)
            {
                delay = remaining;
            }
            System.Threading.Thread.Sleep(delay);
            return true;
        }

        /// <summary>
        /// Null sorts first; infinite deadlines sort after all finite ones and equal each other.
        /// </summary>
        public int CompareTo(Deadline other)
        {
            if (other == null)
            {
                return 1;
            }
            else
            {
                if (this.IsInfinite)
                {
                    return other.IsInfinite ? 0 : 1;
                }
                else
                {
                    return other.IsInfinite ? -1 : this.Value.CompareTo(other.Value);
                }
            }
        }

        public override string ToString()
        {
            return this.Value.ToString(Constants.Iso8601DelimitedSecondsFormat);
        }

        public static implicit operator DateTimeOffset(Deadline deadline)
        {
            return deadline.Value;
        }

        /// <summary>
        /// Lets a Deadline be passed to APIs taking a TimeSpan timeout, as FairMonitor does with
        /// Monitor.Wait.
        /// </summary>
        public static implicit operator TimeSpan(Deadline deadline)
        {
            return deadline.RemainingNonNegative;
        }

        public static explicit operator int(Deadline deadline)
        {
            return deadline.RemainingMillisNonNegative;
        }

        /// <summary>
        /// An int converts as a relative millisecond timeout, so -1 becomes Infinite and other
        /// negatives throw.
        /// </summary>
        public static implicit operator Deadline(int deadlineMillis)
        {
            return new Deadline(deadlineMillis);
        }

        public static implicit operator Deadline(TimeSpan timeout)
        {
            return new Deadline(timeout);
        }

        public static implicit operator Deadline(DateTimeOffset deadline)
        {
            return new Deadline(deadline);
        }

        public static implicit operator Deadline(DateTime deadline)
        {
            return new Deadline(deadline);
        }

        /// <summary>
        /// The same point in time as the Lannoto.Common.Core deadline that the newer code builds.
        /// </summary>
        public static implicit operator Deadline(Lannoto.Common.Core.Deadline deadline)
        {
            return deadline == null ? null : new Deadline(deadline.Value);
        }

        /// Extra named constant for `TimeSpan -1` value for `Infinite` for use with methods like lock waiting that modal with infinite timeouts (as oppposed to absolute infinite deadlines.  
        public const int InfiniteMillis = -1;
    }
}
