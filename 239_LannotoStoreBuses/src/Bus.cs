/*
 * Defines a chain of buses in which each layer wraps an inner bus. A derived bus adds its headers
 * to a TxFrame and pushes it down, or pulls an RxFrame up and strips its headers. The top-level
 * Pull() and Push(frame) forward to the inner bus's internal overloads and pass the calling bus as
 * the source. Any failure on that path disposes the bus, and disposal runs down the chain through
 * DisposeCore, handing each inner bus the first recorded exception. Later callers get that first
 * exception rethrown, or an ObjectDisposedException if none was recorded.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;

namespace Lannoto.Store.Buses
{
    public abstract class Bus : IDisposable
    {
        /// <summary>
        /// Empty payload for frames that carry only headers.
        /// </summary>
        public static readonly byte[] NoBytes = new byte[0];
        /// <summary>
        /// Compact encodings of 0 and 1, used by derived buses as flag headers, such as null versus
        /// present or no error versus error.
        /// </summary>
        public static readonly byte[] ZeroBytes = Compact.GetBytes(0);
        public static readonly byte[] OneBytes = Compact.GetBytes(1);

        // used in sequencer to resend messages from current point on
        internal readonly Bus InnerBus;
        /// <summary>
        /// Falls back to the runtime type name when no name is given; this is the name shown in
        /// trace messages.
        /// </summary>
        protected readonly string name;
        /// <summary>
        /// -1 means the bus is not attached to a mux; a BusMux assigns its index in ConnectBuses.
        /// </summary>
        private int muxID = -1;
        internal int MuxID
        {
            get { return muxID; }
            set
            {
                // Only a non-negative value is accepted, and only once, so a bus cannot be
                // renumbered or attached to a second mux.
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(value));
                if (muxID != -1)
                    throw new System.AccessViolationException(nameof(MuxID));
                this.muxID = value;
            }
        }

        protected readonly object disposeLock = new object();
        /// <summary>
        /// Holds only the first failure seen; later ones are traced and dropped.
        /// </summary>
        private ExceptionDispatchInfo firstExceptionDispatchInfo;

        protected Bus(string name, Bus innerBus)
        {
            this.name = name ?? GetType().Name;
            this.InnerBus = innerBus;
        }

        /// <summary>
        /// Pulls the next frame from the inner bus on this bus's behalf. On any failure this bus
        /// and its inner chain are disposed, and the first recorded exception is rethrown, so a
        /// caller may see an earlier cause rather than exc itself.
        /// </summary>
        protected RxFrame Pull()
        {
            try
            {
                return InnerBus.Pull(this);
            }
            catch (Exception exc)
            {
                DisposeAndRethrow(exc);
                throw; // makes compiler happy...
            }
        }

        /// <summary>
        /// The base implementation refuses to act as an inner bus; buses that serve other buses,
        /// such as the mux and sequencer, override this and the Push overload.
        /// </summary>
        internal virtual RxFrame Pull(Bus sourceBus) // must be internal so that the mux can call it from other objects of the same class
        {
            throw new NotSupportedException("this bus can only be used as a top level bus");
        }

        /// <summary>
        /// Uses the same failure handling as Pull: dispose the chain, then rethrow the first
        /// recorded exception.
        /// </summary>
        protected void Push(TxFrame frame)
        {
            try
            {
                InnerBus.Push(frame, this);
            }
            catch (Exception exc)
            {
                DisposeAndRethrow(exc);
            }
        }

        internal virtual void Push(TxFrame frame, Bus sourceBus)
        {
            throw new NotSupportedException("this bus can only be used as a top level bus");
        }

        protected Exception FirstException
        {
            get { return firstExceptionDispatchInfo?.SourceException; }
        }

        /// <summary>
        /// The first exception that is not an ObjectDisposedException is stored, wrapped in a
        /// BusException unless it already is one; any later one only produces a warning.
        /// </summary>
        private void SetException(ExceptionDispatchInfo exDispatchInfo)
        {
            //we have to have this object disposed exception check since it is being implicitly thrown by the busqueue on tcp connection rejects
            if (exDispatchInfo?.SourceException != null && !(exDispatchInfo.SourceException is ObjectDisposedException))
                if (firstExceptionDispatchInfo == null)
                    firstExceptionDispatchInfo = exDispatchInfo.SourceException is BusException
                        ? exDispatchInfo
                        : ExceptionDispatchInfo.Capture(new BusException(exDispatchInfo.SourceException));
                else
                    Tracer.Warn($"Suppressing {exDispatchInfo.SourceException.GetType().FullName} - {exDispatchInfo.SourceException.Message}", this, nameof(SetException));
        }

        private void SetException(Exception ex)
        {
            SetException(ex == null ? null : ExceptionDispatchInfo.Capture(ex));
        }

        /// <summary>
        /// Never returns normally: it rethrows the stored exception with its original stack trace
        /// or, when none was stored, throws ObjectDisposedException.
        /// </summary>
        protected void Rethrow()
        {
            firstExceptionDispatchInfo?.Throw();
            throw new ObjectDisposedException(GetType().FullName);
        }

        protected void DisposeAndRethrow(Exception ex)
        {
            Dispose(ex);
            Rethrow();
        }

        //Only used in a few places. Don't add more. BlockingQueueV2.TryEnqueue is a better option.
        protected bool IsDisposed
        {
            get { return disposed; }
        }

        /// <summary>
        /// The first exception is handed to the child before it is disposed, so that bus reports
        /// the same cause when its own callers reach Rethrow.
        /// </summary>
        protected void DisposeBus(Bus bus)
        {
            if (bus != null)
            {
                bus.SetException(firstExceptionDispatchInfo);
                bus.Dispose();
            }
        }

        /// <summary>
        /// By default disposal only passes down to the inner bus; overrides release their own
        /// resources first and then call this.
        /// </summary>
        protected virtual void DisposeCore()
        {
            DisposeBus(InnerBus);
        }

        /// <summary>
        /// The exception is recorded even on a bus that is already disposed, so a second failure is
        /// traced as suppressed. DisposeCore runs at most once, under disposeLock.
        /// </summary>
        public void Dispose(Exception ex)
        {
            lock (disposeLock)
            {
                SetException(ex);

                if (!disposed)
                {
                    disposed = true;
                    DisposeCore();
                }
            }
        }

        private bool disposed;

        public void Dispose()
        {
            Dispose((Exception)null);
        }
    }
}
