using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;

namespace Lannoto.PhysicalBackup.Providers.Notifications
{
    /// <summary>
    /// Runs DoWork for each queued argument, one at a time and in order, on one background thread.
    /// An exception from DoWork is dropped so the next item still runs.
    /// </summary>
    public sealed class QueuedBackgroundWorker : IDisposable
    {
        private readonly BlockingCollection<object> queue = new BlockingCollection<object>();
        private readonly Thread thread;

        public event DoWorkEventHandler DoWork;

        public QueuedBackgroundWorker()
        {
            thread = new Thread(Run) { IsBackground = true, Name = nameof(QueuedBackgroundWorker) };
            thread.Start();
        }

        public void QueueWork(object argument)
        {
            queue.Add(argument);
        }

        /// <summary>
        /// Items already queued are still run; the call returns once they are done.
        /// </summary>
        public void Dispose()
        {
            queue.CompleteAdding();
            if (Thread.CurrentThread != thread)
            {
                thread.Join();
            }
        }

        private void Run()
        {
            foreach (var argument in queue.GetConsumingEnumerable())
            {
                try
                {
                    DoWork?.Invoke(this, new DoWorkEventArgs(argument));
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
