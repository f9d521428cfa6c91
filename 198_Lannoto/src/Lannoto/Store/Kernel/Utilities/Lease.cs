/*
 * Wraps an instance in an ILease whose Dispose passes that instance to a callback; the callback is
 * required, and later Dispose calls do nothing.
 */
using System;
using System.Threading;
using Lannoto.Common.Tracing.Factories;

namespace Lannoto.Store.Kernel.Utilities
{
    /// <summary>
    /// Leases whose disposal hands the instance to an action, once: a second Dispose does nothing.
    /// </summary>
    public static class Lease
    {
        public static ILease<T> Create<T>(T instance, Action<T> onDispose) => new ActionLease<T>(instance, onDispose);

        private sealed class ActionLease<T> : ILease<T>
        {
            private Action<T> onDispose;

            public ActionLease(T instance, Action<T> onDispose)
            {
                Instance = instance;
                this.onDispose = onDispose ?? throw new ArgumentNullException(nameof(onDispose));
            }

            public T Instance { get; }

            public void Dispose()
            {
                // Swapping the field to null atomically means that even two threads disposing at
                // once run the action only once.
                Interlocked.Exchange(ref onDispose, null)?.Invoke(Instance);
            }
        }
    }
}
