/*
 * Runs tasks one at a time on a single, lazily started long-running task that drains a bounded
 * collection sorted by key. Tasks made through CreateTask or the keyed CreateContinueWith
 * overloads carry a PerTaskParams as their AsyncState. QueueTask uses that state to add them by
 * key, and adds tasks without it next in the current sweep. Work queued from the dedicated flow
 * itself is either run at once or force-added, because that flow is the only consumer. Completion
 * has two steps: CompleteQueuingTasks stops further adding, then callers wait on the dedicated
 * task or for the collection to go idle, passing the session's cancellation token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.Core.BetterThreading;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Kernel
{
    /// <summary>
    /// Not thread safe
    /// </summary>
    public sealed class SerialPriorityScheduler<T> : TaskScheduler, IDisposable, ISchedulerTaskFactory<T>, IRenderableAsProperties
    {
        #region PerTaskParams class
        /// <summary>
        /// Carried as a task's AsyncState. Its presence sends a task down QueueTask's keyed path,
        /// and Key is the sort key the task is added under.
        /// </summary>
        public sealed class PerTaskParams : IRenderableAsProperties
        {
            public readonly T Key;

            public PerTaskParams(T key)
            {
                Key = key;
            }

            /// <summary>
            /// A null key gives null rather than throwing.
            /// </summary>
            public override string ToString()
            {
                return Key?.ToString();
            }

            public void RenderTo(IDictionary<string, object> props)
            {
                props["Key"] = Key;
            }
        }
        #endregion

        #region Statistics
        /// <summary>
        /// Counters and stopwatches updated by the scheduler. Counts bumped by outside callers use
        /// Interlocked, while counts bumped on the dedicated flow use plain increments. Each
        /// stopwatch is started and stopped around every wait or execution, so its time adds up
        /// across calls.
        /// </summary>
        public sealed class UsageStatistics : IRenderableAsProperties
        {
            public long TasksQueuedNextInSweep;
            public long TasksQueuedByKeyForced;
            public long TasksQueuedByKey;
            public long TasksExecuted;
            public long TasksExecutedImmediately;

            public Stopwatch TotalTaskTime = new Stopwatch();
            public Stopwatch WaitForTasksTime = new Stopwatch();
            public Stopwatch ExecuteTasksTime = new Stopwatch();

            public void RenderTo(IDictionary<string, object> props)
            {
                // The ratios are double divisions, so when nothing was queued or executed they are
                // 0/0 and render as NaN instead of throwing. Each entry is the count,
                // right-aligned in 16 columns with separators, then its share in 8 columns; for
                // example, 750 keyed out of 1000 queued gives 750 and 75.0 %.
                var totalQueued = (double)(TasksQueuedNextInSweep + TasksQueuedByKeyForced + TasksQueuedByKey);
                var totalExecuted = (double)(TasksExecuted + TasksExecutedImmediately);
                props["TasksQueuedNextInSweep"] = FormattableString.Invariant($"{TasksQueuedNextInSweep,16:N0} {TasksQueuedNextInSweep / totalQueued,8:P1}");
                props["TasksQueuedByKeyForced"] = FormattableString.Invariant($"{TasksQueuedByKeyForced,16:N0} {TasksQueuedByKeyForced / totalQueued,8:P1}");
                props["TasksQueuedByKey"] = FormattableString.Invariant($"{TasksQueuedByKey,16:N0} {TasksQueuedByKey / totalQueued,8:P1}");
                props["TasksQueuedTotal"] = FormattableString.Invariant($"{totalQueued,16:N0}");
                props["TasksExecuted"] = FormattableString.Invariant($"{TasksExecuted,16:N0} {TasksExecuted / totalExecuted,8:P1}");
                props["TasksExecutedImmediately"] = FormattableString.Invariant($"{TasksExecutedImmediately,16:N0} {TasksExecutedImmediately / totalExecuted,8:P1}");
                props["TasksExecutedTotal"] = FormattableString.Invariant($"{totalExecuted,16:N0}");

                // Loop time spent neither waiting for tasks nor executing them. For example, 10 s
                // in total minus 6 s waiting and 3 s executing leaves 1 s, shown as 10.0 %.
                var otherTaskTime = TotalTaskTime.Elapsed - WaitForTasksTime.Elapsed - ExecuteTasksTime.Elapsed;
                props["WaitForTasksTime"] = FormattableString.Invariant($"{WaitForTasksTime.Elapsed} {(double)WaitForTasksTime.ElapsedTicks / TotalTaskTime.ElapsedTicks,8:P1}");
                props["ExecuteTasksTime"] = FormattableString.Invariant($"{ExecuteTasksTime.Elapsed} {(double)ExecuteTasksTime.ElapsedTicks / TotalTaskTime.ElapsedTicks,8:P1}");
                props["UnaccountedTasksTime"] = FormattableString.Invariant($"{otherTaskTime} {(double)otherTaskTime.Ticks / TotalTaskTime.Elapsed.Ticks,8:P1}");
                props["TotalTaskTime"] = FormattableString.Invariant($"{TotalTaskTime.Elapsed}");
            }
        }
        #endregion

        #region Construction
        /// <summary>
        /// boundedCapacity goes to the collection and is also kept in BoundedCapacity, and a null
        /// comparer is passed on unchanged. The session context is required because its token is
        /// used by every blocking wait and every task created here.
        /// </summary>
        public SerialPriorityScheduler(int boundedCapacity, IAbortableSessionContext abortableSessionContext, IComparer<T> comparer = null)
        {
            BoundedCapacity = boundedCapacity;
            _abortableSessionContext = abortableSessionContext ?? throw new ArgumentNullException(nameof(abortableSessionContext));
            _taskCollection = new BlockingSortedCollection<T, Task>(boundedCapacity, comparer: comparer);
        }
        #endregion

        #region Private fields
        private readonly IAbortableSessionContext _abortableSessionContext;
        private readonly BlockingSortedCollection<T, Task> _taskCollection;
        private readonly BetterMonitor _monitor = new BetterMonitor();
        /// <summary>
        /// Created on first need by EnsureDedicatedTaskIsStarted and read under _monitor by the
        /// wait methods. It stays null if no task was ever queued from outside the dedicated flow.
        /// </summary>
        private Task _dedicatedTask;
        /// <summary>
        /// True only on the execution flow of DedicatedTask, which lets QueueTask tell when a task
        /// is being queued by the same loop that would have to run it. Because the field is static,
        /// the flag is shared by all instances with the same T.
        /// </summary>
        private static readonly AsyncLocal<bool> IsCalledFromDedicatedTask = new AsyncLocal<bool>();
        #endregion

        #region Properties
        public readonly int BoundedCapacity;
        public UsageStatistics Statistics = new UsageStatistics();

        public ulong SweepCount { get { return _taskCollection.SweepCount; } }
        private CancellationToken Cancellation { get { return _abortableSessionContext.AnyCancellation; } }
        #endregion

        #region Public API - Completion
        /// <summary>
        /// Passes on the collection's result, which CompleteAndWaitForTasks reads as meaning this
        /// call was the first to complete.
        /// </summary>
        public bool CompleteQueuingTasks()
        {
            return _taskCollection.CompleteAdding();
        }

        /// <summary>
        /// Marks collection as discontinued for adding and waits for pending tasks to complete
        /// </summary>
        /// <returns>true, if operation completes. false - if it was already completed</returns>
        public bool CompleteAndWaitForTasks()
        {
            // set the flag to discontinue adding tasks
            var justCompleted = CompleteQueuingTasks();
            // A second caller returns at once without waiting, even while the first caller's wait
            // is still in progress.
            if (!justCompleted)
            {
                Tracer.Verbose("Already completed, there are no more pending tasks. Proceeding...", this, nameof(CompleteAndWaitForTasks));
                return false;
            }

            Tracer.Debug("Completing and waiting for pending tasks", this, nameof(CompleteAndWaitForTasks));
            // If no task was ever queued, there is no dedicated task to wait for. A faulted
            // dedicated task surfaces here as an AggregateException, and a cancelled session
            // surfaces as an OperationCanceledException.
            _dedicatedTask?.Wait(Cancellation);
            Tracer.Debug("Proceeding...", this, this, nameof(CompleteAndWaitForTasks));
            return true;
        }

        /// <summary>
        /// Waits for pending (and still running or in queue) tasks to complete
        /// </summary>
        public void WaitForPendingTasks()
        {
            // The status is checked under _monitor so the check cannot race with the lazy start.
            // If the dedicated task was never created or has already finished, there is nothing to
            // wait for.
            lock (_monitor)
            {
                var taskStatus = _dedicatedTask?.Status;
                if (taskStatus == null || taskStatus == TaskStatus.RanToCompletion || taskStatus == TaskStatus.Canceled || taskStatus == TaskStatus.Faulted)
                    return;
            }
            Tracer.Debug("Waiting...", this, nameof(WaitForPendingTasks));
            // Otherwise blocks until the collection reports itself idle or done, or until the
            // session is cancelled.
            _taskCollection.WaitForCollectionToBeIdleOrDone(Cancellation);
            Tracer.Debug("Proceeding...", this, nameof(WaitForPendingTasks));
        }
        #endregion

        #region TaskScheduler implementation
        /// <summary>
        /// Exposes the queued tasks; the collection enumerates them as key/task pairs.
        /// </summary>
        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return _taskCollection.Select(keyAndItem => keyAndItem.Item2);
        }

        /// <summary>
        /// hasKey only changes the trace message. The stopwatch is resumed and paused around each
        /// run, so ExecuteTasksTime totals all execution time. If TryExecuteTask returns false for
        /// a task that was already run, that case is only traced.
        /// </summary>
        private void ExecuteTask(T key, Task task, bool hasKey)
        {
            try
            {
                Statistics.ExecuteTasksTime.Start();
                if (!TryExecuteTask(task))
                    Tracer.Debug($"Task for {(hasKey ? "key " + key : "no key")} has already been invoked", this, nameof(ExecuteTask));
            }
            finally
            {
                Statistics.ExecuteTasksTime.Stop();
            }
        }

        /// <summary>
        /// Used by the immediate path, where the task has no PerTaskParams.
        /// </summary>
        private void ExecuteTask(PerTaskParams taskParams, Task task)
        {
            if (taskParams == null)
                ExecuteTask(default(T), task, false);
            else
                ExecuteTask(taskParams.Key, task, true);
        }

        /// <summary>
        /// Reported as 1 because queued tasks run one at a time on the single dedicated task.
        /// </summary>
        public override int MaximumConcurrencyLevel { get { return 1; } }

        /// <summary>
        /// Double-checked lock: the unlocked null test keeps the common path lock-free, and the
        /// locked test makes sure only one dedicated task is ever created.
        /// </summary>
        private void EnsureDedicatedTaskIsStarted()
        {
            if (_dedicatedTask == null)
                lock (_monitor)
                    if (_dedicatedTask == null)
                    {
                        // Once adding is completed, through Dispose or a completion call, the
                        // consumer can no longer be started. Queuing then fails with
                        // ObjectDisposedException, which QueueTask treats as fatal.
                        if (_taskCollection.IsAddingCompleted)
                            throw new ObjectDisposedException(nameof(SerialPriorityScheduler<T>));

                        // LongRunning hints that this loop, which blocks while waiting for work,
                        // should get its own thread rather than a thread-pool slot.
                        _dedicatedTask = new Task(DedicatedTask, Cancellation, TaskCreationOptions.LongRunning);

                        _dedicatedTask.Start();
                    }
        }

        /// <summary>
        /// Adds a <see cref="Task"/> to the scheduler. This method is only used by the .NET Framework
        /// infrastructure; it is not meant to be used from user code.
        /// </summary>
        /// <param name="task">
        /// The <see cref="Task"/> to be scheduled.
        /// </param>
        protected override void QueueTask(Task task)
        {
            try
            {
                // The AsyncState set by TaskFactory or the keyed CreateContinueWith overloads
                // decides the path. Any other state, including a continuation's inherited
                // non-PerTaskParams state, counts as unkeyed.
                var taskParams = task.AsyncState as PerTaskParams;
                if (taskParams == null)
                {
                    // On the dedicated flow, the task runs nested inside the task that is
                    // currently executing instead of being queued.
                    if (IsCalledFromDedicatedTask.Value)
                    {
                        // if we came here from inside of a ContinueWith within of a regular task, we execute it right away
                        // make sure the task has already completed before calling this function
                        Statistics.TasksExecutedImmediately++;
                        ExecuteTask(taskParams, task);
                    }
                    else
                    {
                        // From other threads, the consumer is started first, and then the task is
                        // added with AddNextInSweep instead of by key.
                        EnsureDedicatedTaskIsStarted();
                        Interlocked.Increment(ref Statistics.TasksQueuedNextInSweep);
                        _taskCollection.AddNextInSweep(task, Cancellation);
                    }
                    return;
                }
                // The dedicated task is the only caller of TakeNextTask, so a bounded Add made
                // there could wait for room that only this same loop can free.
                if (IsCalledFromDedicatedTask.Value)
                {
                    // if we came here from inside of a ContinueWith within of a regular task, we are allowed to bypass size checking
                    // make sure the task has already completed before calling this function
                    Statistics.TasksQueuedByKeyForced++;
                    _taskCollection.ForceAdd(taskParams.Key, task);
                }
                else
                {
                    EnsureDedicatedTaskIsStarted();
                    Interlocked.Increment(ref Statistics.TasksQueuedByKey);
                    _taskCollection.Add(taskParams.Key, task, Cancellation);
                }
            }
            catch (Exception e)
            {
                // Any queuing failure is logged as fatal together with the task's state, and the
                // session is aborted through its cancellation source. The exception still
                // propagates to the code that started or continued the task.
                Tracer.Fatal("Failed to queue task", task?.AsyncState, e, this, nameof(QueueTask));
                _abortableSessionContext.SessionAbortCancellationSource.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Determines whether the provided <see cref="Task"/> can be executed synchronously
        /// in this call, and if it can, executes it.
        /// </summary>
        /// <param name="task">The <see cref="Task"/> to be executed.</param>
        /// <param name="taskWasPreviouslyQueued">A Boolean denoting whether or not task has previously been
        /// queued. If this parameter is True, then the task may have been previously queued (scheduled); if
        /// False, then the task is known not to have been queued, and this call is being made in order to
        /// execute the task inline without queuing it.</param>
        /// <returns>A Boolean value indicating whether the task was executed inline.</returns>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Never runs a task inline, so Wait or RunSynchronously on another thread cannot run a
            // task outside the dedicated task. QueueTask's immediate path is the only place work
            // runs outside the loop order.
            return false;
        }

        /// <summary>
        /// A false result ends the loop in DedicatedTask. The wait is timed into WaitForTasksTime.
        /// </summary>
        private bool TakeNextTask(out T key, out Task task)
        {
            try
            {
                Statistics.WaitForTasksTime.Start();
                return _taskCollection.TakeNextInSweep(out key, out task, Cancellation);
            }
            finally
            {
                Statistics.WaitForTasksTime.Stop();
            }
        }

        /// <summary>
        /// Called from a dedicated task thread
        /// </summary>
        private void DedicatedTask()
        {
            // Set before anything runs, so every task executed by this loop, and any continuation
            // queued while it runs, sees the flag.
            IsCalledFromDedicatedTask.Value = true;

            try
            {
                Tracer.Debug("Task started", this, nameof(DedicatedTask));
                Statistics.TotalTaskTime.Start();
                while (TakeNextTask(out T key, out Task task))
                {
                    Statistics.TasksExecuted++;
                    ExecuteTask(key, task, true);
                }
                Tracer.Debug("Task ending gracefully", this, nameof(DedicatedTask));
            }
            catch (Exception failure)
            {
                // Failures are logged and rethrown, which faults the dedicated task; callers of
                // CompleteAndWaitForTasks then see the failure.
                Tracer.Warn("Task failed", failure, this, nameof(DedicatedTask));
                throw;
            }
            finally
            {
                Statistics.TotalTaskTime.Stop();
                // Count reports any tasks still queued that this loop will no longer run.
                Tracer.Debug($"Task ended ({_taskCollection.Count} tasks are still queued)", this, nameof(DedicatedTask));
            }
        }

        /// <summary>
        /// Only completes adding and does not wait for queued tasks. The lock orders it against the
        /// lazy start, so a later attempt to queue a task gets ObjectDisposedException instead of
        /// starting a new consumer.
        /// </summary>
        public void Dispose()
        {
            lock (_monitor)
                CompleteQueuingTasks();
        }

        #region ISchedulerTaskFactory
        /// <summary>
        /// Wraps the action in a task whose AsyncState is a PerTaskParams, so starting the task
        /// routes it through QueueTask's keyed path.
        /// </summary>
        public Task CreateTask(T key, Action action, TaskCreationOptions creationOptions = TaskCreationOptions.None, bool startTask = true)
        {
            return CreateTask(() => TaskFactory(key, action, creationOptions), startTask);
        }

        public Task<TResult> CreateTask<TResult>(T key, Func<TResult> func, TaskCreationOptions creationOptions = TaskCreationOptions.None, bool startTask = true)
        {
            return CreateTask(() => TaskFactory<TResult>(key, func, creationOptions), startTask);
        }

        /// <summary>
        /// A null action yields a task that does nothing, whereas the Func overload throws on a
        /// null func.
        /// </summary>
        private Task TaskFactory(T key, Action action, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            return new Task(_ => { action?.Invoke(); }, new PerTaskParams(key), Cancellation, creationOptions);
        }

        private Task<TResult> TaskFactory<TResult>(T key, Func<TResult> func, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            if (func == null) throw new ArgumentNullException(nameof(func));
            return new Task<TResult>(_ => func(), new PerTaskParams(key), Cancellation, creationOptions);
        }

        /// <summary>
        /// Starting the task on this scheduler calls QueueTask, which queues it or runs it at once;
        /// with startTask false, the task is returned unstarted. An InvalidOperationException from
        /// Start is logged, turned into OperationCanceledException if the session is cancelled, and
        /// otherwise rethrown. The check after Start also throws on cancellation even though the
        /// task may already be queued.
        /// </summary>
        private TResult CreateTask<TResult>(Func<TResult> taskFactory, bool startTask = true) where TResult : Task
        {
            TResult task = taskFactory();
            if (startTask)
            {
                try
                {
                    task.Start(this);
                }
                catch (InvalidOperationException e)
                {
                    Tracer.Warn($"Failed to start task, state={task.Status}", e, this, nameof(CreateTask));
                    Cancellation.ThrowIfCancellationRequested();
                    throw;
                }
            }
            Cancellation.ThrowIfCancellationRequested();
            return task;
        }

        /// <summary>
        /// The asyncState given here becomes the continuation's AsyncState, which is what QueueTask
        /// inspects to choose between keyed and unkeyed queuing.
        /// </summary>
        private Task CreateContinueWith(Task antecedentTask, object asyncState, Action<Task> continuationAction, TaskContinuationOptions continuationOptions = TaskContinuationOptions.None)
        {
            var task = antecedentTask.ContinueWith(
                (task1, _) => { continuationAction?.Invoke(task1); },
                asyncState, Cancellation, continuationOptions, this);
            Cancellation.ThrowIfCancellationRequested();
            return task;
        }

        private Task CreateContinueWith<TResult>(Task<TResult> antecedentTask, object asyncState, Action<Task<TResult>> continuationAction, TaskContinuationOptions continuationOptions = TaskContinuationOptions.None)
        {
            var task = antecedentTask.ContinueWith(
                (task1, _) => { continuationAction?.Invoke(task1); },
                asyncState, Cancellation, continuationOptions, this);
            Cancellation.ThrowIfCancellationRequested();
            return task;
        }

        public Task CreateContinueWith(Task antecedentTask, T key, Action<Task> continuationAction, TaskContinuationOptions continuationOptions = TaskContinuationOptions.None)
        {
            return CreateContinueWith(antecedentTask, new PerTaskParams(key), continuationAction, continuationOptions);
        }

        public Task CreateContinueWith<TResult>(Task<TResult> antecedentTask, T key, Action<Task<TResult>> continuationAction, TaskContinuationOptions continuationOptions = TaskContinuationOptions.None)
        {
            return CreateContinueWith(antecedentTask, new PerTaskParams(key), continuationAction, continuationOptions);
        }

        /// <summary>
        /// Reuses the antecedent's AsyncState, so a continuation of a keyed task is queued under
        /// the same key and a continuation of an unkeyed task stays unkeyed.
        /// </summary>
        public Task CreateContinueWith(Task antecedentTask, Action<Task> continuationAction, TaskContinuationOptions continuationOptions = TaskContinuationOptions.None)
        {
            return CreateContinueWith(antecedentTask, antecedentTask.AsyncState, continuationAction, continuationOptions);
        }

        /// <summary>
        /// No state is attached, so QueueTask always treats this continuation as unkeyed.
        /// </summary>
        public Task CreateContinueWhenAll(Action<Task[]> continuationAction, TaskContinuationOptions continuationOptions, params Task[] antecedentTasks)
        {
            return Task.Factory.ContinueWhenAll(antecedentTasks, continuationAction, Cancellation, continuationOptions, this);
        }
        #endregion
        #endregion

        public void RenderTo(IDictionary<string, object> props)
        {
            props["SweepCount"] = SweepCount;
            props["Statistics"] = Statistics;
        }
    }
}
