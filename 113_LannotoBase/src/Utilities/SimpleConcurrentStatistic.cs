using System.Threading;

namespace Lannoto.Base.Utilities
{
    /// <summary>
    /// Simple concurrent statistic that is faster for concurrent than <see cref="ConcurrentStatistic"/>.
    /// It does not track the mean and variance, but only the population (count N) and sum, and the derived average.
    /// </summary>
    public class SimpleConcurrentStatistic
    {
        /// <summary>
        /// Count and sum are updated by separate atomic operations, so a reader may see one without
        /// the other.
        /// </summary>
        private int n;
        private long sum;

        public SimpleConcurrentStatistic(int count = 0, long total = 0)
        {
            n = count;
            sum = total;
        }

        public int N
        {
            get { return n; }
        }

        public long Sum
        {
            get { return sum; }
        }

        public void AddValue(long val)
        {
            Interlocked.Increment(ref n);
            Interlocked.Add(ref sum, val);
        }

        /// <summary>
        /// Remove a value from the statistic
        /// </summary>
        public void RemoveValue(long val)
        {
            Interlocked.Decrement(ref n);
            Interlocked.Add(ref sum, -val);
        }

        /// <summary>
        /// Add is not atomic: it reads other and updates this with plain += and must not race with
        /// AddValue or RemoveValue.
        /// </summary>
        public void Add(SimpleConcurrentStatistic other)
        {
            n += other.n;
            sum += other.sum;
        }

        /// <summary>
        /// With N zero this gives NaN or infinity rather than throwing.
        /// </summary>
        public double Mean
        {
            get { return (double)this.Sum / this.N; }
        }
    }
}
