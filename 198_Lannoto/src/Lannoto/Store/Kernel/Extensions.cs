/*
 * Gets or adds a disposable dictionary value, disposing the value this call built if another
 * thread's value won the race.
 */
using System;
using System.Collections.Concurrent;

namespace Lannoto.Store.Kernel {
    public static class Extensions {
        public static TValue GetOrAddDisposable<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dict, TKey key, Func<TKey, TValue> valueFactory)
                where TValue : class, IDisposable {
            TValue newValue = null;
            // GetOrAdd may run the factory and then keep a different value, so newValue is
            // compared by reference with the stored one.
            var existingItem = dict.GetOrAdd(key, k => {
                newValue = valueFactory(k);
                return newValue;
            });

            if (newValue != null && !ReferenceEquals(existingItem, newValue)) {
                newValue.Dispose();
            }

            return existingItem;
        }
    }
}
