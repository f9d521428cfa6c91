/*
 * A factory that returns the same non-owning lease from every Create call, so callers that dispose
 * their lease leave the shared instance alive; only disposing the factory disposes the owning
 * lease.
 */
using System;

namespace Lannoto.Common.Tracing.Factories
{

    public class SingletonFactory<T> : IFactory<T>, IDisposable
    {
        private ILease<T> singleton;
        private ILease<T> protectedSingleton;


        public SingletonFactory(T instance) : this(new DisposableLease<T>(instance))
        {
        }

        public SingletonFactory(ILease<T> leasedInstance)
        {
            singleton = leasedInstance;
            protectedSingleton = new NoLease<T>(singleton.Instance);
        }

        public ILease<T> Create()
        {
            return protectedSingleton;
        }

        public void Dispose()
        {
            singleton.Dispose();
        }
    }

}
