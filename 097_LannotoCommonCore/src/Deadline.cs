using System;
using System.Threading;

namespace Lannoto.Common.Core
{
    /// <summary>
    /// A point in time by which an operation must end; <see cref="Infinite"/> never expires.
    /// </summary>
    public sealed class Deadline
    {
        public static readonly Deadline Infinite = new Deadline(DateTimeOffset.MaxValue);

        public readonly DateTimeOffset Value;

        public Deadline(DateTimeOffset value)
        {
            Value = value;
        }

        public Deadline(Deadline deadline) : this(deadline.Value)
        {
        }

        /// <summary>
        /// Timeout.InfiniteTimeSpan gives an infinite deadline; any other negative span is refused.
        /// </summary>
        public Deadline(TimeSpan timeout)
        {
            if (timeout == Timeout.InfiniteTimeSpan)
            {
                Value = DateTimeOffset.MaxValue;
            }
            else if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout), "Timeout must be non-negative or infinite");
            }
            else
            {
                Value = DateTimeOffset.Now.Add(timeout);
            }
        }

        public Deadline(int timeoutMillis) : this(TimeSpan.FromMilliseconds(timeoutMillis))
        {
        }

        public bool IsInfinite => Value == DateTimeOffset.MaxValue;

        public bool Expired => !IsInfinite && Value <= DateTimeOffset.Now;

        /// <summary>
        /// Time left, never negative; Timeout.InfiniteTimeSpan for an infinite deadline, so it can go
        /// straight to a wait.
        /// </summary>
        public TimeSpan RemainingNonNegative
        {
            get
            {
                if (IsInfinite)
                {
                    return Timeout.InfiniteTimeSpan;
                }

                TimeSpan remaining = Value - DateTimeOffset.Now;
                return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
            }
        }

        public int RemainingMillisNonNegative => (int)RemainingNonNegative.TotalMilliseconds;

        /// <summary>
        /// Sleeps for the delay, or only until the deadline; false when the deadline has already passed.
        /// </summary>
        public bool SleepAtMost(TimeSpan delay)
        {
            if (Expired)
            {
                return false;
            }

            TimeSpan remaining = RemainingNonNegative;
            Thread.Sleep(IsInfinite || delay < remaining ? delay : remaining);
            return true;
        }

        public static implicit operator TimeSpan(Deadline deadline) => deadline.RemainingNonNegative;

        public static implicit operator Deadline(TimeSpan timeout) => new Deadline(timeout);

        public static implicit operator Deadline(int timeoutMillis) => new Deadline(timeoutMillis);

        public override string ToString()
        {
            return Value.ToString("o");
        }
    }
}
