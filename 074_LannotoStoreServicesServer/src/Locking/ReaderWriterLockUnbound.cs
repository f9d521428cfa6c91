/*
 * Reader-writer lock built on one monitor: many readers may hold it together, while a writer holds
 * it alone. A writer first books itself, which stops new readers from entering. It then waits for
 * current readers and any active writer to leave, so a steady stream of readers cannot starve it.
 * Every wait goes through MonitorWait, which honours a deadline and a cancellation token. Each
 * exit pulses all waiters so they re-check their conditions, and Dispose wakes every waiter so it
 * throws ObjectDisposedException.
 */
using System ;
using System.Threading ;
using Lannoto.Store.Services.Server ;

namespace Lannoto.Store.Services.Server.Locking
{
    // this lock CANNOT BE COPY PASTED BETWEEN DIFFERENT PROCESSES
    internal sealed class ReaderWriterLockUnbound : IDisposable
    {
        /// <summary>
        /// Longest single monitor wait, so a cancelled token is noticed within about this long even
        /// if nothing pulses.
        /// </summary>
        public static readonly TimeSpan CheckCancellationPeriod = TimeSpan.FromMilliseconds ( 500 ) ;

        private readonly Object monitor = new Object ( ) ;

        private Int32 readerCount = 0 ;
        private Boolean isWriterBooked = false ;
        private Boolean isWriterAcquired = false ;
        private Boolean isDisposed = false ;

        private void ThrowIfDisposed ( )
        {
            if ( isDisposed )
                throw new ObjectDisposedException ( nameof ( ReaderWriterLockUnbound ) ) ;
        }

        public Boolean TryEnterReadLock ( TimeSpan timeout , CancellationToken token )
        {
            DateTime deadline = ( DateTime.UtcNow + timeout ) ;
            lock ( monitor )
            {
                if ( readerCount < 0 )
                    throw new InvalidStateException ( $"{readerCount} readers" ) ;

                // A booked writer also blocks new readers, so a waiting writer gets in once the
                // current readers drain.
                while ( ( isWriterBooked || isWriterAcquired ) && !isDisposed )
                {
                    if ( !MonitorWait ( deadline , token ) )
                        return false ;
                }

                ThrowIfDisposed ( ) ;
                readerCount++ ;
                return true ;
            }
        }
        public void ExitReadLock ( )
        {
            lock ( monitor )
            {
                if ( readerCount < 1 )
                    throw new InvalidStateException ( "Reader not acquired" ) ;
                readerCount -- ;

                // The last reader to leave wakes any writer waiting for the count to reach zero.
                if ( readerCount == 0 )
                    Monitor.PulseAll ( monitor ) ;
            }
        }


        public Boolean TryEnterWriteLock ( TimeSpan timeout , CancellationToken token )
        {
            DateTime deadline = ( DateTime.UtcNow + timeout ) ;

            lock ( monitor )
            {
                // Only one writer may be booked at a time, so the others wait here.
                while ( isWriterBooked && !isDisposed )
                {
                    if ( !MonitorWait ( deadline , token ) )
                        return false ;
                }
                ThrowIfDisposed ( ) ;

                isWriterBooked = true ;
                try
                {
                    while ( ( isWriterAcquired || readerCount > 0 ) && !isDisposed )
                    {
                        if ( !MonitorWait ( deadline , token ) )
                            return false ;
                    }
                    ThrowIfDisposed ( ) ;
                    isWriterAcquired = true ;
                    return true ;
                }
                finally
                {
                    // Runs on success, timeout or cancellation. On success, isWriterAcquired now
                    // blocks readers. Otherwise, readers and writers held back by the booking are
                    // woken.
                    isWriterBooked = false ;
                    Monitor.PulseAll ( monitor ) ;
                }
            }
        }
        public void ExitWriteLock ( )
        {
            lock ( monitor )
            {
                if ( !isWriterAcquired )
                    throw new InvalidStateException ( "Writer not acquired" ) ;
                isWriterAcquired = false ;
                Monitor.PulseAll ( monitor ) ;
            }
        }

        /// <summary>
        /// Returns true after a pulse and false once the deadline passes. It waits in slices of at
        /// most CheckCancellationPeriod, so a 1.2 s timeout with no pulse waits 500, 500 and 200 ms
        /// and then returns false. A cancelled token throws OperationCanceledException.
        /// </summary>
        private bool MonitorWait ( DateTime deadline , CancellationToken token )
        {
            TimeSpan remaining ;
            do
            {
                token.ThrowIfCancellationRequested ( ) ;
                remaining = ( deadline - DateTime.UtcNow ) ;
                if ( remaining <= TimeSpan.Zero )
                    return false ;
                if ( remaining > CheckCancellationPeriod )
                    remaining = CheckCancellationPeriod ;
            }
            while ( !Monitor.Wait ( monitor , remaining ) ) ;
            return true ;
        }


        public void Dispose ( )
        {
            lock ( monitor )
            {
                if ( !isDisposed )
                {
                    isDisposed = true ;
                    Monitor.PulseAll ( monitor ) ;
                }
            }
        }
    }
}
