using System;
using System.Collections;
using System.Collections.Generic;

namespace Lannoto.Common.Core.Collections
{
    /// <summary>
    /// Reuses items between threads. Enumerating gives every item the pool has made, in use or
    /// not.
    /// </summary>
    public class Pool<T> : IEnumerable<T>
    {
        private readonly Func<T> factory;
        private readonly Action<T> reset;
        private readonly Stack<T> free = new Stack<T>();
        private readonly List<T> all = new List<T>();

        /// <summary>
        /// Makes initialCount items at once; reset, if any, runs on each released item.
        /// </summary>
        public Pool(Func<T> factory, Action<T> reset = null, int initialCount = 0)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
            this.reset = reset;
            for (int i = 0; i < initialCount; i++)
            {
                free.Push(Create());
            }
        }

        /// <summary>
        /// A free item, or a new one when none is free.
        /// </summary>
        public T ObtainItem()
        {
            lock (free)
            {
                return free.Count > 0 ? free.Pop() : Create();
            }
        }

        public void ReleaseItem(T item)
        {
            reset?.Invoke(item);
            lock (free)
            {
                free.Push(item);
            }
        }

        private T Create()
        {
            T item = factory();
            lock (free)
            {
                all.Add(item);
            }
            return item;
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (free)
            {
                return new List<T>(all).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
