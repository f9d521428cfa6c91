/*
 * Wraps a sequence in an EnumerableTimer, so a foreach over the result logs its elapsed time when
 * the loop disposes the enumerator.
 */
using System.Collections.Generic;

namespace Lannoto.Store.Utils
{
    public static class EnumerableTimerExtensions
    {
        public static IEnumerable<T> Time<T>(this IEnumerable<T> enumerable, object caller, string memberName = null)
        {
            return new EnumerableTimer<T>(enumerable, caller, memberName);
        }
    }
}
