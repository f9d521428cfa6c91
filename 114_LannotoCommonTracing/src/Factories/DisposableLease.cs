/*
 * A lease that owns its instance: disposing the lease disposes the wrapped object, but only if
 * that object implements IDisposable.
 */
using System;

namespace Lannoto.Common.Tracing.Factories
{

    public sealed class DisposableLease<T> : ILease<T>, IDisposable
    {

        private T instance;


        public DisposableLease(T instance)
        {
            this.instance = instance;
        }

        public T Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Each call is passed on, so disposing the lease twice disposes the instance twice.
        /// </summary>
        public void Dispose()
        {
            FactoryManager.TryDispose(instance);
        }
    }

}
