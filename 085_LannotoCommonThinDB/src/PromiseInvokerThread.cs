using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using System;
using System.Threading;

namespace Lannoto.Common.ThinDB
{
   public class PromiseInvokerThread : IDisposable
   {
      /// <summary>
      /// Handle to a queued promise; the event is set by the worker once the queued copy has run,
      /// successful or not.
      /// </summary>
      public class AsyncResult : IDisposable
      {
         private readonly string invokerName;
         private readonly Promise promise;
         private readonly Promise caller;
         private ManualResetEvent evt;

         public AsyncResult(string invokerName, Promise promise, Promise caller)
         {
            this.invokerName = invokerName;
            this.promise = promise;
            this.caller = caller;
            evt = new ManualResetEvent(false);
         }

         /// <summary>
         /// Waits for async operation to complete. When waiting for events on multiple instances you have to wait separately.
         /// </summary>
         /// <param name="deadline">Deadline</param>
         public object Wait(Deadline deadline)
         {
            // On timeout the queued work is not cancelled and may still run later.
            if (!evt.WaitOne(deadline))
            {
               Tracer.Fatal("Promise not invoked in time (" + invokerName + ")", this);
               throw new TimeoutException();
            }

            // Runs the disarmed caller promise on the waiting thread, rethrowing the worker's
            // error or returning its result, then the caller's own Done/Failed/Always.
            return promise.Invoke(null, caller);
         }

         internal Promise OnInvoked()
         {
            // Attached as Always on the queued copy; a failure to set the event, such as after
            // Close, is only logged.
            return new Promise(() => { evt.Set(); }) { Failed = new Promise(callerContext =>
            {
               Tracer.Warn("Ignoring exception when signalling the event", callerContext.Error, this);
            })};
         }

         /// <summary>Dispose the event resource</summary>
         public void Close()
         {
            if (evt != null)
            {
               evt.Close();
               evt = null;
            }
         }

         /// <summary>Dispose the event resource (same as Close)</summary>
         public void Dispose()
         {
            try
            {
               Close();
            }
            catch (Exception ex)
            {
               Tracer.Warn("Failed to dispose", ex, this);
            }
         }

         public override string ToString()
         {
            return base.ToString() + " of " + invokerName;
         }
      }

      private readonly string name;
      /// <summary>
      /// Bounded; Enqueue waits up to the deadline when queueSize items are pending.
      /// </summary>
      private readonly BlockingQueueV2<Tuple<Promise, object>> promiseQueue;
      private Thread workerThread;

      public PromiseInvokerThread(string name, int queueSize = 1)
      {
         // Falls back to the type name so thread names and trace lines are never null.
         this.name = name ?? GetType().Name;
         promiseQueue = new BlockingQueueV2<Tuple<Promise, object>>(queueSize);
         workerThread = Threads.Create(WorkerThread, this.name);
      }

      /// <summary>Start the thread</summary>
      public void Start()
      {
         // Passes the caller's trace source so worker logging lands in the same trace context.
         workerThread.Start(TraceContext.Current.Source);
      }

      /// <summary>Kills the thread, must be restarted with .Start()</summary>
      /// <param name="deadline">Deadline</param>
      public void Stop(Deadline deadline)
      {
         // Closing with null lets the worker drain what is queued and then exit on the null item.
         promiseQueue.Close(null);
         if (!workerThread.Join(deadline))
         {
            Tracer.Fatal(name + " worker did not join in time", this);
            throw new TimeoutException();
         }

         // Consequence from Close(ex)
         if (promiseQueue.Error != null)
            throw promiseQueue.Error;
      }

      /// <summary>
      /// Start promise without waiting for result, fire-and-forget.
      /// </summary>
      /// <param name="promise">Promise to invoke</param>
      /// <param name="deadline">Deadline</param>
      /// <param name="argument">Opaque argument</param>
      public void InvokeLater(Promise promise, Deadline deadline, object argument = null)
      {
         // Empty promises are dropped silently and never reach the queue.
         if (Promise.IsNullOrEmpty(promise))
            return;

         try
         {
            promiseQueue.Enqueue(Tuple.Create(promise, argument), deadline);
         }
         catch (Exception)
         {
            Tracer.Fatal("Failed to enqueue promise on: " + name, this);
            throw;
         }
      }

      /// <summary>
      /// The argument is boxed into the queue item and cast back on the worker; a mismatched TArg
      /// fails there.
      /// </summary>
      public void InvokeLater<TArg>(Action<TArg> action, Deadline deadline, TArg argument)
      {
         InvokeLater(new Promise((arg, caller) =>
         {
            action((TArg) arg);
            return null;
         }), deadline, argument);
      }

