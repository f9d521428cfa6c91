/*
 * Runs a caller's storage operation in a loop, giving each attempt a new OperationContext, until
 * it returns or a failure is judged not worth retrying. A failure is retried while the deadline
 * has not passed and it is a timeout or cancellation, carries one of the caller's error codes, or
 * has been marked by FlagExceptionToBeRetried. Timeouts and cancellations retry at once. Other
 * retryable failures first sleep for a delay from RetryDelayCalculator, and if that sleep would
 * cross the deadline the exception is rethrown instead. Each failed attempt is logged as a
 * warning.
 */
namespace RenvaNor.Providers.Azure.Helpers
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Threading;

    using Microsoft.Azure.Storage;
    using Microsoft.Azure.Storage.Blob;

    using Lannoto.Contracts.Interfaces.Logging;

    /// <summary>
    /// Executes storage operations with retries and a randomized exponential backoff
    /// </summary>
    internal class RetryManager
    {
        /// <summary>
        /// This equals Timeout.InfiniteTimeSpan, which is minus one millisecond. Being the only
        /// negative value allowed, it would compare as less than any elapsed time, so the deadline
        /// checks treat it separately.
        /// </summary>
        private readonly TimeSpan InfiniteTimeSpan = new TimeSpan(0, 0, 0, 0, -1);

        /// <summary>
        /// These bounds are passed to the delay calculator, and together with ScaleFactor they also
        /// set OffsetTicks.
        /// </summary>
        public static readonly TimeSpan MinBackoff = TimeSpan.FromSeconds(3);
        public static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan ScaleFactor = TimeSpan.FromSeconds(1);

        /// <summary>
        /// This is the total time budget, measured from the start of the first attempt, or the
        /// infinite value for no limit.
        /// </summary>
        public TimeSpan Deadline { get; }

        private ILogProvider logProvider;

        /// <summary>
        /// Predefined common ratio value as specified by the default client policy.
        /// </summary>
        public const double CommonRatio = 2.0;

        /// <summary>
        /// Predefined jitter percent value as specified by the default client policy.
        /// </summary>
        public const int JitterPercent = 20;

        /// <summary>
        /// This is MinBackoff minus ScaleFactor in ticks: 3 s - 1 s = 2 s, or 20,000,000 ticks.
        /// </summary>
        public readonly long OffsetTicks;


        public RetryManager(TimeSpan deadline, ILogProvider logProvider)
        {
            OffsetTicks = MinBackoff.Ticks - ScaleFactor.Ticks;

            // Among negative values only the infinite one passes; for example, minus two
            // milliseconds throws. Zero is accepted, but elapsed time is never below zero, so a
            // zero deadline allows no retries.
            if ((deadline < TimeSpan.Zero) && (deadline != this.InfiniteTimeSpan))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(deadline),
                    deadline,
                    "Value can only be set to Timeout.InfiniteTimeSpan or any nonnegative value.");
            }

            Deadline = deadline;
            this.logProvider = logProvider;
        }

        public T ExecuteWithRetries<T>(Func<OperationContext, T> func, string message, params string[] retryErrorCodes)
        {
            // The generator is created lazily, only when the first backoff is computed, so runs
            // that succeed or only retry immediately never allocate it.
            Random random = null;
            var attempt = 0;
            var stopwatch = Stopwatch.StartNew();
            // This holds the elapsed time at the end of the previous wait, so each log shows the
            // latest attempt's duration next to the total.
            var previous = TimeSpan.Zero;

            while (true)
            {
                attempt++;

                OperationContext opContext = new OperationContext();

                try
                {
                    var ret = func(opContext);

                    // A success on the first attempt is not logged.
                    if (attempt > 1)
                    {
                        var now = stopwatch.Elapsed;
                        logProvider.Trace(
                            this,
                            MethodBase.GetCurrentMethod(),
                            $"Attempt {attempt} succeeded after {now - previous} (total time: {now}) - " + message);
                    }

                    return ret;
                }
                catch (Exception e)
                {
                    // This takes the first StorageException yielded by All(), which is null when
                    // none is present; the flag check below still applies in that case.
                    var storageException = e.All().OfType<StorageException>().FirstOrDefault();
                    bool isEligibleForRetry = IsRetryableStorageException(storageException);

                    var now = stopwatch.Elapsed;
                    // The deadline gates all three reasons to retry. A caller's error code is
                    // matched only when a StorageException was found.
                    var shouldRetry = (Deadline == this.InfiniteTimeSpan || now < Deadline) && (((storageException != null)
                                      && (isEligibleForRetry
                                          || retryErrorCodes.Contains(storageException.GetErrorCode())))
                                          || ShouldExceptionToBeRetried(e));

                    logProvider.TraceWarning(
                        this,
                        MethodBase.GetCurrentMethod(),
                        $"Attempt {attempt} failed after {now - previous} (total time: {now}) - " + message,
                        e);

                    if (!shouldRetry)
                    {
                        // A bare throw rethrows the caught exception with its original stack
                        // trace.
                        throw;
                    }

                    // Retry immediately on a timeout or cancellation, otherwise wait until the backoff expires
                    if (!isEligibleForRetry)
                    {
                        if (random == null)
                        {
                            // Initialize the random number generator.
                            random = new Random();
                        }

                        // The attempt count is passed as it stands, so the first backoff uses
                        // attempt 1.
                        var delay = RetryDelayCalculator.CalculateRetryInterval(
                            random,
                            attempt,
                            OffsetTicks,
                            ScaleFactor,
                            CommonRatio,
                            JitterPercent,
                            MinBackoff,
                            MaxBackoff);

                        // The deadline is checked again with the delay included. With a 60 s
                        // deadline, 50 s elapsed and a 12 s delay, 62 s is not below 60 s, so the
                        // exception is rethrown without sleeping.
                        if (Deadline == this.InfiniteTimeSpan || now + delay < Deadline)
                        {
                            logProvider.TraceDebug($"Will retry operation after {delay}");
                            Thread.Sleep(delay);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else
                    {
                        logProvider.TraceDebug("Will retry operation immediately");
                    }

                    // This is read after any sleep, so the next attempt's reported duration
                    // excludes the wait.
                    previous = stopwatch.Elapsed;
                }
            }
        }

        /// <summary>
        /// This decides the immediate-retry case. A null argument, from a failure that held no
        /// StorageException, is never retryable here.
        /// </summary>
        private bool IsRetryableStorageException(StorageException ex)
        {
            if (ex == null)
            {
                return false;
            }
            switch (ex.GetHttpStatusCode())
            {
                // The storage client records a cancelled request as 306 (Unused). It counts as
                // retryable only when caused by a cancellation.
                case HttpStatusCode.Unused:
                    return ex.All().OfType<OperationCanceledException>().Any();

                case HttpStatusCode.RequestTimeout:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The action is wrapped as a function returning null, so the same loop, deadline and
        /// logging apply.
        /// </summary>
        public void ExecuteWithRetries(Action<OperationContext> action, string message, params string[] retryErrorCodes)
        {
            this.ExecuteWithRetries<object>(
                opContext =>
                    {
                        action(opContext);
                        return null;
                    },
                message,
                retryErrorCodes);
        }

        /// <summary>
        /// This marks the exception in its Data dictionary so ShouldExceptionToBeRetried accepts
        /// it, and returns the same instance so it can be thrown in one expression.
        /// </summary>
        public static Exception FlagExceptionToBeRetried(Exception ex)
        {
            ex.Data[ExceptionRetryKey] = true;
            return ex;
        }

        private const string ExceptionRetryKey = "LannotoRetryFlag";

        public static bool ShouldExceptionToBeRetried(Exception ex)
        {
            // Only the presence of the key is checked, not its value, across every exception that
            // All() yields.
            return ex.All().Any(ex2 => ex2.Data.Contains(ExceptionRetryKey));
        }
    }
}
