using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Tracing.Contexts;

namespace Lannoto.Common.Utils
{
    public static class Threads
    {
        /// <summary>
        /// Creates but does not start the thread. The trace source current on the calling thread
        /// becomes current on the new thread for the whole of start.
        /// </summary>
        public static Thread Create(ThreadStart start, string name = null)
        {
            // Capture the ITraceSource instance that was current in the context of the caller thread
            TraceContext context = TraceContext.Current;
            // Must be read here, on the caller's thread. Reading TraceContext.Current inside the
            // lambda would give the new thread's context instead.
            ITraceSource tracer = context.Source;

            Thread thread = new Thread(() =>
            {
                // Set the captured ITraceSource instance as the current instance in the context of the new thread
                using (new ScopedTraceSource(tracer))
                {
                    // Invoke the thread start
                    start();
                }
            });

            SetThreadParameters(thread, name);

            return thread;
        }

        public static Thread Create(ParameterizedThreadStart start, string name = null)
        {
            // Capture the ITraceSource instance that was current in the context of the caller thread
            TraceContext context = TraceContext.Current;
            ITraceSource tracer = context.Source;
            
            Thread thread = new Thread((arg) =>
            {
                // Set the captured ITraceSource instance as the current instance in the context of the new thread
                using (new ScopedTraceSource(tracer))
                {
                    // Invoke the thread start
                    start(arg);
                }
            });

            SetThreadParameters(thread, name);

            return thread;
        }

        /// <summary>
        /// A null name leaves the thread's existing name unchanged.
        /// </summary>
        public static void SetThreadParameters(Thread thread, string name = null)
        {
            if (name != null)
            {
                thread.Name = name;
            }

            // Background threads do not keep the process alive once all foreground threads have
            // ended.
            thread.IsBackground = true;
            thread.Priority = ThreadPriority.BelowNormal;
        }

        /// <summary>
        /// Joins in list order, passing the same deadline to each thread. A thread that times out
        /// is logged and left running, and the loop moves on to the next. A null list returns
        /// without logging, and null entries are skipped with a warning.
        /// </summary>
        public static void Join(IList<Thread> threads, Deadline deadline, object caller, [CallerMemberName] string memberName = null)
        {
            if (threads == null)
            {
                return;
            }

            Tracer.Info($"Joining {threads.Count} thread(s)", caller, memberName);

            foreach (Thread thread in threads)
            {
                if (thread != null)
                {
                    Tracer.Info($"Joining thread {thread.Name} ID: {thread.ManagedThreadId:D4}", caller, memberName);

                    if (thread.Join(deadline))
                    {
                        Tracer.Info($"Thread {thread.Name} joined", caller, memberName);
                    }
                    else
                    {
                        Tracer.Warn($"Timed out joining {thread.Name}", caller, memberName);
                    }
                }
                else
                {
                    Tracer.Warn("Skipping null thread", caller, memberName);
                }
            }

            Tracer.Info("Threads joined", caller, memberName);
        }

        /// <summary>
        /// Same as the other Join with the arguments swapped. memberName is passed on explicitly so
        /// the logs name the original caller, not this overload.
        /// </summary>
        public static void Join(Deadline deadline, IList<Thread> threads, object caller, [CallerMemberName] string memberName = null)
        {
            Join(threads, deadline, caller, memberName);
        }
    }
}
