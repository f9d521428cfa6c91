/*
 * Collects faulted or canceled tasks so their failures can be rethrown later, at a point the
 * caller chooses. CaptureDeferredFailureIfAny traces such a task and stores it under the monitor
 * lock. ThrowDeferredFailuresIfAny later takes the stored tasks and waits on them, which rethrows
 * their exceptions. After that the list is null, so later failures are only traced, not kept.
 */
using Lannoto.Common.Core.BetterThreading;
using Lannoto.Common.Tracing;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Lannoto.Store.Kernel.Concurrency
{
    public sealed class TaskFailureHandler
    {
        private readonly BetterMonitor deferredMonitor = new BetterMonitor();
        /// <summary>
        /// Volatile so the unlocked check in ThrowDeferredFailuresIfAny sees a set made under the
        /// lock; nothing resets it to false.
        /// </summary>
        private volatile bool deferredFailure = false;
        private List<Task> deferredFailures = new List<Task>();

        public bool CaptureDeferredFailureIfAny(
            Task task,
            Object caller = null,
            [CallerMemberName] string memberName = null,
            Object traceDetail = null)
        {
            // Tasks that completed or are still running count as no failure, and the method
            // returns false for them.
            if (task.IsFaulted || task.IsCanceled)
            {
                lock (deferredMonitor)
                {
                    // Null means the failures were already taken for throwing, so this one can
                    // only be traced.
                    if (deferredFailures == null)
                    {
                        Tracer.Error(
                            $"{memberName} ended in state {task.Status}, failure cannot be captured",
                            traceDetail,
                            task.IsCanceled ? null : task.Exception,
                            caller ?? this, memberName);
                    }
                    else
                    {
                        Tracer.Error(
                            $"{memberName} ended in state {task.Status}, capturing failure",
                            traceDetail,
                            task.IsCanceled ? null : task.Exception,
                            caller ?? this,
                            memberName);
                        deferredFailures.Add(task);
                        deferredFailure = true;
                    }
                }
                // True for any faulted or canceled task, whether it was stored or not.
                return true;
            }
            return false;
        }

        public void ThrowDeferredFailuresIfAny(object caller = null, [CallerMemberName] string memberName = null)
        {
            if (deferredFailure)
            {
                Tracer.Warn("There are deferred failures!", caller, memberName);
                ThrowDeferredFailures(caller, memberName);
            }
        }

        private void ThrowDeferredFailures(
            Object caller = null,
            [CallerMemberName] string memberName = null)
        {
            Task[] deferredTasks = null;
            lock (deferredMonitor)
            {
                // The list is taken at most once; a later caller finds it null and throws nothing.
                if (deferredFailure && deferredFailures != null)
                {
                    deferredTasks = deferredFailures.ToArray();
                    deferredFailures = null;
                }
            }

            if (deferredTasks != null)
            {
                Tracer.Warn($"Throwing {deferredTasks.Length} deferred failures", caller ?? this, memberName);
                // WaitAll rethrows the tasks' failures as an AggregateException; canceled tasks
                // alone also make it throw.
                Task.WaitAll(deferredTasks);
            }
        }
    }
}
