/*
 * Runs promises one at a time on a single worker thread fed by a bounded blocking queue of
 * promise-and-argument pairs. Callers either queue work and move on (InvokeLater), or get an
 * AsyncResult whose event is set after the work runs; its Wait then returns the result or rethrows
 * the error (InvokeAsync, InvokeAndWait). Start must be called before queued work runs. Stop or
 * Dispose closes the queue, joins the thread within a deadline and rethrows an error the worker
 * stored on the queue.
 */
using System;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Collections;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.Threading;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Deduplication.Utils
{
    public class PromiseInvokerThread : IDisposable
    {
        public readonly ILogProvider Logger;

        private readonly string name;
        /// <summary>
        /// Bounded to queueSize entries, default 1, so with the default a second InvokeLater must
        /// wait within its deadline until the worker takes the first item.
        /// </summary>
        private readonly BlockingQueueV2<LannotoTuple<Promise, object>> promiseQueue;
        private Thread workerThread;

        public PromiseInvokerThread(string name, ILogProvider logger, int queueSize = 1)
        {
            Logger = logger;
            this.name = name ?? GetType().Name;
            promiseQueue = new BlockingQueueV2<LannotoTuple<Promise, object>>(queueSize);

            // The thread is only created here; nothing queued runs until Start, and with a size-1
            // queue a second enqueue before then has to wait.
            workerThread = Threads.Create(WorkerThread, this.name);
        }

        public void Start()
        {
            workerThread.Start();
        }

        public void Stop(Deadline deadline)
        {
            // Closing the queue before joining is what lets the worker leave its loop; without it
            // Join would run out the deadline and throw TimeoutException.
            promiseQueue.Close();

            if (!workerThread.Join(deadline))
            {
                Logger.Trace(this, MethodInfo.GetCurrentMethod(), $"{name} worker did not join in time");
                throw new TimeoutException();
            }

            // A promise that threw on the worker closed the queue with its exception, which
            // surfaces here to the caller of Stop.
            if (promiseQueue.Error != null)
                throw promiseQueue.Error;
        }

        public void InvokeLater(Promise promise, Deadline deadline, object argument = null)
        {
            // Null or empty promises are dropped without being queued.
            if (Promise.IsNullOrEmpty(promise))
                return;

            try
            {
                // Waits at most the deadline for room in the queue; a failure is logged with the
                // invoker's name and rethrown unchanged.
                promiseQueue.Enqueue(LannotoTuple.Create(promise, argument), deadline);
            }
            catch (Exception)
            {
                Logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Failed to enqueue promise on: {this.name}");
                throw;
            }
        }

        public void InvokeLater<TArg>(Action<TArg> action, Deadline deadline, TArg argument)
        {
            // Adapts the action to a Promise task that casts the boxed argument back to TArg and
            // yields a null result.
            InvokeLater(new Promise((arg, log, caller) => {
                    action((TArg) arg);
                    return null;
                }),
                deadline,
                argument
            );
        }

        public AsyncResult InvokeAsync(Promise promise, Deadline deadline, object argument = null)
        {
            if (Promise.IsNullOrEmpty(promise))
                return null;

            // promise  -> Call usercode when _processed_
            // callback -> Call invokerInternal when _processed_
            var callback = new Promise(promise.Task);
            // The result holds both the caller's promise and the queued callback, so Wait can
            // later read the callback's outcome through the rewritten promise.
            var result = new AsyncResult(name, promise, callback, Logger);

            // When callback is processed, signal the event
            callback.Always = result.OnInvoked();

            // Wait rethrows this error through the rewritten task below, which reads
            // caller.Context.Error; this handler only logs it.
            callback.Failed = new Promise((log, callerContext) => {
                log.Trace(this, MethodInfo.GetCurrentMethod(), "Preserving async exception", callerContext.Error);
            });

            // Override promise so we can override usercode dependent signals
            var task = promise.Task;
            // The callback was built from the original task above, so it must be created before
            // this rewrite; afterwards the caller's promise forwards the callback's result or
            // error when Wait invokes it with the callback as caller.
            promise.Task = (arg, log, caller) => {
                // A queued copy of a promise passed in again runs here without a caller; run the work.
                if (caller == null)
                    return task(arg, log, caller);
                if (caller.Context.Error != null)
                    throw caller.Context.Error;
                return caller.Context.Result;
            };

            // Queue wrapped (!) promise for processing
            InvokeLater(callback, deadline, argument);

            // Returns before the work has run; the outcome is only available through Wait.
            return result;
        }

        public object InvokeAndWait(Promise promise, Deadline deadline, object argument = null)
        {
            // Disposing the result closes its wait event once Wait returns or throws.
            using (AsyncResult result = InvokeAsync(promise, deadline, argument))
                return result.Wait(deadline);
        }

        public void InvokeAndWait<TArg>(Action<TArg> action, Deadline deadline, TArg argument)
        {
            InvokeAndWait(new Promise((arg, log, caller) => {
                    action((TArg) arg);
                    return null;
                }),
                deadline,
                argument
            );
        }

        public TResult InvokeAndWait<TArg, TResult>(Func<TArg, TResult> fn, Deadline deadline, TArg argument)
        {
            // The untyped result from InvokeAndWait is cast back to TResult.
            Promise promise = new Promise((arg, log, caller) => fn((TArg) arg));

            return (TResult) InvokeAndWait(promise, deadline, argument);
        }

        private void WorkerThread()
        {
            Logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Begin thread {this.name}");
            try
            {
                while (true)
                {
                    // Blocks with no deadline, so only a null tuple ends the loop; Stop closes the
                    // queue and then joins this thread.
                    promiseQueue.Dequeue(out LannotoTuple<Promise, object> tuple, Deadline.Infinite);
                    if (tuple == null)
                        break;

                    Promise promise = tuple.Item1;
                    object argument = tuple.Item2;

                    try
                    {
                        // Invoked with no caller, so queued callbacks run their stored task
                        // directly.
                        promise.Invoke(argument, Logger, null);
                    }
                    catch (Exception e)
                    {
                        Logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Unhandled promise exception in {name}", e);
                        // The error is kept on the queue for Stop to rethrow, while the loop goes
                        // on dequeuing.
                        promiseQueue.Close(e);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Unhandled exception in {name}", e);
                promiseQueue.Close(e);
            }
            finally
            {
                Logger.Trace(this, MethodInfo.GetCurrentMethod(), $"End thread {name}");
            }
        }

        public void Dispose()
        {
            if (workerThread == null)
                return;

            try
            {
                // Stop gets five seconds; if it throws, the failure is only logged and
                // workerThread stays set, so a later Dispose tries again.
                Stop(TimeSpan.FromSeconds(5));
                workerThread = null;
            }
            catch (Exception e)
            {
                Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to dispose", e);
            }
        }

        public class AsyncResult : IDisposable
        {
            private readonly string invokerName;
            private readonly Promise promise;
            private readonly Promise caller;
            private readonly ILogProvider logger;

            /// <summary>
            /// Manual-reset, so once set every Wait returns at once; Close nulls it.
            /// </summary>
            private ManualResetEvent evt;

            public AsyncResult(string invokerName, Promise promise, Promise caller, ILogProvider logger)
            {
                this.invokerName = invokerName;
                this.promise = promise;
                this.caller = caller;
                this.logger = logger;
                evt = new ManualResetEvent(false);
            }

            public object Wait(Deadline deadline)
            {
                // Throws TimeoutException if the worker has not run the callback by the deadline.
                if (!evt.WaitOne(deadline))
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Promise not invoked in time ({this.invokerName})");
                    throw new TimeoutException();
                }

                // Invoking the rewritten promise with the callback as caller returns the
                // callback's result or rethrows its error.
                return promise.Invoke(null, logger, caller);
            }

            internal Promise OnInvoked()
            {
                // Used as the callback's Always handler in InvokeAsync; it only sets the event,
                // and a failure while setting it goes to its Failed handler, which logs it.
                return new Promise(() => {
                    evt.Set();
                }) {
                    Failed = new Promise((log, callerContext) => {
                        log.Trace(this, MethodInfo.GetCurrentMethod(), "Ignoring exception when signalling the event", callerContext.Error);
                    })
                };
            }

            public void Close()
            {
                // The null check makes repeated Close or Dispose calls do nothing.
                if (evt != null)
                {
                    evt.Close();
                    evt = null;
                }
            }

            public void Dispose()
            {
                try
                {
                    Close();
                }
                catch (Exception e)
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to dispose", e);
                }
            }

            public override string ToString()
            {
                return base.ToString() + " of " + invokerName;
            }
        }
    }
}
