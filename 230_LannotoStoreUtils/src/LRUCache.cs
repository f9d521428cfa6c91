/*
 * Holds up to a fixed number of int-keyed values, built on demand by a factory and passed to a
 * release callback when evicted, removed or cleared. A dictionary maps each key to its node in a
 * list ordered from most to least recently used, so moves and tail evictions need no search. The
 * last key returned is remembered so repeating it skips the dictionary.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;

namespace Lannoto.Store.Utils
{
    public sealed class LRUCache<TValue> : Releasable where TValue: class
    {
        private readonly int _capacity;
        private readonly Func<int, TValue> _valueFactory;
        private readonly Action<int, TValue> _onRelease;
        private readonly string _label;
        private readonly Dictionary<int, LinkedListNode<(int, TValue)>> _entriesMap = new Dictionary<int, LinkedListNode<(int, TValue)>>();
        private LinkedList<(int, TValue)> _entries = new LinkedList<(int, TValue)>();
        private int _mruKey = -1;

        public LRUCache(int capacity, Func<int, TValue> valueFactory, Action<int, TValue> onRelease, string label = null)
        {
            _capacity = capacity;
            _valueFactory = valueFactory;
            _onRelease = onRelease;
            _label = label ?? "LRU";
        }

        public TValue GetOrAdd(int key)
        {
            // -1 means no last key, so key -1 always takes the full path; a repeat of any other
            // last key returns the list head directly.
            if (key != _mruKey || key == -1)
            {
                var entry = _entriesMap.GetOrAdd(key, () =>
                    {
                        // Eviction runs before the factory: with capacity 2 holding 2 (front) and
                        // 1, a miss on 3 releases 1 first.
                        AllocateSpaceIfNecessary();
                        return new LinkedListNode<(int, TValue)>((key, _valueFactory(key)));
                    }
                );
                SetMostRecentlyUsed(entry);
            }

            return _entries.First.Value.Item2;
        }

        private void AllocateSpaceIfNecessary()
        {
            if (_entries.Count == _capacity)
            {
                var entry = _entries.Last;
                _entries.RemoveLast();
                _entriesMap.Remove(entry.Value.Item1);
                _onRelease(entry.Value.Item1, entry.Value.Item2);
            }
        }
        
        private void SetMostRecentlyUsed(LinkedListNode<(int, TValue)> entry)
        {
            // A new node has no list; an existing one is unlinked first because AddFirst rejects a
            // node already in a list.
            if (entry.List != null)
                _entries.Remove(entry);
            _entries.AddFirst(entry);
            _mruKey = entry.Value.Item1;
        }

        public bool TryRemove(int key)
        {
            if (_entriesMap.TryGetValue(key, out var entry))
            {
                // The callback runs first; if it throws, the entry stays cached.
                _onRelease(entry.Value.Item1, entry.Value.Item2);
                _entriesMap.Remove(key);
                _entries.Remove(entry);
                if (_mruKey == entry.Value.Item1)
                {
                    // Otherwise the fast path in GetOrAdd would return another key's value for the
                    // removed key.
                    _mruKey = _entries.First?.Value.Item1 ?? -1;
                }

                return true;
            }

            return false;
        }

        public override void Release()
        {
            List<System.Runtime.ExceptionServices.ExceptionDispatchInfo> errors = null;
            // Failures are logged and kept so every entry is still released; they are thrown
            // together after clearing.
            foreach (var cacheValuePair in _entriesMap)
            {
                try
                {
                    _onRelease(cacheValuePair.Value.Value.Item1, cacheValuePair.Value.Value.Item2);
                }
                catch (Exception ex)
                {
                    Tracer.Error($"({_label}) Error while releasing entry {cacheValuePair.Key}", ex, this);
                    CollectionHelpers.AddToNullableList(ref errors, System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex));
                }
            }

            Tracer.Debug($"({_label}) Released {_entriesMap.Count} entries", this);

            _entriesMap.Clear();
            _entries.Clear();
            _mruKey = -1;

            if (errors != null)
                errors.ThrowAsSingleExceptionIfAny();
        }
    }
}
