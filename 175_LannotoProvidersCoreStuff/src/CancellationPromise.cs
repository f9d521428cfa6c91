/*
 * Completes a TaskCompletionSource from whichever comes first: the source task finishing, a
 * one-shot timer faulting it with TimeoutException, or the cancellation token cancelling it. All
 * three paths use the Try* setters on the shared _tcs, so only the first one takes effect and
 * later ones are traced. Each constructor hooks the source continuation before
 * CreateRegistrations, and Dispose tears down the timer and registration once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Providers.CoreStuff
{
    /// <summary>
    /// A promise of a result waiting for timeout and/or cancellation, whichever comes first.
    /// </summary>
    internal sealed class CancellationPromise<TResult> : IDisposable
    {
        private readonly TaskCompletionSource<TResult> _tcs = new TaskCompletionSource<TResult>();
        /// <summary>
        /// The trace source is taken from the context current at construction, not from the context
        /// where a callback later runs.
        /// </summary>
        private readonly ITraceSource Tracer = TraceContext.Current.Source;
        private CancellationTokenRegistration _registration;
        private Timer _timer;
        /// <summary>
        /// The first Dispose sets this to 1, and Interlocked makes later or concurrent calls return
        /// at once.
        /// </summary>
        private int _cleanupFlag;

        public CancellationPromise(Task source, int millisecondsDelay, CancellationToken cancellationToken)
        {
            source.ContinueWith(
                task =>
                {
                    if (task.IsCanceled)
                    {
                        // A cancelled source is reported with the promise's own token, not the
                        // token that cancelled the source.
                        _tcs.TrySetCanceled(cancellationToken);
                    }
                    else if (task.IsFaulted)
                    {
                        // Passing InnerExceptions keeps the promise's AggregateException flat
                        // instead of nesting the source's AggregateException inside it.
                        _tcs.TrySetException(task.Exception.InnerExceptions);
                    }
                    else
                    {
                        _tcs.TrySetResult(default);
                    }

                    // The statuses differ when the timer or the token completed _tcs first; e.g. a
                    // source that succeeds after a timeout leaves _tcs Faulted, which is traced as
                    // an error.
                    if (task.Status != _tcs.Task.Status)
                    {
                        Tracer.Error($"Task status mismatch. Expected {task.Status} but was {_tcs.Task.Status}.", this);
                    }
                },
                TaskContinuationOptions.ExecuteSynchronously);
            CreateRegistrations(millisecondsDelay, cancellationToken);
        }

        public CancellationPromise(Task<TResult> source, int millisecondsDelay, CancellationToken cancellationToken)
        {
            source.ContinueWith(
                task =>
                {
                    if (task.IsCanceled)
                    {
                        _tcs.TrySetCanceled(cancellationToken);
                    }
                    else if (task.IsFaulted)
                    {
                        _tcs.TrySetException(task.Exception.InnerExceptions);
                    }
                    else
                    {
                        _tcs.TrySetResult(task.Result);
                    }

                    if (task.Status != _tcs.Task.Status)
                    {
                        Tracer.Error($"Task status mismatch. Expected {task.Status} but was {_tcs.Task.Status}.", this);
                    }
                },
                TaskContinuationOptions.ExecuteSynchronously);
            CreateRegistrations(millisecondsDelay, cancellationToken);
        }
        public Task<TResult> Task => _tcs.Task;

        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _cleanupFlag, 1, 0) == 1)
            {
                return;
            }

            var timer = _timer;
            var registration = _registration;
            _timer = null;
            _registration = default;
            // With swallow set to true, a failure in either disposal is traced as a warning and
            // the other disposal still runs.
            CoreUtil.PerformMandatoryActions(
                true,
                () => timer?.Dispose(),
                () => registration.Dispose()
            );
        }

        private void CreateRegistrations(int millisecondsDelay, CancellationToken cancellationToken)
        {
            // A delay of -1 means no timeout, so no timer is created and _timer stays null; other
            // negative values make the Timer constructor throw ArgumentOutOfRangeException.
            if (millisecondsDelay != -1)
            {
                // Suppressing flow keeps the timer callback from capturing the caller's
                // ExecutionContext.
                using (var flow = System.Threading.ExecutionContext.SuppressFlow())
                {
                    // A period of Timeout.Infinite makes the timer fire once, after
                    // millisecondsDelay ms.
                    _timer = new Timer(
                        _ =>
                        {
                            if (!_tcs.TrySetException(new TimeoutException()))
                            {
                                Tracer.Warn("Timeout registration failed", this);
                            }
                        },
                        null,
                        millisecondsDelay,
                        Timeout.Infinite);
                }
            }

            if (cancellationToken.CanBeCanceled)
            {
                _registration = cancellationToken.Register(
                    _ =>
                    {
                        if (!_tcs.TrySetCanceled(cancellationToken))
                        {
                            Tracer.Warn("Cancellation registration failed", this);
                        }
                    },
                    null);
            }
        }
    }
}
