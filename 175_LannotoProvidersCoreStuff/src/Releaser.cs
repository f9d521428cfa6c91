/*
 * Collects labelled release actions under a lock and runs them in reverse order when released. Add
 * and the typed helpers append, RemoveAll drops matching entries, and Release swaps the list out
 * so it runs once. After that, Add throws ObjectDisposedException and RemoveAll returns 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using Lannoto.Common.Utils;

namespace Lannoto.Providers.CoreStuff
{
    public sealed class Releaser : Releasable
    {
        private readonly object _monitor = new object();
        /// <summary>
        /// Release sets this to null, and a null list marks the releaser as released.
        /// </summary>
        private List<(string, Action)> _items = new List<(string, Action)>();

        public Releaser()
        { }

        public void Add(Action action, string label = null)
        {
            // A null action is ignored rather than rejected.
            if (action != null)
            {
                lock (_monitor)
                {
                    if (_items == null)
                    {
                        throw new ObjectDisposedException(nameof(Releaser));
                    }
                    _items.Add((label, action)); // Queued in the order delivered, LIFO on destruction.
                }
            }
        }

        public int RemoveAll(Predicate<(string,Action)> predicate)
        {
            lock (_monitor)
            {
                return _items?.RemoveAll(predicate) ?? 0;
            }
        }

        /// <summary>
        /// A null label matches the actions that were added without a label.
        /// </summary>
        public int RemoveAll(string label) => RemoveAll(item => item.Item1 == label);

        public int RemoveAll() => RemoveAll(_ => true);

        public void AddReleasable(IReleasable releaseable, string label = null)
        {
            if (releaseable != null)
            {
                Add(releaseable.Release, label);
            }
        }

        public void AddDisposable(IDisposable disposable, string label = null)
        {
            if (disposable != null)
            {
                Add(disposable.Dispose, label);
            }
        }

        public void AddReleaseableOrDisposable(object item, string label = null)
        {
            if (item != null)
            {
                // IReleasable is checked first, so an object that implements both interfaces is
                // registered only through Release.
                if (item is IReleasable releasable)
                {
                    AddReleasable(releasable, label);
                }
                else if (item is IDisposable disposable)
                {
                    AddDisposable(disposable, label);
                }
                else
                {
                    throw new ArgumentException("Argument is neither releasable nor disposable", nameof(item));
                }
            }
        }

        /*
         * Runs all release actions in the reverse order they were added.
         * Releasing can throw only if any release action throws; all actions are still run first.
         */
        public override void Release()
        {
            List<(string, Action)> items;
            // The list is taken under the lock but run outside it, so a slow action does not block
            // Add or RemoveAll, and those calls then see null.
            lock (_monitor)
            {
                items = _items;
                _items = null;
            }
            if (items != null)
            {
                List<ExceptionDispatchInfo> edis = null;
                // Every action runs even if an earlier one threw; adding A, B and C runs C, B, A.
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        items[i].Item2();
                    }
                    catch (Exception ex)
                    {
                        if (edis == null)
                        {
                            edis = new List<ExceptionDispatchInfo>();
                        }
                        edis.Add(ExceptionDispatchInfo.Capture(ex));
                    }
                }
                items.Clear();
                if (edis != null)
                {
                    // Throw rethrows a single failure with its original stack trace and never
                    // returns, so the AggregateException is built only for two or more failures,
                    // in run order.
                    if (edis.Count == 1)
                    {
                        edis[0].Throw();
                    }
                    throw new AggregateException(edis.Select(edi => edi.SourceException));
                }
            }
        }
    }
}
