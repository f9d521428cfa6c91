/*
 * Moves items from one or more sources into one sink, with one long-running task per source. Tasks
 * are built in the constructor but started only when the session state changes to Prepare; each
 * worker spins until the state leaves Prepare, then fetches and puts items while the state stays
 * Running and its source still yields. A shared countdown lets the worker that brings it to zero
 * call CompletePut, and only if the session is still Running. Worker exceptions are passed to the
 * session through SetError.
 */
using Lannoto.Common.Tracing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Store.Tubes
{
    public class Pump<TItem> : Tube
    {
        readonly private ITubeSink<TItem> tubeSink;
        readonly private Task[] tasks;
        /// <summary>
        /// Starts at the number of sources and is decremented once in each worker's finally block,
        /// so only one worker sees it reach zero.
        /// </summary>
        private int activeTasks;
        /// <summary>
        /// Used only to number workers in trace output, starting at 1.
        /// </summary>
        private int startedTasks;

        public Pump(TubeSession session, IList<ITubeSource<TItem>> tubeSources, ITubeSink<TItem> tubeSink) : base(session)
        {
            if (tubeSources == null)
                throw new ArgumentNullException(nameof (tubeSources));
            // An empty list is rejected so at least one worker exists to drive the countdown; a
            // null sink is allowed and puts are then skipped.
            if (tubeSources.Count <= 0)
                throw new ArgumentOutOfRangeException(nameof (tubeSources));

            this.tubeSink = tubeSink;
            tasks = new Task[tubeSources.Count];
            activeTasks = tasks.Length;
            for (int i = 0; i < tasks.Length; i++)
            {
                // Copied into a local so each lambda captures its own source rather than the
                // shared loop index, which would be past the end when the task runs.
                var tubeSource = tubeSources[i];
                tasks[i] = new Task(() => Worker(tubeSource), session.CancellationToken, TaskCreationOptions.LongRunning);
            }
            session.StateChangedEvent.AddHandler(OnStateChangedEvent);
            session.ShutdownEvent.AddHandler(OnShutdownEvent);
        }

        public Pump(TubeSession session, ITubeSource<TItem> tubeSource, ITubeSink<TItem> tubeSink) : this(session, new[] { tubeSource }, tubeSink)
        {
        }

        private void OnStateChangedEvent(object sender, TubeSession.StateChangedEventArgs args)
        {
            _ = TaskScheduler.Current;
            if (args.NewState == TubeSession.Status.Prepare)
            {
                foreach (var task in tasks)
                {
                    task.Start();
                }
            }
        }

        private void OnShutdownEvent(object sender, EventArgs args)
        {
            // Only started tasks are waited on, because a task still in Created state would never
            // finish and the wait would run out the full time.
            if (!Task.WaitAll((from t in tasks where t.Status != TaskStatus.Created select t).ToArray(), Session.Options.JoinTasksWaitTime))
            {
                Tracer.Warn("Timed out waiting for all tasks to finish", TraceCaller);
            }
            foreach (var task in tasks)
            {
                try
                {
                    // Dispose throws for tasks that have not completed, such as unstarted or
                    // timed-out ones, so those errors are ignored.
                    task.Dispose();
                }
                catch
                {
                    // ignore
                }
            }
        }

        private void Worker(ITubeSource<TItem> tubeSource)
        {
            var taskId = -1;
            try
            {
                taskId = Interlocked.Increment(ref startedTasks);
                Tracer.Debug($"Start task {taskId} (id={Task.CurrentId})", TraceCaller, "Worker");
                // Busy-waits without sleeping; cancellation during this wait ends the worker
                // through the catch block.
                while (Session.State == TubeSession.Status.Prepare)
                {
                    Session.CancellationToken.ThrowIfCancellationRequested();
                }
                TItem item;
                var localState = Session.State;
                while (localState == TubeSession.Status.Running && tubeSource.Fetch(out item))
                {
                    tubeSink?.Put(item);
                    localState = Session.State;
                }
                Tracer.Debug($"Finished task {taskId}", TraceCaller);
            }
            catch (Exception ex)
            {
                Tracer.Debug($"Task {taskId} failed", ex, TraceCaller);
                Session.SetError(ex);
            }
            finally
            {
                var remainingTasks = Interlocked.Decrement(ref activeTasks);
                var localState = Session.State;
                Tracer.Debug($"Tasks remaining: {remainingTasks}, state: {localState}", TraceCaller);
                // With three sources the counter goes 3, 2, 1, 0; only the worker reaching 0
                // completes the sink, and not if the session has left Running.
                if (remainingTasks == 0 && localState == TubeSession.Status.Running)
                {
                    Tracer.Debug("Completing sink put", TraceCaller);
                    try
                    {
                        tubeSink?.CompletePut();
                    }
                    catch (Exception e)
                    {
                        Tracer.Warn("Failed CompletePut", e, TraceCaller);
                    }
                }
            }
        }
    }
}
