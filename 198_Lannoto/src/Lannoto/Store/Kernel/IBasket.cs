namespace Lannoto.Store.Kernel
{
    /// <summary>
    /// Container class for all sorts of objects
    /// Allows stuff to be passed to a different application layer without
    /// adding new parameters to methods and no need to declare any interfaces
    /// Can be extended using extension methods
    /// </summary>
    /// <example>basket.SetItem(errorCase); ... var error = basket.GetItem&lt;Errors&gt;();</example>
    public interface IBasket
    {
        /// <summary>
        /// Gets an item by its type
        /// </summary>
        /// <typeparam name="T">The Type of the item</typeparam>
        T GetItem<T>();

        /// <summary>
        /// Gets an item by its type
        /// </summary>
        /// <typeparam name="T">The Type of the item</typeparam>
        bool TryGetItem<T>(out T item);

        /// <summary>
        /// Sets an item by its type
        /// </summary>
        /// <typeparam name="T">The Type of the item</typeparam>
        void SetItem<T>(T item);

        /// <summary>
        /// Tries to set an item by its type. Does nothing if already set.
        /// </summary>
        /// <typeparam name="T">The Type of the item</typeparam>
        /// <returns>False if an item of the same type is already registered</returns>
        bool TrySetItem<T>(T item);

        /// <summary>
        /// Gets an item by its type and a key
        /// This is needed when there is multiple items of the same type but with different meaning or role
        /// </summary>
        /// <typeparam name="T">The Type of the item</typeparam>
        /// <param name="key">A string key to identify the item</param>
        /// <returns>The registered item with of that type and key</returns>
        T GetItem<T>(string key);

        /// <summary>
        /// Gets an item by its type and a key
        /// This is needed when there is multiple items of the same type but with different meaning or role
        /// </summary>
        /// <typeparam name="T">The Type of the item</typeparam>
        /// <param name="key">A string key to identify the item</param>
        bool TryGetItem<T>(string key, out T item);

        /// <summary>
        /// Sets an item by its type and a key
        /// This is needed when there is multiple items of the same type but with different meaning or role
        /// </summary>
        /// <typeparam name="T">The Type of the item</typeparam>
        /// <param name="key">A string key to identify the item</param>
        void SetItem<T>(string key, T item);

        /// <summary>
        /// Tries to set an item by its type and a key. Does nothing if already set.
        /// This is needed when there is multiple items of the same type but with different meaning or role
        /// </summary>
        /// <typeparam name="T">The Type of the item</typeparam>
        /// <param name="key">A string key to identify the item</param>
        /// <returns>False if an item of the same type and key is already the container</returns>
        bool TrySetItem<T>(string key, T item);
    }
}