      /// <summary>
      /// Same as InvokeLater, though continue to run the provided promise in the current thread.
      /// </summary>
      /// <param name="promise">Promise to invoke</param>
      /// <param name="deadline">Deadline</param>
      /// <param name="argument">Opaque argument</param>
      /// <returns>AsyncResult, Dispose after done using it</returns>
      public AsyncResult InvokeAsync(Promise promise, Deadline deadline, object argument = null)
      {
         if (Promise.IsNullOrEmpty(promise))
            return null;

         // The async promise (copy) is put on the work-queue
         var command = new Promise(promise.Task);
         var itemAsyncResult = new AsyncResult(name, promise, command);
         // Always, not Done, so the waiter is released even when the task throws.
         command.Always = itemAsyncResult.OnInvoked();
         // Setting Failed stops the worker loop from seeing the exception, so one failing call
         // does not close the queue; the error reaches the waiter through caller.Context.Error.
         command.Failed = new Promise(ctx =>
         {
            Tracer.Error("Preserving async exception", ctx.Error, this);
         });

         // The caller promise is disarmed, all that is left is the error and return arguments.
         var task = promise.Task;
         promise.Task = (arg, caller) =>
         {
            // A queued copy of a promise passed in again runs here without a caller; run the work.
            if (caller == null)
               return task(arg, caller);
            // Caller here is the queued copy, whose context holds the worker's outcome.
            if (caller.Context.Error != null)
               throw caller.Context.Error;

            return caller.Context.Result;
         };

         InvokeLater(command, deadline, argument);
         return itemAsyncResult;
      }

      /// <summary>
      /// Synchronized invocation of promise. Wait for result and bubble up any exceptions. Result is written to argument, which is returned.
      /// </summary>
      /// <param name="promise">Promise to invoke</param>
      /// <param name="deadline">Deadline</param>
      /// <param name="argument">Opaque argument</param>
      /// <returns>Promise result</returns>
      public object InvokeAndWait(Promise promise, Deadline deadline, object argument = null)
      {
         // The result is disposed even when Wait times out or rethrows, closing the event.
         using (var asyncResult = InvokeAsync(promise, deadline, argument))
            return asyncResult.Wait(deadline);
      }

      public void InvokeAndWait<TArg>(Action<TArg> action, Deadline deadline, TArg argument)
      {
         InvokeAndWait(new Promise((arg, caller) =>
         {
            action((TArg) arg);
            return null;
         }), deadline, argument);
      }

      public TResult InvokeAndWait<TArg, TResult>(Func<TArg, TResult> fn, Deadline deadline, TArg argument)
      {
         return (TResult) InvokeAndWait(new Promise((arg, caller) => fn((TArg)arg)), deadline, argument);
      }

      private void WorkerThread(object state)
      {
         using (new ScopedTraceSource((ITraceSource) state))
         {
            Tracer.Info("Begin thread " + name, this);

            try
            {
               while (true)
               {
                  // Block on the queue for a promise and an argument
                  Tuple<Promise, object> promiseAndArg;
                  promiseQueue.Dequeue(out promiseAndArg, Deadline.Infinite);
                  // A null item means the queue was closed and drained, which ends the loop.
                  if (promiseAndArg == null)
                     break;

                  Promise promise = promiseAndArg.Item1;
                  object argument = promiseAndArg.Item2;

                  // Only promises without a Failed handler throw here, and such a failure closes
                  // the whole queue so Stop rethrows it.
                  try
                  {
                     // Invoke the promise, rethrow it if there is no consequence.
                     promise.Invoke(argument, null);
                  }
                  catch (Exception ex)
                  {
                     Tracer.Warn("Unhandled promise exception in " + name, ex, this);

                     // Promise still in transit, fail it.
                     promiseQueue.Close(ex);
                  }
               }
            }
            catch (Exception ex)
            {
               Tracer.Warn("Unhandled exception in " + name, ex, this);

               // Close the queue with exception, which will rethrow exception from calling .Stop() on the thread.
               promiseQueue.Close(ex);
            }
            finally
            {
               Tracer.Info("End thread " + name, this);
            }
         }
      }

      /// <summary>
      /// Calls Stop(), although catches all errors instead of throwing.
      /// </summary>
      public void Dispose()
      {
         if (workerThread == null)
            return;

         try
         {
            // Fixed five-second wait; on failure workerThread stays set and a later Dispose
            // retries.
            Stop(TimeSpan.FromSeconds(5));
            workerThread = null;
         }
         catch (Exception ex)
         {
            Tracer.Warn("Failed to dispose", ex, this);
         }
      }
   }
}
