namespace Lannoto.Providers.FileLevelRestore.OnePass
{
    using System.Collections.Generic;

    

    /// <summary>
    /// The least recently used entry is at lruList.First and the most recent at Last. cacheMap maps
    /// each key to its node, so hits and evictions never scan the list.
    /// </summary>
    public sealed class LruCache<TK, TV>
    {
        private readonly int capacity;
        private readonly Dictionary<TK, LinkedListNode<LruCacheItem<TK, TV>>> cacheMap;
        private readonly LinkedList<LruCacheItem<TK, TV>> lruList;

        /// <summary>
        /// Capacity must be at least 1. With 0, the first set finds the list empty and RemoveFirst
        /// throws InvalidOperationException.
        /// </summary>
        public LruCache(int capacity)
        {
            this.capacity = capacity;
            this.lruList = new LinkedList<LruCacheItem<TK, TV>>();
            this.cacheMap = new Dictionary<TK, LinkedListNode<LruCacheItem<TK, TV>>>();
        }

        public TV this[TK key]
        {
            get
            {
                LinkedListNode<LruCacheItem<TK, TV>> node;

                if (this.cacheMap.TryGetValue(key, out node))
                {
                    // A hit moves the node to the end, marking it most recently used.
                    this.lruList.Remove(node);
                    this.lruList.AddLast(node);

                    return node.Value.Value;
                }

                // Note: This is not quite right, as it is legitimate to have V contain null as a value; however,
                // for our purposes this is not an issue as we expect the value type V to be a compiled regex pattern
                // or somesuch, not strings or etc.
                return default(TV);
            }

            set
            {
                LinkedListNode<LruCacheItem<TK, TV>> existingNode;

                if (this.cacheMap.TryGetValue(key, out existingNode))
                {
                    this.lruList.Remove(existingNode);
                    this.cacheMap.Remove(key);
                }

                // One entry, the least recent, is evicted when full, so Count never exceeds
                // capacity after a set.
                if (this.cacheMap.Count >= this.capacity)
                {
                    var nodeToRemove = this.lruList.First;
                    this.lruList.RemoveFirst();
                    this.cacheMap.Remove(nodeToRemove.Value.Key);
                }

                var nodetoAdd = new LinkedListNode<LruCacheItem<TK, TV>>(new LruCacheItem<TK, TV>(key, value));
                this.lruList.AddLast(nodetoAdd);
                // Any earlier entry for the key was removed above, so Add never finds it already
                // cached.
                this.cacheMap.Add(key, nodetoAdd);
            }
        }
    }

    internal sealed class LruCacheItem<TK, TV>
    {
        public readonly TK Key;
        public readonly TV Value;

        public LruCacheItem(TK k, TV v)
        {
            this.Key = k;
            this.Value = v;
        }
    }
}
