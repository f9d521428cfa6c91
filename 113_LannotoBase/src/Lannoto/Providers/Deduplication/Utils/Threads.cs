using System.Collections.Generic;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Deduplication.Utils
{
    using System;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// Utility class for setting default parameters on Threads
    /// </summary>
    public static class Threads
    {
        #region Static Methods

        /// <summary>
        /// Create thread and set parameters
        /// </summary>
        /// <param name="start">Thread starter method</param>
        /// <param name="name">Thread name</param>
        /// <returns>new thread instance</returns>
        public static Thread Create(ParameterizedThreadStart start, string name = null)
        {
            var thread = new Thread(start);

            SetThreadParameters(thread, name);

            return thread;
        }

        /// <summary>
        /// Create thread and set parameters
        /// </summary>
        /// <param name="start">Thread starter method</param>
        /// <param name="name">Thread name</param>
        /// <returns>new thread instance</returns>
        public static Thread Create(ThreadStart start, string name = null)
        {
            var thread = new Thread(start);

            SetThreadParameters(thread, name);

            return thread;
        }

        /// <summary>
        /// Set thread parameters
        /// </summary>
        /// <param name="thread">Thread instance</param>
        /// <param name="name">Thread name</param>
        public static void SetThreadParameters(Thread thread, string name = null)
        {
            // A null name leaves the thread's existing name untouched instead of clearing it.
            if (name != null)
            {
                thread.Name = name;
            }

            // Background threads do not keep the process alive, so an unfinished worker never
            // blocks shutdown.
            thread.IsBackground = true;
            // Below-normal priority lets deduplication work yield to foreground work on the
            // machine.
            thread.Priority = ThreadPriority.BelowNormal;
        }

        /// <summary>
        /// Join a list of threads until deadline is reached
        /// </summary>
        /// <param name="threads">Collection of threads</param>
        /// <param name="deadline">Instance of Deadline before which all threads should be joined</param>
        /// <param name="logger">Logger instance</param>
        /// <param name="caller">Caller instance</param>
        /// <param name="method">Calling method base</param>
        public static void Join(IList<Thread> threads, Deadline deadline, ILogProvider logger, object caller, MethodBase method)
        {
            // A null collection is a no-op and logs nothing; null entries inside it are skipped
            // and logged.
            if (threads == null)
            {
                return;
            }

            // The count includes null entries, so it can exceed the number of threads actually
            // joined.
            logger.Trace(caller, method, $"Joining {threads.Count} thread(s)");

            foreach (var thread in threads)
            {
                if (thread != null)
                {
                    logger.Trace(caller, method, $"Joining thread {thread.Name} ID: {thread.ManagedThreadId:D4}");
                    // Each thread gets its own wait measured from the deadline cast at that
                    // moment, so joins run one after another and a timed-out thread is logged but
                    // left running.
                    logger.Trace(caller, method, thread.Join((TimeSpan)deadline) ? $"Thread {thread.Name} joined" : $"Timed out joining {thread.Name}");
                }
                else
                {
                    logger.Trace(caller, method, "Skipping null thread");
                }
            }

            // Logged even when some joins timed out, so the per-thread lines are the only record
            // of timeouts.
            logger.Trace(caller, method, "Threads joined");
        }

        /// <summary>
        /// Join an array of threads until deadline is reached
        /// </summary>
        /// <param name="deadline">Instance of Deadline before which all threads should be joined</param>
        /// <param name="logger">Logger instance</param>
        /// <param name="caller">Caller instance</param>
        /// <param name="method">Calling method base</param>
        /// <param name="threads">Array of threads</param>
        public static void Join(Deadline deadline, ILogProvider logger, object caller, MethodBase method, params Thread[] threads)
        {
            // Passing no threads gives an empty array, which logs a count of zero and joins
            // nothing.
            Join(threads, deadline, logger, caller, method);
        }

        #endregion
    }
}
