/*
 * Limits how many units may be in flight at once: Increment waits on _monitor, with a cancellation
 * token, while the count is at or above the threshold, and Decrement lowers the count.
 */
using System.Threading;
using Lannoto.Common.Core.BetterThreading;

namespace Lannoto.Store.Tubes
{
    public sealed class BoundedSimpleSemaphore
    {
        readonly int _threshold;
        int _value;
        readonly BetterMonitor _monitor = new BetterMonitor();

        public BoundedSimpleSemaphore(int threshold)
        {
            _threshold = threshold;
        }

        public void Increment(CancellationToken cancellationToken)
        {
            lock (_monitor)
            {
                while (_value >= _threshold)
                {
                    _monitor.Wait(cancellationToken);
                }

                _value++;
            }
        }

        public void Decrement()
        {
            lock (_monitor)
            {
                // The post-decrement compares the old count, so waiters are woken only when it
                // drops from the threshold, e.g. from 8 to 7 with threshold 8.
                if (_value-- == _threshold)
                {
                    _monitor.PulseAll();
                }
            }
        }
    }
}
