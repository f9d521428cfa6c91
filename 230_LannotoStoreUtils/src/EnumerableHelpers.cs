/*
 * Yields a read-only list's items lazily from the last index down to the first, without copying
 * the list.
 */
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Lannoto.Store.Utils
{
    public static class EnumerableHelpers
    {
        public static IEnumerable<T> EnumerateReversed<T>(this IReadOnlyList<T> list)
        {
            for (int i = list.Count - 1; i >= 0; i--)
                yield return list[i];
        }
    }
}
