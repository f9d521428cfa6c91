using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using System;
using System.Linq;
using System.Threading;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    using Lannoto.Store.Foundation.Providers.Azure.Helpers;
    using Microsoft.Azure.Storage.Core.Util;

    /// <summary>
    /// Watchdog protection for azure calls. If no progress is made for the period of the defined time, then the operation will be canceled.
    /// </summary>
    public class AzureStorageWatchdog : IProgress<StorageProgress>, IDisposable
    {
        private readonly CancellationTokenSource tokenSource;
        private long prevBytesTransferred;

        /// <summary>
        /// Length of inactivity that triggers cancellation; Report restarts the countdown with it.
        /// </summary>
        public TimeSpan period;

        /// <summary>
        /// Gets the cancellation token to be used for storage calls. If cancel completes due to lack of progress, then exceptions from the storage APIs will indicate cancelled.
        /// </summary>
        /// <value>
        /// The token.
        /// </value>
        public CancellationToken Token => tokenSource.Token;

        /// <summary>
        /// Execute the provided function with watchdog.
        /// </summary>
        /// <param name="period">The period between each checks.</param>
        /// <param name="action">The function to execute.</param>
        public static void Execute(TimeSpan period, Action<AzureStorageWatchdog> action)
        {
            // Adapts the action to the generic overload; the false result is discarded.
            Execute(period, doggie =>
            {
                action(doggie);
                return false;
            });
        }

        /// <summary>
        /// Execute the provided function with watchdog.
        /// </summary>
        /// <param name="func">The function to execute.</param>
        /// <param name="period">The period between each checks.</param>
        /// <typeparam name="T">Functin return type</typeparam>
        /// <returns>Result of the function.</returns>
        public static T Execute<T>(TimeSpan period, Func<AzureStorageWatchdog, T> func)
        {
            using (var doggie = new AzureStorageWatchdog(period))
            {
                try
                {
                    return func(doggie);
                }
                catch (Exception ex)
                {
                    // Searches the exception and its nested exceptions, since the storage client
                    // may wrap the cancellation.
                    var operationCanceledException = ex.All().OfType<OperationCanceledException>().FirstOrDefault();
                    if (operationCanceledException != null)
                    {
                        // Only a watchdog-caused cancellation is flagged for retry; other
                        // cancellations propagate unflagged.
                        if (doggie.Token.IsCancellationRequested)
                        {
                            // cancellation is happened due to watchdog timer, so we should rethrow original exception
                            Tracer.Error("Azure call threw an OperationCanceledException and the watchdog timer is expired.", doggie);
                            RetryManager.FlagExceptionToBeRetried(operationCanceledException);
                        }
                    }

                    // Rethrows the original exception so the retry flag and stack trace are kept.
                    throw;
                }
            }
        }

        /// <summary>
        /// IProgress.Report implementation. This uses the IProgress report to reset the watchdog timer on every progress update.
        /// </summary>
        /// <param name="value"></param>
        public void Report(StorageProgress value)
        {
            // Only a change in byte count restarts the timer; repeated reports with no new bytes
            // let it expire.
            if (value.BytesTransferred != this.prevBytesTransferred)
            {
                this.tokenSource.CancelAfter(this.period);
                this.prevBytesTransferred = value.BytesTransferred;
            }
        }

        public void Dispose()
        {
            this.tokenSource.Dispose();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureStorageWatchdog"/> class. There is no public constructor so that a successful instance implies the progress continues being made for the entire duration of <see cref="Execute"/>.
        /// </summary>
        /// <param name="period">The period to cancel after no progress is made.</param>
        private AzureStorageWatchdog(TimeSpan period)
        {
            // A zero or negative period would cancel immediately, so it is refused.
            if (period <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(period), period, "Must be larger than 0");
            }
            this.period = period;
            this.tokenSource = new CancellationTokenSource();
            this.tokenSource.CancelAfter(this.period);
            // long.MinValue ensures the first report, even one of 0 bytes, counts as progress and
            // restarts the timer.
            this.prevBytesTransferred = long.MinValue;
        }
    }
}
