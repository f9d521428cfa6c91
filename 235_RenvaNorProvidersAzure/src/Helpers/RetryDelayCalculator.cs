namespace RenvaNor.Providers.Azure.Helpers
{
    using System;

    public static class RetryDelayCalculator
    {
        /// <summary>
        /// The result falls in [ticks - range/2, ticks + range/2). For example, 4s with 20 percent
        /// gives a range of 1.6s, so the output is between 3.2s and 4.8s.
        /// </summary>
        private static long ApplyJitter(Random random, int JitterPercent, long ticks)
        {
            checked
            {
                // Why multiple by two in next line? JitterPercent is interpreted by customers as amount subtracted from the power (how much uncertanity is introduced).
                // What we want to do is use it as the maximum possible jitter, where the random jitter is up to +/- of JitterPercent.
                // Since the random calculation is done as [0,2*JitterPercent), and then JitterPercent is subtracted from that, we multiple by 50 (ie 2 * 100%).
                long jitterRange = (ticks * JitterPercent) / 50;
                // random.Next only yields int values, so eight random bytes are taken instead, to
                // cover the full long range of the jitter.
                byte[] idByteArray = new byte[sizeof(long)];
                random.NextBytes(idByteArray);
                // Masking clears the sign bit so the remainder is non-negative. A jitterRange of
                // 0, for example from zero ticks or zero percent, throws DivideByZeroException,
                // which the caller turns into maxBackoff.
                long nextRandomLong = (BitConverter.ToInt64(idByteArray, 0) & long.MaxValue) % jitterRange;

                // Why centeryJitterRange? We want the output to range from +/- jitter, not just to jitter, so we introduce a 1/2 offset.
                long centeredJitterRange = jitterRange / 2;

                return ticks - (centeredJitterRange) + nextRandomLong;
            }
        }

        /// <summary>
        /// With the RetryManager defaults, retry 1 gives 2s + 1s*2^1 = 4s before jitter, retry 2
        /// gives 6s, retry 3 gives 10s, and so on until the 30s cap.
        /// </summary>
        public static TimeSpan CalculateRetryInterval(
            Random random,
            int currentRetryCount,
            long offsetTicks,
            TimeSpan scaleFactor,
            double commonRatio,
            int jitterPercent,
            TimeSpan minBackoff,
            TimeSpan maxBackoff)
        {
            try
            {
                // ScaleFactor introduces linear growth based on the ScaleFactor
                // CommonRatio introduces geometric growth, exponent will be 0 for the first retry.
                var ticks = checked((long)(offsetTicks + (scaleFactor.Ticks * Math.Pow(commonRatio, currentRetryCount))));

                // Apply some jitter before we clip to maximum and min. Make sure we don't overflow
                ticks = ApplyJitter(random, jitterPercent, ticks);

                // Max(..) here handles the possible issue that our jitter is applied to the maximum value, which could cause the return value to exceed the max. Similarly we 
                // we use minBackoff as the lower clip to ensure no fast retries are attempted.
                ticks = Math.Max(minBackoff.Ticks, Math.Min(maxBackoff.Ticks, ticks));

                return new TimeSpan(ticks);
            }
            catch (Exception)
            {
                // Any overflow or divide-by-zero from the calculation falls back to the longest
                // wait, not to a fast retry.
                return maxBackoff;
            }
        }
    }
}
