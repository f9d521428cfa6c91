/*
 * ILockProvider that grants no real lock: every AcquireLock call, whatever the key, mode or
 * timeout, returns the one shared DummyLock whose Release does nothing, so code written against
 * locks runs without locking.
 */
using System;
using Lannoto.Common.Utils;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.Locking
{
    internal class DummyLockProvider : ILockProvider
    {
        public IReleasable AcquireLock(string key, LockMode lockMode, TimeSpan timeout)
        {
            return DummyLock.Instance;
        }

        private sealed class DummyLock : Releasable
        {
            public static readonly DummyLock Instance = new DummyLock();

            private DummyLock()
            {
            }

            public override void Release()
            {
            }
        }
    }
}
