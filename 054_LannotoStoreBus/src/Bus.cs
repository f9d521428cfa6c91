/*
 * Base of a chain of message buses. Each layer encodes its own data into a TxFrame, hands it to
 * the bus beneath through Push, and receives RxFrames from it through Pull. The protected Push and
 * Pull forward to the inner bus's internal overloads, passing this bus as the source; those
 * overloads throw unless a layer such as the multiplexer overrides them. Any failure disposes the
 * bus with its cause, and disposal walks down every inner bus with the saved fault, so later calls
 * report that same fault.
 */
using System;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Bus {
	public abstract class Bus : IDisposable {
		public const int DefaultMaxPayloadLength = 4194304;

		internal readonly Bus InnerBus;
		protected readonly String name;
		protected Boolean disposed;
		protected Exception SavedException;

		/// <summary>
		/// -1 marks a bus that is not yet attached to a multiplexer. The setter accepts a
		/// non-negative value only once; a second assignment throws, so a bus cannot be registered
		/// with two muxes.
		/// </summary>
		private Int32 muxID = -1;
		internal Int32 MuxID {
			get => muxID;
			set {
				if(value < 0)
					throw new ArgumentOutOfRangeException(nameof(value));
				if(muxID != -1)
					throw new AccessViolationException(nameof(MuxID));
				muxID = value;
			}
		}

		protected readonly Object disposeLock = new Object();

		protected Bus(String name, Bus innerBus) {
			// A null name is replaced with an empty string before it is kept for tracing.
			this.name = name ?? "";
			InnerBus = innerBus;
		}

		/// <summary>
		/// Failures from the inner bus dispose this bus with the cause and then rethrow
		/// ExposedException, so the caller sees the saved fault rather than the raw inner error.
		/// </summary>
		protected RxFrame Pull() {
			try {
				return InnerBus.Pull(this);
			} catch(Exception ex) {
				Dispose(ex);
				throw ExposedException;
			}
		}

		internal virtual RxFrame Pull(Bus sourceBus) {
			throw new NotSupportedException("this bus can only be used as a top level bus");
		}

		protected void Push(TxFrame frame) {
			try {
				InnerBus.Push(frame, this);
			} catch(Exception ex) {
				Dispose(ex);
				throw ExposedException;
			}
		}

		internal virtual void Push(TxFrame frame, Bus sourceBus) {
			throw new NotSupportedException("this bus can only be used as a top level bus");
		}

		protected static readonly Byte[] noBytes = new Byte[] { };
		protected static readonly Byte[] zeroBytes = Compact.GetCompactBytes(0);
		protected static readonly Byte[] oneBytes = Compact.GetCompactBytes(1);

		/// <summary>
		/// Returns the fault saved by Dispose if there is one. Otherwise it is an
		/// ObjectDisposedException once the bus is disposed, or null while the bus is live.
		/// </summary>
		protected Exception ExposedException => SavedException ?? (disposed ? new ObjectDisposedException(GetType().FullName) : null);

		/// <summary>
		/// Disposes this bus.
		/// </summary>
		/// <param name="ex">
		/// When non-null and representing the circumstances that preceeded this dispose, 
		/// especially as stated by the inner bus. Otherwise, default or null indicates 
		/// normal usage.
		/// </param>
		public virtual void Dispose(Exception ex) {
			// Only the first call acts; later calls return at once. Null or
			// ObjectDisposedException counts as a clean shutdown and clears the saved fault. A
			// BusException is kept as it is, and any other exception is wrapped once in a
			// BusException. The chosen value is passed down so the whole chain below is disposed
			// with the same fault.
			lock(disposeLock) {
				if(disposed)
					return;
				disposed = true;
				if(ex == null || ex is ObjectDisposedException) {
					Tracer.Info("Disposing", this, name);
					SavedException = null;
				} else if(ex is BusException) {
					Tracer.Warn("Disposing in a faulted state", this, "Dispose");
					SavedException = ex;
				} else {
					Tracer.Warn("Disposing with exception", ex, this, "Dispose");
					SavedException = new BusException(ex);
				}
				InnerBus?.Dispose(SavedException);
			}
		}

		/// <summary>
		/// Disposes this bus in a non-faulted state.
		/// </summary>
		public void Dispose() => Dispose(null);
	}
}
