using System;
using System.Linq;

namespace Lannoto.Base.Utilities
{
    /// <summary>
    /// A thread-safe class that calculates the population statistics on a set of data.
    /// Simple example implementation on how to report from threads in a way that can be utilized while the process is still going on.
    /// For each row logged, AddValue is run, which will update the running average and running sum of
    ///  squares according to Knuth's algorithm.
    /// After calcs are done or on some interval, the other values can be taken off 
    ///  and reported to the user if needed.
    /// </summary>
    public class ConcurrentStatistic
    {
        /// <summary>
        /// N, Mean and M2 are the running count, mean and sum of squared deviations; they are read
        /// without the lock, so readers may see a half-updated set.
        /// </summary>
        public int N { get; private set; }
        public double Mean { get; private set; }
        public double M2 { get; private set; }

        /// <summary>
        /// Welford update: with Mean 2, N 1, adding 4 gives N 2, Mean 3, M2 0 + 2 * 1 = 2.
        /// </summary>
        public void AddValue(double val)
        {            
            // Locking on this means any outside code that locks this instance also blocks
            // AddValue.
            lock (this)
            {
                // N must be raised before dividing so the new value is weighted as 1/N of the
                // mean.
                N++;
                double oldMean = val - Mean;
                Mean += oldMean / N; // Add the new data's average to the existing mean using the newly increased N          
                M2 += oldMean * (val - Mean); // M2 is the sum of the squares of the differences from the mean
            }
        }

        /// <summary>
        /// Reverses AddValue; removing the last value makes N zero, so the division yields NaN or
        /// infinity in Mean.
        /// </summary>
        public void RemoveValue(double val)
        {
            lock (this)
            {
                N--;
                double oldMean = val - Mean;
                // The difference is taken against the mean before removal and the new N is used,
                // mirroring AddValue in reverse.
                Mean -= oldMean / N; // sub out the avg of the old data in the mean using new N.
                M2 -= oldMean * (val - Mean); // M2 is the sum of the squares of the differences from the mean
            }
        }

        /// <summary>
        /// Merges another set's N, mean and M2 without taking any lock; the caller must hold this
        /// instance's lock or be the only user.
        /// </summary>
        public void AddNotConcurrent(int otherN, double otherMean, double otherM2)
        {
            // An empty other set is ignored, which also avoids dividing by a zero newN when this
            // set is empty.
            if (otherN > 0)
            {
                int newN = N + otherN;
                // Sum still reads the old Mean and N here, so M2 must be computed before N and
                // Mean are replaced.
                double newMean = (Sum + otherN * otherMean) / newN;
                M2 = M2 + N * Mean * Mean + otherM2 + otherN * otherMean * otherMean - newN * newMean * newMean;
                N = newN;
                Mean = newMean;
            }
        }

        public void AddNotConcurrent(ConcurrentStatistic other)
        {
            AddNotConcurrent(other.N, other.Mean, other.M2);
        }

        /// <summary>
        /// The other set is copied under its own lock first, then merged under this lock; the two
        /// locks are never held together.
        /// </summary>
        public void Add(ConcurrentStatistic other)
        {
            int otherN;
            double otherMean, otherM2;
            lock (other)
            {
                otherN = other.N;
                otherMean = other.Mean;
                otherM2 = other.M2;
            }

            lock (this)
            {
                AddNotConcurrent(otherN, otherMean, otherM2);
            }
        }

        public double Sum
        {
            get { return Mean * N; }
        }

        /// <summary>
        /// With N zero these divisions give NaN; the sample variance needs at least two values.
        /// </summary>
        public double PopulationVariance
        {
            get { return M2 / N; }
        }

        public double PopulationStandardDeviation
        {
            get { return Math.Sqrt(PopulationVariance); }
        }

        public double SampleVariance
        {
            get { return M2 / (N - 1); }
        }

        /// <summary>
        /// How we'r getting the Standard Deviation from the sample:
        /// This will tell the average difference between all the values in the spike and the average of the spike
        /// A lower standard deviation means that the values are all closer together, and not spikey.
        /// </summary>
        public double SampleStandardDeviation
        {
            get { return Math.Sqrt(SampleVariance); }
        }
    }

}
