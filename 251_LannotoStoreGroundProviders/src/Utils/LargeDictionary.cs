/*
 * Every key operation goes through PartitionOf to a single inner dictionary. Keys, Values, Count,
 * enumeration and CopyTo walk all partitions in index order. CalcPartition has to return a value
 * from 0 to PartitionSize - 1, and the same value for keys the comparer treats as equal. Otherwise
 * a lookup misses an entry that was added, or the array index throws.
 */
namespace Lannoto.Store.Ground.Providers.Utils
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Lannoto.Common.Core.Collections;

    /// <summary>
    /// A dictionary split into one dictionary per partition of the key, so that millions of entries
    /// never need one huge bucket array.
    /// </summary>
    public class LargeDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        private readonly IKeyPartitioner<TKey> _partitioner;
        private readonly Dictionary<TKey, TValue>[] _partitions;

        public LargeDictionary(IKeyPartitioner<TKey> partitioner, IEqualityComparer<TKey> comparer)
        {
            _partitioner = partitioner;
            // PartitionSize is the number of inner dictionaries. All of them share the one
            // comparer.
            _partitions = new Dictionary<TKey, TValue>[partitioner.PartitionSize];
            for (var i = 0; i < _partitions.Length; i++)
            {
                _partitions[i] = new Dictionary<TKey, TValue>(comparer);
            }
        }

        private Dictionary<TKey, TValue> PartitionOf(TKey key) => _partitions[_partitioner.CalcPartition(key)];

        public TValue this[TKey key]
        {
            get => PartitionOf(key)[key];
            set => PartitionOf(key)[key] = value;
        }

        /// <summary>
        /// Keys and Values are copied into new lists on each access. They do not follow later
        /// changes, and each access costs time in proportion to the entry count.
        /// </summary>
        public ICollection<TKey> Keys => _partitions.SelectMany(p => p.Keys).ToList();

        public ICollection<TValue> Values => _partitions.SelectMany(p => p.Values).ToList();

        /// <summary>
        /// The count is summed over all partitions each time it is read.
        /// </summary>
        public int Count => _partitions.Sum(p => p.Count);

        public bool IsReadOnly => false;

        public void Add(TKey key, TValue value) => PartitionOf(key).Add(key, value);

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public void Clear()
        {
            foreach (var partition in _partitions)
            {
                partition.Clear();
            }
        }

        public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)PartitionOf(item.Key)).Contains(item);

        public bool ContainsKey(TKey key) => PartitionOf(key).ContainsKey(key);

        /// <summary>
        /// Pairs are written one after another from arrayIndex on, in enumeration order.
        /// </summary>
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            foreach (var pair in this)
            {
                array[arrayIndex++] = pair;
            }
        }

        public bool Remove(TKey key) => PartitionOf(key).Remove(key);

        public bool Remove(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)PartitionOf(item.Key)).Remove(item);

        public bool TryGetValue(TKey key, out TValue value) => PartitionOf(key).TryGetValue(key, out value);

        /// <summary>
        /// Pairs come partition by partition, each in its inner dictionary's own order. Changing an
        /// entry during enumeration makes that dictionary's enumerator throw.
        /// </summary>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _partitions.SelectMany(p => p).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
