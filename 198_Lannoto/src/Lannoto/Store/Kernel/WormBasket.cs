/*
 * Holds objects keyed by type or by string in a concurrent dictionary that is only ever added to:
 * no member replaces or removes an entry, and adding an existing key fails. A child basket starts
 * with a copy of its parent's entries, so later additions to either basket are not seen by the
 * other. Typed access casts the stored object, and rendering lists each entry under its type name
 * or string key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Kernel
{
    public sealed class WormBasket : IRenderableAsProperties, IBasket
    {
        public WormBasket()
        {
            items = new ConcurrentDictionary<object, object>();
        }

        public WormBasket(WormBasket parent)
        {
            // A null parent behaves like the parameterless constructor.
            items = parent == null
            ? new ConcurrentDictionary<object, object>()
            : new ConcurrentDictionary<object, object>(parent.items);
        }

        #region Item handling
        private T GetItem<T>(object key)
        {
            try
            {
                // A missing key or a wrong type throws, and the key's text is attached to the
                // exception's Data before it is rethrown.
                return (T)items[key];
            }
            catch (Exception e)
            {
                e.Data[GetType().Name + ".Key"] = key.ToString();
                throw;
            }
        }

        private bool TryGetItem<T>(object key, out T item)
        {
            var got = items.TryGetValue(key, out object val);
            // A present value of the wrong type still throws InvalidCastException; only an absent
            // key gives false.
            item = got ? (T)val : default(T);
            return got;
        }

        private void SetItem(object key, object item)
        {
            // The throwing form of TrySetItem: a second add under the same key is rejected, never
            // overwritten.
            if (!TrySetItem(key, item))
                throw new ArgumentException($"An item with the same key has already been added. Key: {key} ({key.GetType().Name})", nameof(item));
        }

        private bool TrySetItem(object key, object item)
        {
            return items.TryAdd(key, item);
        }

        /// <summary>
        /// Type-keyed entries use typeof(T), so an item stored as a base type can only be found by
        /// that same base type.
        /// </summary>
        public T GetItem<T>()
        {
            return GetItem<T>(typeof(T));
        }

        public bool TryGetItem<T>(out T item)
        {
            return TryGetItem(typeof(T), out item);
        }

        public void SetItem<T>(T item)
        {
            SetItem(typeof(T), item);
        }

        public bool TrySetItem<T>(T item)
        {
            return TrySetItem(typeof(T), item);
        }

        /// <summary>
        /// String keys share the dictionary with Type keys but cannot collide with them, since a
        /// string never equals a Type.
        /// </summary>
        public T GetItem<T>(string key)
        {
            return GetItem<T>((object)key);
        }

        public bool TryGetItem<T>(string key, out T item)
        {
            return TryGetItem<T>((object)key, out item);
        }

        public void SetItem<T>(string key, T item)
        {
            SetItem((object)key, item);
        }

        public bool TrySetItem<T>(string key, T item)
        {
            return TrySetItem((object)key, item);
        }
        #endregion
        #region Members

        private readonly ConcurrentDictionary<object, object> items;
        #endregion

        public void RenderTo(IDictionary<string, object> props)
        {
            foreach (var item in items)
            {
                // Keys are always either Types or strings, since only the public overloads above
                // add entries.
                var key = item.Key is Type keyType ? keyType.Name : (string)item.Key;
                props[key] = item.Value;
            }
        }
    }
}
