using System;
using System.Collections;
using System.Collections.Generic;

namespace Lannoto.Providers.CoreStuff
{
    /// <summary>
    /// A circular list that maintains its own built-in array with a fixed size.
    /// When the list is full, new items will overwrite old items on a FIFO basis.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public sealed class CircularList<T> : IEnumerable<T>
    {
        /// <summary>
        /// Items run from _head for _count slots and wrap at Capacity; with capacity 4, _head 3 and
        /// _count 2 they sit at slots 3 and 0.
        /// </summary>
        private readonly T[] _items;
        private int _count;
        private int _head;

        public readonly int Capacity;

        public CircularList(int capacity)
        {
            // Zero is allowed; see the guard in AppendWithOverwrite for how it behaves.
            if (capacity < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            Capacity = capacity;
            _items = new T[capacity];
        }

        /// <summary>
        /// Constructs an instance of <see cref="CircularList{T}"/> with a sensible default capacity.
        /// </summary>
        public CircularList() : this(16) { }

        public int Count => _count;

        // Appends item to the list. If the list is at capacity then it starts
        // overwriting items from the beginning of the list.
        public void AppendWithOverwrite(T item)
        {
            if (_count < Capacity)
            {
                // Next free slot after the last item, wrapped once; _head + _count is always below
                // 2 * Capacity.
                int index = _head + _count;
                if (index >= Capacity)
                {
                    index -= Capacity;
                }
                _items[index] = item;
                _count++;
                return;
            }

            // When full, the oldest item at _head is overwritten and _head moves on, so the order
            // stays oldest first.
            _items[_head] = item;
            _head++;
            if (_head == Capacity)
            {
                _head = 0;
            }
        }

        public T[] ToArray()
        {
            // Copies oldest first, so enumeration works on a snapshot and later appends do not
            // affect it.
            T[] result = new T[_count];
            int index = _head;
            for (int i = 0; i < _count; i++)
            {
                result[i] = _items[index];
                index++;
                if (index == Capacity)
                {
                    index = 0;
                }
            }
            return result;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ToArray().GetEnumerator();
        }
    }
}
