using System;
using Lannoto.Common.Utils;

namespace Lannoto.Common.ThinDB
{
   /// <summary>
   /// Unit of work with optional Done, Failed and Always follow-ups, each invoked with this promise
   /// as its caller.
   /// </summary>
   public class Promise
   {
      /// <summary>Lambda (arguments, promise) { }</summary>
      public Func<object, Promise, object> Task;

      /// <summary>Lamda (arguments, promise) { }</summary>
      public Promise Always;

      /// <summary>Lamda (arguments, promise) { }</summary>
      public Promise Done;

      /// <summary>Lamda (arguments, promise) { }</summary>
      public Promise Failed;

      /// <summary>
      /// Replaced on every Invoke, so a promise invoked twice keeps only the latest argument,
      /// result and error.
      /// </summary>
      public PromiseContext Context { get; private set; }

      /// <summary>
      /// Creates a new promise.
      /// </summary>
      /// <param name="task">Lambda (args, this)</param>
      public Promise(Func<object, Promise, object> task)
      {
         Task = task;
      }

      /// <summary>
      /// Creates a new promise.
      /// </summary>
      /// <param name="task">Lambda (args, this)</param>
      public Promise(Action task) : this((arg, caller) =>
      {
         task();
         return null;
      })
      { }

      /// <summary>
      /// Creates a new promise, with the 'this' backref.
      /// </summary>
      /// <param name="consequence">Runs in the context of promise.Invoke</param>
      public Promise(Action<PromiseContext> consequence) : this((arg, caller) =>
      {
         consequence(caller.Context);
         return null;
      })
      { }

      /// <summary>
      /// Wraps a result-returning lambda; its value becomes Context.Result.
      /// </summary>
      public Promise(Func<object> func) : this((arg, caller) => func())
      {
      }

      /// <summary>
      /// Invokes the promise.
      /// </summary>
      /// <param name="argument">Opaque argument</param>
      /// <param name="caller">Backref to the caller, in order the get .Error, .Arg and .Results.</param>
      /// <returns>Opaque result</returns>
      public object Invoke(object argument, Promise caller)
      {
         // Set promise context to allow backref
         Context = new PromiseContext(argument, caller);
         try
         {
            if (Task != null)
               Context.Result = Task(argument, caller);

            // Done runs inside the try, so an exception from Done is handled like one from Task
            // and goes to Failed.
            Done?.Invoke(null, this);
         }
         catch (Exception ex)
         {
            // Recorded before the rethrow decision, so Always can inspect the error in both cases.
            Context.Error = ex;

            // Exception propagation?
            if (Failed == null)
               throw;

            // With Failed set the exception is swallowed and Invoke returns whatever Result held,
            // null when Task threw.
            Failed.Invoke(null, this);
         }
         finally
         {
            Always?.Invoke(null, this);
         }

         return Context.Result;
      }

      /// <summary>
      /// Failed alone does not make a promise non-empty, since it would never run without a task or
      /// follow-up.
      /// </summary>
      public bool IsEmpty => Task == null && IsNullOrEmpty(Done) && IsNullOrEmpty(Always);

      /// <summary>
      /// Convenience method get handle null values, empty in the context of this class is if Task, Done and Always are null.
      /// </summary>
      /// <param name="promise">Promise, allowe be null</param>
      public static bool IsNullOrEmpty(Promise promise)
      {
         return promise == null || promise.IsEmpty;
      }
   }

   /// <summary>
   /// Represents a running context of a promise, arguments in and out. Also contains the error if exception was thrown.
   /// </summary>
   public class PromiseContext
   {
      public Exception Error;
      /// <summary>
      /// Promise that invoked this one; null for promises run directly by the worker loop.
      /// </summary>
      public readonly Promise Caller;
      public object Arg;
      public object Result;

      public PromiseContext(object arg, Promise caller)
      {
         Arg = arg;
         Caller = caller;
      }
   }
}
