using System;
using System.Threading;
using Lannoto.Common.Utils;

namespace Lannoto.EndPointBackup.Common
{
    /// <summary>
    /// Takes a lock for a using block: "using (lock.Read()) { ... }" holds the read lock until the
    /// block ends.
    /// </summary>
    public static class ReaderWriterLockSlimExtensions
    {
        public static IDisposable Read(this ReaderWriterLockSlim readerWriterLock)
        {
            readerWriterLock.EnterReadLock();
            return new ReleasableAction(readerWriterLock.ExitReadLock, releaseJustOnce: true);
        }

        public static IDisposable Write(this ReaderWriterLockSlim readerWriterLock)
        {
            readerWriterLock.EnterWriteLock();
            return new ReleasableAction(readerWriterLock.ExitWriteLock, releaseJustOnce: true);
        }
    }
}
