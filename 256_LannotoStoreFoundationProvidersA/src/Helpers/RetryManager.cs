using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Store.Foundation.Providers.Azure.Config;
using Microsoft.Azure.Storage;
using RetryDelayCalculator = RenvaNor.Providers.Azure.Helpers.RetryDelayCalculator;

namespace Lannoto.Store.Foundation.Providers.Azure.Helpers
{

    /// <summary>
    /// Manage retries of operations against the azure SDK
    /// </summary>
    internal class RetryManager
    {
        private readonly IAzureConfigurationProvider azureConfig;

        /// <summary>
        /// Default min backoff time
        /// </summary>
        public static readonly TimeSpan MinBackoff = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Default max backoff time
        /// </summary>
        public static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Default common scale factor for delays between retries
        /// </summary>
        public static readonly TimeSpan ScaleFactor = TimeSpan.FromSeconds(1);


        /// <summary>
        /// The geometric factor to use for backoff between retries.
        /// For 2, this would mean double the timeout each time, which is a common choice
        /// </summary>
        public const double CommonRatio = 2;

        /// <summary>
        /// The jitter percentage. For n percentage, the actual backoff will be chosen between -n%
        /// and +n% of the common exponential backoff time
        /// </summary>
        public const int JitterPercent = 20;

        /// <summary>
        /// Constant offset, in ticks, that's iso calculable that helps achieve random jitter
        /// </summary>
        public readonly long OffsetTicks;

        // Adding this field to a exception lets us sense that a retry is needed
        private const string ExceptionRetryKey = "LannotoRetryFlag";

        /// <summary>
        /// The timeout deadline expressed as a timespan. Retries won't go beyond this
        /// </summary>
        public TimeSpan Deadline { get; }

        /// <summary>
        /// Instantiates a RetryManager
        /// </summary>
        /// <param name="azureConfig">The azure configuration provider</param>
        public RetryManager(IAzureConfigurationProvider azureConfig)
            : this(azureConfig, azureConfig.OptimisticConcurrencyRetryDeadline)
        {

        }


        /// <summary>
        /// Instante a RetryManager
        /// </summary>
        /// <param name="azureConfig">The azure configuration provider</param>
        /// <param name="deadline">The timout deadline. Retries won't go beyond this time</param>
        public RetryManager(IAzureConfigurationProvider azureConfig, TimeSpan deadline)
        {
            // With the defaults this is 3s minus 1s, i.e. 2 seconds in ticks, passed to the delay
            // calculator as a constant offset.
            OffsetTicks = MinBackoff.Ticks - ScaleFactor.Ticks;

            if (azureConfig == null)
            {
                throw new ArgumentNullException(nameof(azureConfig));
            }
            // Timeout.InfiniteTimeSpan is negative (minus one millisecond), so it must be let
            // through explicitly; any other negative deadline is rejected.
            if (deadline < TimeSpan.Zero && deadline != Timeout.InfiniteTimeSpan)
            {
                throw new ArgumentOutOfRangeException(nameof(deadline), deadline,
                    "Value can only be set to Timeout.InfiniteTimeSpan or any nonnegative value.");
            }

            this.azureConfig = azureConfig;
            Deadline = deadline;
        }

