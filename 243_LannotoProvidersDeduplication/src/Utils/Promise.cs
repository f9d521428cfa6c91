/*
 * A Promise is a callback with three optional follow-ups. Invoke runs Task, then Done if Task
 * succeeded, Failed if Task or Done threw, and Always in every case, passing itself as caller so
 * each follow-up can read its Context. Each Invoke replaces Context, so Result and Error describe
 * only the latest call.
 */
using System;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Deduplication.Utils
{
    public class Promise
    {
        public Func<object, ILogProvider, Promise, object> Task;

        public Promise Always; // Always
        public Promise Done;   // Success
        public Promise Failed; // Fail

        public PromiseContext Context { get; private set; }

        public Promise(Func<object, ILogProvider, Promise, object> task)
        {
            Task = task;
        }

        public Promise(Action task)
            : this((arg, logger, caller) => {
                task();
                return null;
            })
        {
        }

        /// <summary>
        /// Meant for follow-ups: it reads caller.Context, so it needs a non-null caller, which
        /// Invoke supplies when running Done, Failed or Always.
        /// </summary>
        public Promise(Action<ILogProvider, PromiseContext> consequence)
            : this((arg, logger, caller) => {
                consequence(logger, caller.Context);
                return null;
            })
        {
        }

        public Promise(Func<object> func)
            : this((arg, logger, caller) => {
                return func();
            })
        {
        }

        public object Invoke(object argument, ILogProvider logger, Promise caller)
        {
            Context = new PromiseContext(argument, caller);
            try
            {
                if (Task != null)
                    Context.Result = Task(argument, logger, caller);

                if (Done != null)
                    Done.Invoke(null, logger, this);
            }
            catch (Exception e)
            {
                Context.Error = e;
                // Without a Failed handler the exception propagates after Always runs; with one,
                // it is swallowed and Invoke returns Result, which stays null when Task threw.
                if (Failed != null)
                    Failed.Invoke(null, logger, this);
                else
                    throw;
            }
            finally
            {
                if (Always != null)
                    Always.Invoke(null, logger, this);
            }

            return Context.Result;
        }

        /// <summary>
        /// Failed is not considered here, so a promise with only a Failed handler counts as empty.
        /// </summary>
        public bool IsEmpty => Task == null && IsNullOrEmpty(Done) && IsNullOrEmpty(Always);

        public static bool IsNullOrEmpty(Promise promise) => promise == null || promise.IsEmpty;
    }

    public class PromiseContext
    {
        public Exception Error;
        public object Arg;
        public object Result;
        public readonly Promise Caller;

        public PromiseContext(object arg, Promise caller)
        {
            Arg = arg;
            Caller = caller;
        }
    }
}
