using System.Collections.Generic;

namespace Lannoto.Store.Utils
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Adds or updates a key/value pair in the <see cref="Dictionary{TKey,TValue}"/> by using the
        /// specified function if the key already exists.
        /// </summary>
        /// <typeparam name="TKey">The type of the keys in the dictionary.</typeparam>
        /// <typeparam name="TValue">The type of the values in the dictionary.</typeparam>
        /// <param name="dictionary">The dictionary to add or update the key/value pair.</param>
        /// <param name="key">The key to be added or whose value should be updated.</param>
        /// <param name="value">The value to be added for an absent key or the updated value if the key already exists.</param>
        /// <param name="updateValueFactory">The function used to generate a new value for an existing key based on the key's existing value.</param>
        public static TValue AddOrUpdate<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value, System.Func<TKey, TValue, TValue> updateValueFactory)
        {
            TValue actual;
            if (dictionary.TryGetValue(key, out actual))
            {
                // Verwendeten Wert updaten
                value = updateValueFactory(key, actual);
            }
            dictionary[key] = value;
            return value;
        }
    }
}
