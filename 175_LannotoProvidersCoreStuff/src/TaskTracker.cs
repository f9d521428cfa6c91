using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lannoto.Providers.CoreStuff
{
    /// <summary>
    /// Tracks a bounded number of tasks. When the tracker is at capacity,
    /// tracking another task first waits for one of the tracked tasks to complete.
    /// Use WaitAll to wait for all remaining tracked tasks.
    /// </summary>
    public sealed class TaskTracker
    {

        /// <summary>
        /// Live tasks occupy slots 0 to _taskCount - 1, with no gaps.
        /// </summary>
        private Task[] _tasks;
        private int _taskCount;
        private object _monitor = new object();

        public TaskTracker(int capacity)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Capacity must be greater than zero");
            }
            _tasks = new Task[capacity];
        }

        public int Capacity => _tasks.Length;

        /// <summary>
        /// Waits until any tracked task completes, or the optional cancellation is triggered.
        /// A task that completed successfully is removed from the tracker; a failed one rethrows its exception.
        /// Returns false if no tasks are tracked.
        /// </summary>
        /// <param name="cancellation"></param>
        /// <returns></returns>
        public bool WaitOne(CancellationToken cancellation)
        {
            lock (_monitor)
            {
                if (_taskCount == 0)
                {
                    return false;  // empty queue
                }

                // When the array is full it is passed as is; otherwise only the live slots go, so
                // WaitAny never sees null entries.
                int taskIndex = Task.WaitAny(_taskCount < Capacity ? _tasks.Take(_taskCount).ToArray() : _tasks, cancellation);
                // A faulted or cancelled task throws here and stays tracked, because the removal
                // below is skipped.
                _tasks[taskIndex].GetAwaiter().GetResult();

                // Move all tasks after the one that completed one slot ahead
                for (int i = taskIndex + 1; i < _taskCount; i++)
                {
                    _tasks[i - 1] = _tasks[i];
                }
                _taskCount--;
                return true; // not empty
            }
        }

        /// <summary>
        /// Tracks another task. If the tracker is at capacity, WaitOne first.
        /// </summary>
        /// <param name="task">The task to track.</param>
        /// <param name="cancellation">A cancellation for the case that there isn't another slot available.</param>
        public void Track(Task task, CancellationToken cancellation)
        {
            lock (_monitor)
            {
                if (_taskCount == Capacity)
                {
                    // Runs under the same lock, which is re-entrant, so other callers stay blocked
                    // until a slot is free.
                    WaitOne(cancellation);
                }
                // The task is added even when it is already complete; it is removed by a later
                // wait.
                _tasks[_taskCount] = task;
                _taskCount++;
            }
        }

        public void WaitAll(CancellationToken cancellation)
        {
            lock (_monitor)
            {
                if (_taskCount > 0)
                {
                    // If any task faults or the token fires, this throws and the count stays as it
                    // was, so the tasks remain tracked.
                    Task.WaitAll(_taskCount < Capacity ? _tasks.Take(_taskCount).ToArray() : _tasks, cancellation);
                    _taskCount = 0;
                }
            }
        }
    }
}
