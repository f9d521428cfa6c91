/*
 * A lease that exposes an instance without owning it: Dispose does nothing, so callers can dispose
 * it while the owner keeps the object.
 */
using System;

namespace Lannoto.Common.Tracing.Factories
{

    public sealed class NoLease<T> : ILease<T>, IDisposable
    {

        private T instance;


        public NoLease(T instance)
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

        public void Dispose()
        {
        }
    }

}
