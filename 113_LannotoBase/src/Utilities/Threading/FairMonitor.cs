/*
 * Lets threads waiting on one monitor go on in arrival order: each waiter takes a number from a
 * counter shared by all instances, joins a queue and waits until its number is first. Callers must
 * hold the lock on this instance, as Monitor.Wait requires.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lannoto.Base.Utilities.Threading
{
    public class FairMonitor
    {
        private static int token = 0;
        private readonly List<int> waitQueue = new List<int>();

        public bool Wait(Deadline deadline)
        {
            int t = token;
            token++;
            try
            {
                waitQueue.Add(t);
                while (waitQueue.First() != t)
                {
                    // The Deadline converts to the remaining TimeSpan, -1 ms when infinite, so
                    // each wait uses only the time left; on timeout the finally block drops the
                    // number so later waiters can advance.
                    if (!Monitor.Wait(this, deadline))
                    {
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                waitQueue.Remove(t);
            }
        }

        public bool Wait()
        {
            return Wait(Deadline.Infinite);
        }

        public void PulseAll()
        {
            Monitor.PulseAll(this);
        }
    }
}
