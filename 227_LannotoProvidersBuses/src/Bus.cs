/*
 * Defines the base of a stack of layered buses, where each bus sends and receives frames through
 * the inner bus it was built on. The base internal Pull(Bus) and Push(TxFrame, Bus) refuse, so
 * only a bus that overrides them, such as a multiplexer, can sit underneath others. Any failure
 * during a pull or push disposes the bus with that exception and rethrows the first recorded
 * failure. Disposal travels down through every inner bus, so the layers below shut down with it.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System;

namespace Lannoto.Providers.Buses
{
    public abstract class Bus : IDisposable
    {
        public const int MaxFrameLength = 33554432;
        /// <summary>
        /// Null for a bottom bus, which is where Dispose stops cascading.
        /// </summary>
        internal readonly Bus InnerBus;
        protected readonly ILogProvider Logger;
        protected readonly string name;
        private readonly static Exception defaultBusException = new ObjectDisposedException(typeof(Bus).FullName);
        /// <summary>
        /// Shared empty body and compact-encoded 0 and 1 flags that every instance reuses when
        /// building frames.
        /// </summary>
        protected static readonly byte[] noBytes = new byte[0];
        protected static readonly byte[] zeroBytes = Compact.GetCompactBytes(0);
        protected static readonly byte[] oneBytes = Compact.GetCompactBytes(1);
        private bool disposed;

        /// <summary>
        /// Assigned by a multiplexer, with -1 meaning not connected yet; the setter allows exactly
        /// one assignment of a non-negative value.
        /// </summary>
        internal int MuxID
        {
            get
            {
                return muxID;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                if (muxID != -1)
                {
                    throw new AccessViolationException("MuxID");
                }
                muxID = value;
            }
        }

        private int muxID = -1;
        private Exception busException = Bus.defaultBusException;
        protected readonly object disposeLock = new object();

        protected Bus(string name, Bus innerBus, ILogProvider logger)
        {
            this.name = name ?? "";
            this.InnerBus = innerBus;
            this.Logger = logger ?? BlankLogProvider.Instance;
        }

        /// <summary>
        /// A failure disposes this bus and, through it, the inner buses, then surfaces the first
        /// recorded exception instead of the raw one.
        /// </summary>
        protected RxFrame Pull()
        {
            try
            {
                return InnerBus.Pull(this);
            }
            catch (Exception ex)
            {
                this.Dispose(ex);
                throw this.ExposedException;
            }
        }

        internal virtual RxFrame Pull(Bus sourceBus)
        {
            throw new NotSupportedException("this bus can only be used as a top level bus");
        }

        protected void Push(TxFrame frame)
        {
            try
            {
                InnerBus.Push(frame, this);
            }
            catch (Exception ex)
            {
                this.Dispose(ex);
                throw this.ExposedException;
            }
        }

        internal virtual void Push(TxFrame frame, Bus sourceBus)
        {
            throw new NotSupportedException("this bus can only be used as a top level bus");
        }

        protected Exception ExposedException
        {
            get { return this.busException; }
        }

        protected bool IsDisposed
        {
            get { return this.disposed; }
        }

        protected Exception BusException
        {
            get
            {
                return this.busException;
            }
            set
            {
                // Keeps only the first real failure: null and ObjectDisposedException are ignored,
                // and once a failure is stored, later ones are only traced. For example, an
                // IOException followed by a TimeoutException leaves the IOException exposed.
                if (value != null && !(value is ObjectDisposedException))
                {
                    if (ReferenceEquals(this.busException, Bus.defaultBusException))
                    {
                        this.busException = value;
                    }
                    else
                    {
                        Logger.Trace(this.name, "Suppressing " + value.GetType().FullName + " - " + value.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Records ex even on repeat calls, marks the bus disposed once, then passes the surviving
        /// exception down so the inner bus exposes the same failure. Subclass overrides take the
        /// same lock first and rely on it being reentrant.
        /// </summary>
        public virtual void Dispose(Exception ex)
        {
            lock (this.disposeLock)
            {
                this.BusException = ex;
                if (this.disposed)
                {
                    return;
                }
                this.disposed = true;
                if (this.InnerBus == null)
                {
                    return;
                }
                this.InnerBus.Dispose(this.BusException);
            }
        }

        /// <summary>
        /// Records no cause, so callers see the default ObjectDisposedException unless a failure
        /// was stored earlier.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(null);
        }
    }
}