        /// <summary>
        /// Execute an operation, and retry a number of times basing on a semantic cancelation.
        /// errors like <c>OCCError</c> or those thrown when the blob is read-only
        /// </summary>
        public T ExecuteWithRetries<T>(Func<OperationContext, T> func, string message, CancellationToken cancellationToken, params string[] retryErrorCodes)
        {
            // Created only on the first delayed retry, so operations that succeed or fail at once
            // never allocate one.
            Random random = null;
            var attempts = 0;

            var globalStopWatch = System.Diagnostics.Stopwatch.StartNew();
            var lastDuration = TimeSpan.Zero;


            while (true)
            {
                attempts++;
                // A fresh OperationContext per attempt keeps each attempt's request details apart
                // in the failure trace.
                var context = new OperationContext();

                try
                {
                    var result = func(context);
                    if (attempts > 1)
                    {
                        var ts = globalStopWatch.Elapsed;
                        Tracer.Info(
                            $"Attempt {attempts} succeeded after {ts - lastDuration} (total time: {ts}) - " + message, this);
                    }
                    return result;
                }
                catch (Exception e)
                {
                    // Cancellation wins over any retry decision; the caller gets
                    // OperationCanceledException instead of the storage error.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Blob and table SDKs throw different StorageException types, so both are
                    // searched for in the exception and its inner exceptions.
                    var ex = e.All().OfType<StorageException>().FirstOrDefault();
                    var tableEx = e.All().OfType<Microsoft.Azure.Cosmos.Table.StorageException>().FirstOrDefault();
                    var retryable = IsRetryableStorageException(ex);

                    var stopWatch = globalStopWatch.Elapsed;
                    // Retry only before the deadline, and only for a retryable blob error, a
                    // storage error whose code is in retryErrorCodes, or an exception flagged with
                    // FlagExceptionToBeRetried.
                    var shouldBeRetried =
                        (Deadline == Timeout.InfiniteTimeSpan || stopWatch < Deadline) && (
                            ((ex != null || tableEx != null)
                            && (retryable
                                || (retryErrorCodes.Contains(ex.GetErrorCode()) || retryErrorCodes.Contains(tableEx.GetErrorCode()))
                            )) || ShouldExceptionToBeRetried(e));

                    Tracer.Trace(
                        shouldBeRetried
                            ? TraceLevel.Transition
                            : TraceLevel.Error,
                        $"Attempt {attempts} failed after {stopWatch - lastDuration} (total time: {stopWatch}) - " + message,
                        context, e, this);

                    if (!shouldBeRetried)
                    {
                        // Rethrow with throw; so the original stack trace is kept.
                        throw;
                    }

                    // Retryable errors (timeouts and SDK-side cancels) retry with no delay; all
                    // other retried errors back off first.
                    if (!retryable)
                    {
                        if (random == null)
                        {
                            random = new Random();
                        }
                        var interval = RetryDelayCalculator.CalculateRetryInterval(random, attempts, OffsetTicks,
                            ScaleFactor, CommonRatio, JitterPercent, MinBackoff, MaxBackoff);
                        // If the delay would overrun the deadline, fail now instead of sleeping
                        // and then giving up.
                        if (Deadline == Timeout.InfiniteTimeSpan || stopWatch + interval < Deadline)
                        {
                            Tracer.Trace(TraceLevel.Transition, $"Will retry operation after {interval}",
                                context, this);
                            // Blocks the calling thread; the cancellation token is not watched
                            // during the sleep.
                            Thread.Sleep(interval);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else
                    {
                        Tracer.Trace(TraceLevel.Transition, $"Will retry operation immediately", context, this);
                    }

                    // Marks the start of the next attempt so the traced per-attempt time excludes
                    // earlier attempts.
                    lastDuration = globalStopWatch.Elapsed;
                }
            }
        }

        private bool IsRetryableStorageException(StorageException ex)
        {
            if (ex == null)
            {
                return false;
            }

            // HttpStatusCode.Unused means no response status was recorded, so only an inner
            // OperationCanceledException makes it retryable.
            switch (ex.GetHttpStatusCode())
            {
                // No info to retry, it's a cancel operation, and the cancelation token was not set to cancel
                case HttpStatusCode.Unused:
                    return ex.All().OfType<OperationCanceledException>().Any();
                case HttpStatusCode.RequestTimeout:
                    return true;
                default:
                    return false;
            }
        }

        public void ExecuteWithRetries(Action<OperationContext> action, string message, CancellationToken cancellationToken, params string[] retryErrorCodes)
        {
            // Wraps the action so the generic overload's retry rules apply unchanged; the null
            // result is discarded.
            ExecuteWithRetries<object>(opContext => { action(opContext); return null; } , message, cancellationToken, retryErrorCodes);
        }

        /// <summary>
        /// Marks an exception so ExecuteWithRetries retries it whatever its type; returns the same
        /// instance so it can be thrown inline.
        /// </summary>
        public static Exception FlagExceptionToBeRetried(Exception ex)
        {
            ex.Data[ExceptionRetryKey] = true;
            return ex;
        }

        public static bool ShouldExceptionToBeRetried(Exception ex)
        {
            // Checks inner exceptions too, so a flagged exception still triggers a retry after
            // being wrapped.
            return ex.All().Any(ex2 => ex2.Data.Contains(ExceptionRetryKey));
        }
    }
}
