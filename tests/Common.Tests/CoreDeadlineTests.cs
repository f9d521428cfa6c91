/*
 * Checks ReaderWriterLockUnbound's deadline handling. A writer gives up when its deadline passes
 * while a read lock is held, and a reader gives up while a write lock is held. Exiting a write
 * lock that is no longer held throws InvalidStateException.
 */
using System;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Common.Core.BetterThreading;
using Xunit;

namespace Common.Tests
{
    public class ReaderWriterLockUnboundTests
    {
        [Fact]
        public void WriterWaitsForReadersAndTimesOut()
        {
            using (var rwLock = new ReaderWriterLockUnbound())
            {
                Assert.True(rwLock.TryEnterReadLock(Deadline.Infinite, CancellationToken.None));
                // The read lock from the line above is still held, so the 50 ms deadline runs out
                // and the call returns false.
                Assert.False(rwLock.TryEnterWriteLock(new Deadline(TimeSpan.FromMilliseconds(50)), CancellationToken.None));
                rwLock.ExitReadLock();
                // The Acquire forms return a disposable holder, or null on timeout. Disposing the
                // holder releases the lock, which is why the ExitWriteLock after the block throws.
                using (var writer = rwLock.TryAcquireWriteLock(new Deadline(TimeSpan.FromSeconds(5)), CancellationToken.None))
                {
                    Assert.NotNull(writer);
                    Assert.Null(rwLock.TryAcquireReadLock(new Deadline(TimeSpan.FromMilliseconds(50)), CancellationToken.None));
                }
                Assert.Throws<InvalidStateException>(() => rwLock.ExitWriteLock());
            }
        }
    }
}
