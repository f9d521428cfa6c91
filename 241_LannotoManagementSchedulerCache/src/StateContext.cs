/*
 * Guards units of work with one process-wide reader/writer lock. CreateUnitOfWork blocks without a
 * timeout until it gets a shared lock for reads or an exclusive one for writes, then creates the
 * unit of work. Dispose releases the lock of the same kind and hands the unit of work back to the
 * factory. Each Dispose therefore expects one earlier CreateUnitOfWork on the same thread, because
 * ReaderWriterLock ties its locks to the owning thread.
 */
using System;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Database;
using System.Threading;

namespace Lannoto.Management.Scheduler.Cache
{
    public class StateContext : IContext<IStateUow>, IDisposable
    {
        /// <summary>
        /// Static, so every StateContext instance shares this lock.
        /// </summary>
        private static readonly ReaderWriterLock Rwlock = new ReaderWriterLock();
        private readonly IBasicFactory<IStateUow> factory;
        private IStateUow stateUow;
        private bool readOnly;

        public StateContext(IBasicFactory<IStateUow> factory)
        {
            if (factory == null) { throw new ArgumentNullException("factory"); }
            this.factory = factory;
        }

        public IStateUow CreateUnitOfWork(bool readOnly = true)
        {
            if (readOnly)
            {
                Rwlock.AcquireReaderLock(-1);
            }
            else
            {
                Rwlock.AcquireWriterLock(-1);
            }
            this.readOnly = readOnly;
            this.stateUow = this.factory.Create();
            return this.stateUow;
        }

        public void Dispose()
        {
            if (readOnly)
            {
                Rwlock.ReleaseReaderLock();
            }
            else
            {
                Rwlock.ReleaseWriterLock();
            }
            this.factory.Release(this.stateUow);
        }
    }

}
