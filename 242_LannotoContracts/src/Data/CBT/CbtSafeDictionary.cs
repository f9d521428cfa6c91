namespace Lannoto.Contracts.Data.CBT
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Thread safe dictionary
    /// </summary>
    public class CbtSafeDictionary<TK, TV> : IDictionary<TK, TV>
    {
        /// <summary>
        /// Store lock object
        /// </summary>
        private readonly object storeLock = new object();

        /// <summary>
        /// Store
        /// </summary>
        private readonly Dictionary<TK, TV> store = new Dictionary<TK, TV>();

        /// <summary>
        /// Add item to store
        /// </summary>
        /// <param name="key">Item key</param>
        /// <param name="value">Item value</param>
        public void Add(TK key, TV value)
        {
            // Add on the inner dictionary throws for a duplicate key, and this wrapper does not
            // catch it; use the indexer setter to overwrite.
            lock (this.storeLock)
            {
                this.store.Add(key, value);
            }
        }

        /// <summary>
        /// Check if store contains key
        /// </summary>
        /// <param name="key">Key to check</param>
        /// <returns>True if key exists, False otherwise</returns>
        public bool ContainsKey(TK key)
        {
            lock (this.storeLock)
            {
                return this.store.ContainsKey(key);
            }
        }

        /// <summary>
        /// Keys
        /// </summary>
        public ICollection<TK> Keys
        {
            get
            {
                lock (this.storeLock)
                {
                    // This returns a read-only copy of the keys taken under the lock, so reading it
                    // after the lock is released does not touch the store.
                    return new List<TK>(this.store.Keys).AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Remove item from store
        /// </summary>
        /// <param name="key">Key of item to remove</param>
        /// <returns>True on success, False otherwise</returns>
        public bool Remove(TK key)
        {
            lock (this.storeLock)
            {
                return this.store.Remove(key);
            }
        }

        /// <summary>
        /// Try get value from store
        /// </summary>
        /// <param name="key">Key to search for</param>
        /// <param name="value">Resulting value</param>
        /// <returns>True on success, False otherwise</returns>
        public bool TryGetValue(TK key, out TV value)
        {
            lock (this.storeLock)
            {
                return this.store.TryGetValue(key, out value);
            }
        }

        /// <summary>
        /// Values
        /// </summary>
        public ICollection<TV> Values
        {
            get
            {
                lock (this.storeLock)
                {
                    // This is a read-only copy of the values taken under the lock, so later
                    // enumeration does not touch the store.
                    return new List<TV>(this.store.Values).AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Value indexer
        /// </summary>
        /// <param name="key">Key</param>
        /// <returns>Value</returns>
        public TV this[TK key]
        {
            get
            {
                lock (this.storeLock)
                {
                    // A missing key throws KeyNotFoundException; use TryGetValue when the key may
                    // be absent.
                    return this.store[key];
                }
            }
            set
            {
                lock (this.storeLock)
                {
                    this.store[key] = value;
                }
            }
        }

        /// <summary>
        /// Add item to store
        /// </summary>
        /// <param name="item">Item to add</param>
        public void Add(KeyValuePair<TK, TV> item)
        {
            lock (this.storeLock)
            {
                this.store.Add(item.Key, item.Value);
            }
        }

        /// <summary>
        /// Clear store
        /// </summary>
        public void Clear()
        {
            lock (this.storeLock)
            {
                this.store.Clear();
            }
        }

        /// <summary>
        /// Check if store contains item
        /// </summary>
        /// <param name="item">Item to search for</param>
        /// <returns>True if item was found, False otherwise</returns>
        public bool Contains(KeyValuePair<TK, TV> item)
        {
            lock (this.storeLock)
            {
                return this.store.Contains(item);
            }
        }

        /// <summary>
        /// Copy collection to array
        /// </summary>
        /// <param name="array">Destination array</param>
        /// <param name="arrayIndex">Array index at which to copy to destination array</param>
        /// <remarks>Not thread safe, wrap in mutex before use!</remarks>
        public void CopyTo(KeyValuePair<TK, TV>[] array, int arrayIndex)
        {
            // This takes no lock, so callers must hold their own lock around it as the remarks
            // say; ToArray enumerates the dictionary and fails if another thread changes it
            // meanwhile.
            this.store.ToArray().CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Store count
        /// </summary>
        public int Count
        {
            get
            {
                lock (this.storeLock)
                {
                    return this.store.Count;
                }
            }
        }

        /// <summary>
        /// Read only
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Remove item from store
        /// </summary>
        /// <param name="item">Item to remove</param>
        /// <returns>True on success, False otherwise</returns>
        public bool Remove(KeyValuePair<TK, TV> item)
        {
            lock (this.storeLock)
            {
                // Only the key is matched, so a pair is removed even when its value differs from
                // the one in the store.
                return this.store.Remove(item.Key);
            }
        }

        /// <summary>
        /// Get enumerator
        /// </summary>
        /// <returns>Enumerator</returns>
        /// <remarks>Not thread safe, wrap in lock before use</remarks>
        public IEnumerator<KeyValuePair<TK, TV>> GetEnumerator()
        {
            // The enumerator walks the live dictionary without a lock; a concurrent write makes
            // MoveNext throw InvalidOperationException.
            return this.store.GetEnumerator();
        }

        /// <summary>
        /// Get enumerator
        /// </summary>
        /// <returns>Enumerator</returns>
        /// <remarks>Not thread safe, wrap in lock before use</remarks>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.store.GetEnumerator();
        }
    }
}
