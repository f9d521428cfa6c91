using System;

namespace Lannoto.Providers.Deduplication.Stores.Contexts
{
    /// <summary>
    /// Hands out a locker the caller already holds, or else one made by the factory. Only a
    /// locker made here is disposed with the helper; a supplied one stays with its owner.
    /// </summary>
    public sealed class LockerHelper<T> : IDisposable where T : class, IDisposable
    {
        private readonly bool created;

        public T Locker { get; private set; }

        public LockerHelper(T existingLocker, Func<T> createLocker)
        {
            if (existingLocker != null)
            {
                Locker = existingLocker;
            }
            else
            {
                Locker = createLocker();
                created = true;
            }
        }

        public void Dispose()
        {
            if (created)
            {
                Locker?.Dispose();
            }
            Locker = null;
        }
    }
}
