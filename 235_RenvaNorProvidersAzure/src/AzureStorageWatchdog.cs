/*
 * Cancels a token when a caller goes a full period without reporting progress. Execute builds the
 * watchdog, which starts a repeating timer, hands it to the caller's delegate and disposes it when
 * the delegate returns or throws. The caller passes Token into its work and calls Report to push
 * the deadline back. If the delegate throws and an OperationCanceledException is among the
 * exceptions from All() while the token is cancelled, that exception is flagged for retry before
 * the original is rethrown.
 */
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;
using RenvaNor.Providers.Azure.Helpers;
using Timer = System.Timers.Timer;

namespace RenvaNor.Providers.Azure
{
    public class AzureStorageWatchdog : IProgress<int>, IDisposable
    {
        private readonly CancellationTokenSource tokenSource;
        private ILogProvider logProvider;
        private Timer cancelTimer;

        public readonly TimeSpan period;

        public CancellationToken Token => tokenSource.Token;

        private AzureStorageWatchdog(TimeSpan period,
                                     ILogProvider logProvider)
        {
            // Zero or negative periods are rejected, so the timer below always gets a positive
            // interval.
            if (period <= TimeSpan.Zero) { throw new ArgumentOutOfRangeException(nameof(period), period, "Must be larger than 0"); }

            this.period = period;
            this.logProvider = logProvider;
            tokenSource = new CancellationTokenSource();
            // The countdown starts at construction, so the period includes any setup the delegate
            // does before its first Report.
            StartCancelAfterTimer();
        }

        //  Use this method is you do not need a return value from func
        public static void Execute(TimeSpan period,
                                   ILogProvider logProvider,
                                   Action<AzureStorageWatchdog> action)
        {
            _ = Execute(period,
                        logProvider,
                        (doggie) =>
                        {
                            action(doggie);
                            // The caller above discards this value.
                            return false;
                        });
        }

        //  Use this method is you need a return value from func
        public static T Execute<T>(TimeSpan period,
                                   ILogProvider logProvider,
                                   Func<AzureStorageWatchdog, T> func)
        {
            using (var doggie = new AzureStorageWatchdog(period, logProvider))
            {
                try
                {
                    return func(doggie);
                }
                catch (Exception exception)
                {
                    //  Was this exception our cause?
                    //  Look for "The operation was canceled"
                    var cancelException = exception.All().OfType<OperationCanceledException>().FirstOrDefault();

                    if (cancelException != null)
                    {
                        // An OperationCanceledException from another token still propagates, but
                        // it is not flagged for retry.
                        if (doggie.Token.IsCancellationRequested)
                        {
                            logProvider.Trace(null,
                                              MethodBase.GetCurrentMethod(),
                                              $"Azure call threw an {nameof(OperationCanceledException)} and the watchdog timer is expired.",
                                              exception);
                            RetryManager.FlagExceptionToBeRetried(cancelException);
                        }
                    }

                    // The exception always propagates; flagging only marks it for a retry.
                    throw;
                }
            }
        }

        public void Report(int value)
        {
            // Any progress value counts, since only its arrival matters.
            ResetTimer();
        }

        public void Dispose()
        {
            if (cancelTimer != null)
            {
                cancelTimer.Stop();
                cancelTimer.Dispose();
                cancelTimer = null;
            }

            tokenSource.Dispose();
        }

        private void StartCancelAfterTimer()
        {
            // With AutoReset the timer keeps firing every period until it is stopped, so Cancel
            // can run more than once.
            cancelTimer = new Timer(period.TotalMilliseconds)
            {
                AutoReset = true
            };

            cancelTimer.Elapsed += CancelTimerElapsed;
            cancelTimer.Start();
        }

        private void CancelTimerElapsed(object sender, ElapsedEventArgs args)
        {
            logProvider.Trace(this,
                              MethodBase.GetCurrentMethod(),
                              $"Canceling operation that took longer than {StringUtilities.FormatTimeSpanAsHumanReadable(period)}");
            tokenSource.Cancel();
        }

        private void ResetTimer()
        {
            // Stopping and restarting sets the count back to zero: with a 30 s period, a Report at
            // 20 s moves cancellation from 30 s to 50 s.
            if (cancelTimer.Enabled)
            {
                cancelTimer.Stop();
            }
            cancelTimer.Start();
        }
    }
}
