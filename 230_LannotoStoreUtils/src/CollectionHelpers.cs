using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Store.Utils
{
    public static class CollectionHelpers
    {
        /// <summary>
        /// Initializes the list if it is <c>null</c> and adds the <paramref name="item"/> to the list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="item">The item to add to the list.</param>
        /// <param name="initList"></param>
        public static void AddToNullableList<T>(ref List<T> list, T item, Func<List<T>> initList)
        {
            // The factory runs only when the list is null; an existing list keeps its type and
            // capacity.
            if (list == null)
                list = initList();

            list.Add(item);
        }

        /// <summary>
        /// Initializes the list if it is <c>null</c> and adds the <paramref name="items"/> to the end of the list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="items">The collection whose elements should be added to the list.</param>
        /// <param name="initList"></param>
        public static void AddToNullableList<T>(ref List<T> list, IEnumerable<T> items, Func<List<T>> initList)
        {
            // Checked before the list is created, so a null items argument leaves a null list
            // unchanged.
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            if (list == null)
                list = initList();

            list.AddRange(items);
        }

        /// <summary>
        /// Initializes the list if it is <c>null</c> and adds the <paramref name="item"/> to the list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="item">The item to add to the list.</param>
        public static void AddToNullableList<T>(ref List<T> list, T item)
        {
            AddToNullableList(ref list, item, () => new List<T>());
        }

        /// <summary>
        /// Initializes the list if it is <c>null</c> and adds the <paramref name="items"/> to the end of the list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="items">The collection whose elements should be added to the list.</param>
        public static void AddToNullableList<T>(ref List<T> list, IEnumerable<T> items)
        {
            AddToNullableList(ref list, items, () => new List<T>());
        }

        /// <summary>
        /// Returns null if every argument is null or none is given. A leading null is skipped, but
        /// a null first entry followed by non-null ones still works because res stays null until a
        /// non-null one arrives.
        /// </summary>
        public static IEnumerable<T> ConcatAll<T>(params IEnumerable<T>[] enumerables)
        {
            IEnumerable<T> res = null;

            foreach (var enumerable in enumerables)
            {
                if (res == null)
                    res = enumerable;
                else if (enumerable != null)
                    res = res.Concat(enumerable);
            }

            return res;
        }

        /// <summary>
        /// Adds a <paramref name="key"/> and its <paramref name="valueFactory"/> if the dictionary does not already contain it, and returns its value.
        /// </summary>
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, Func<TValue> valueFactory)
        {
            TValue value;
            if (!dict.TryGetValue(key, out value))
            {
                value = valueFactory();
                dict.Add(key, value);
            }

            return value;
        }

        /// <summary>
        /// Same result rules as List&lt;T&gt;.BinarySearch: index of a match, or the bitwise
        /// complement of the insertion point. An empty list returns -1 before index is checked,
        /// even for a bad index.
        /// </summary>
        public static int BinarySearch<T>(this IList<T> list, T key, IComparer<T> comparer = null, int index = 0, int count = -1)
        {
            if (list == null)
                throw new ArgumentNullException(nameof(list));

            if (list.Count == 0)
                return -1;

            if ((index < 0) || (index >= list.Count))
                throw new ArgumentOutOfRangeException(nameof(index));

            // A count of -1 means searching from index to the end of the list.
            if (count == -1)
                count = list.Count - index;
            else if ((count < 0) || ((index + count) > list.Count))
                throw new ArgumentOutOfRangeException(nameof(count));

            comparer = comparer ?? Comparer<T>.Default;

            int min = index;
            int max = index + count;

            while (min < max)
            {
                // Written as min plus half the gap so that min + max cannot overflow.
                int mid = min + ((max - min) / 2);
                int midpointResult = comparer.Compare(list[mid], key);

                if (midpointResult == 0)
                    return mid;
                else if (midpointResult < 0)
                    min = mid + 1;
                else
                    max = mid;
            }

            // Complement of the insertion point; for example ~3 is -4, and ~result gives back 3.
            return ~min;
        }
    }
}
