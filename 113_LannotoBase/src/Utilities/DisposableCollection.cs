/*
 * Holds a list of IDisposable items behind the ICollection<T> interface and disposes each item
 * still in the list when the collection itself is disposed. Adding, removing and querying pass
 * straight to the inner List<T>, so only items present at Dispose time get disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Base.Utilities
{
    /// <summary>
    /// A collection of disposable objects that cleans itself (disposes objects) when its disposed
    /// </summary>
    public class DisposableCollection<T> : ICollection<T>, IDisposable where T : IDisposable
    {
        /// <summary>
        /// An internal collection instance
        /// </summary>
        private readonly List<T> collection;

        public DisposableCollection(IEnumerable<T> dispoables = null)
        {
            // A null argument gives an empty list; otherwise the items are copied into a new list,
            // so later changes to the source sequence are not seen here.
            if (dispoables == null)
            {
                collection = new List<T>();
            }
            else
            {
                collection = new List<T>(dispoables);                
            }
        }

        /// <summary>
        /// The cast to IEnumerable&lt;T&gt; sends the array to the other constructor instead of
        /// back to this one.
        /// </summary>
        public DisposableCollection(params T[] dispoables) : this((IEnumerable<T>)dispoables) { }

        #region ICollection Implementation

        public IEnumerator<T> GetEnumerator()
        {
            return collection.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(T item)
        {
            collection.Add(item);
        }

        public void Clear()
        {
            collection.Clear();
        }

        public bool Contains(T item)
        {
            return collection.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            collection.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removing or clearing only drops the reference; removed items are not disposed by this
        /// collection.
        /// </summary>
        public bool Remove(T item)
        {
            return collection.Remove(item);
        }

        public int Count
        {
            get { return collection.Count; }
        }

        public bool IsReadOnly
        {
            get { return ((ICollection<T>)collection).IsReadOnly; }
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// On Dispose of this collection, Dispose all of the objects that are contained in the collection.
        /// </summary>
        public void Dispose()
        {
            // Items are disposed in list order, and the list is not emptied afterwards.
            foreach (var dispoable in collection)
            {
                dispoable.Dispose();
            }
        }

        #endregion
    }
}
