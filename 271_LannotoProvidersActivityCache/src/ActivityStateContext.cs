/*
 * Wraps each unit of work in one reader/writer lock shared by every context: CreateUnitOfWork
 * takes the reader lock when readOnly is true and the writer lock otherwise, then asks the factory
 * for a unit of work. Dispose releases the same kind of lock and returns the unit to the factory.
 * Call CreateUnitOfWork once before Dispose, on the same thread, because ReaderWriterLock ties
 * ownership to the acquiring thread.
 */
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Database;
using System;
using System.Threading;
using Lannoto.Contracts.Helpers;

namespace Lannoto.Providers.Activity.Cache
{
    public class ActivityStateContext : IContext<IActivityStateUow>
    {
        private readonly IBasicFactory<IActivityStateUow> factory;
        /// <summary>
        /// Static, so separate context instances still exclude one another.
        /// </summary>
        private static readonly ReaderWriterLock Rwlock = new ReaderWriterLock();
        private bool isReadOnly;
        private IActivityStateUow stateUow;

        public ActivityStateContext(IBasicFactory<IActivityStateUow> factory)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));

            this.factory = factory;
        }

        public IActivityStateUow CreateUnitOfWork(bool readOnly = true)
        {
            if (readOnly)
            {
                // A timeout of -1 waits with no time limit.
                Rwlock.AcquireReaderLock(-1);
            }
            else
            {
                Rwlock.AcquireWriterLock(-1);
            }
            // Remembered so Dispose releases the matching kind of lock.
            isReadOnly = readOnly;
            stateUow = factory.Create();
            return stateUow;
        }

        public void Dispose()
        {
            if (isReadOnly)
            {
                Rwlock.ReleaseReaderLock();
            }
            else
            {
                Rwlock.ReleaseWriterLock();
            }

            factory.Release(stateUow);
        }
    }
}
