using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Utilities.Threading;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Buses
{
	/// <summary>
	/// A queue of TxFrames that can be enqueued asynchronously and dequeued synchronously.
	/// Can accommodate acknowledgments and a confined number of unacknowledged frames.
	/// </summary>
	public class BusStreamOperator : Bus
	{
		/// <summary>
		/// This is the byte limit passed to each Dequeue call of the write thread.
		/// </summary>
		public const int MaxTxBytes = 2 * 1024 * 1024;

		/// <summary>
		/// A frame with no headers and no payload goes out as a single length byte of 0. RxFrame
		/// skips it. Because the instance is shared, Assemble runs once under its lock.
		/// </summary>
		private static readonly TxFrame emptyFrame = new TxFrame(Bus.noBytes);

		private long lastActivity;
		private Stream innerStream;
		private readonly Func<Stream> reconnectCallback;
		private readonly TxQueue txFrames;
		private readonly MemoryStream memStream;
		private readonly Thread writeThread;
		public BusSequencer Sequencer;
		private readonly object keepalivelock = new object();
		private readonly object reconnectlock = new object();
		private readonly Timer keepalive;
		private bool keepaliverunning;
		private bool reconnecting;
		private bool localDisposed;

		/// <summary>
		/// The time is stored as UTC ticks in a long so Interlocked can read and write it without a
		/// lock.
		/// </summary>
		public DateTime LastActivity => new DateTime(System.Threading.Interlocked.Read(ref lastActivity), DateTimeKind.Utc);

		/// <param name="name">Instance descriptor.</param>
		/// <param name="innerStream">Inner <see cref="Stream"/> that sends and receives bytes.</param>
		/// <param name="keepaliveMilliseconds">Timer for keepalive polling on the transfer bus.</param>
		/// <param name="reconnectCallback"><see cref="Func"/> delegate to invoke when Reconnect is initiated. Returns a new <see cref="Stream"/>.</param>
		/// <param name="txQueueCapacity">Size in number of <see cref="TxFrame"/></param>
		/// <param name="logger"></param>
		public BusStreamOperator(string name, Stream innerStream, int keepaliveMilliseconds, Func<Stream> reconnectCallback, int txQueueCapacity = 32, ILogProvider logger = null)
			: base(name, null, logger)
		{
			if (innerStream == null) throw new ArgumentNullException(nameof(innerStream));
			if (reconnectCallback == null) throw new ArgumentNullException(nameof(reconnectCallback));
			if (txQueueCapacity < 1) throw new ArgumentOutOfRangeException(nameof(txQueueCapacity));
			if (keepaliveMilliseconds < 0) throw new ArgumentOutOfRangeException(nameof(keepaliveMilliseconds));

			txFrames = new TxQueue(txQueueCapacity);

			this.innerStream = innerStream;
			this.reconnectCallback = reconnectCallback;
			this.memStream = new MemoryStream();
			// The write thread is the only writer of queued frames and runs until Dequeue returns
			// null.
			writeThread = Threads.Create(Write, "BusStreamOperatorWrite");
			writeThread.Start();
			lastActivity = DateTime.UtcNow.Ticks;
			keepalive = new Timer(Keepalive, null, keepaliveMilliseconds, keepaliveMilliseconds);
		}

		private void Keepalive(object state)
		{
			lock (keepalivelock)
			{
				// If an earlier enqueue is still blocked on a full queue, this tick is skipped
				// rather than stacking another one.
				if (keepaliverunning)
					return;
				keepaliverunning = true;
			}
			try
			{
				txFrames.Enqueue(emptyFrame);
			}
			catch
			{
				// ignore
			}
			finally
			{
				lock (keepalivelock)
				{
					keepaliverunning = false;
				}
			}
		}

		/// <summary>
		/// Returns true when the caller must stop (the bus is disposed or is being disposed).
		/// Returns false when the caller should retry with innerStream. Callers that arrive while
		/// another thread is reconnecting wait for it to finish, then retry.
		/// </summary>
		private bool Reconnect(Stream prevStream, Exception exception)
		{
			lock (reconnectlock)
			{
				if (reconnecting)
				{
					Monitor.Wait(reconnectlock);
					return false;
				}
				if (prevStream == null) return IsDisposed || innerStream == null; // stream was dropped by disposal or an earlier reconnect
				// Another thread already swapped the stream after this failure.
				if (innerStream != prevStream) return false; // already replaced
				reconnecting = true;
			}
			try
			{
				if (IsDisposed)
					return true;
				Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), name + " - socket error", exception);
				while (true)
				{
					Stream newStream = null;
					Logger.Trace(nameof(BusStreamOperator), name + " - retrying");
					lock (disposeLock)
					{
						// The old stream is dropped before the callback runs. A concurrent Pull
						// sees null and fails into Reconnect.
						innerStream?.Dispose();
						innerStream = null;
					}
					try
					{
						newStream = this.reconnectCallback.Invoke();
					}
					catch (Exception ex)
					{
						Logger.Trace(nameof(BusStreamOperator), name + " - reconnect callback threw an exception", ex);
						Dispose(ex);
						return true;
					}

					if (newStream == null)
					{
						Logger.Trace(nameof(BusStreamOperator), name + " - reconnect returned null. Shutting the bus down gracefully");
						// A null stream from the callback means shut down without an error.
						Dispose();
						return true;
					}
					try
					{
						Logger.Trace(nameof(BusStreamOperator), name + " - got new stream");
						// Queued frames are discarded because the peer's resync request decides
						// what gets resent from the unacknowledged list.
						txFrames.Clear();
						Sequencer?.Resync(newStream);
						lock (disposeLock)
						{
							if (!IsDisposed)
							{
								innerStream = newStream;
							}
							else
							{
								Logger.Trace(nameof(BusStreamOperator), name + " - got new stream but bus was disposed in the meantime. Disposing newly acquired stream");
								newStream.Dispose();
								return true;
							}
						}
						Logger.Trace(nameof(BusStreamOperator), name + " - reconnect successful");
						return false;
					}
					catch (Exception ex)
					{
						// If the resync write fails, this stream is disposed and the loop asks the
						// callback for another.
						Logger.Trace(nameof(BusStreamOperator), name + " - an error occurred during resync request - retrying reconnect", ex);
						newStream.Dispose();
					}
				}
			}
			finally
			{
				// Refreshing this value stops a watcher of LastActivity from treating the
				// reconnect time as idle time.
				System.Threading.Interlocked.Exchange(ref lastActivity, DateTime.UtcNow.Ticks);

				lock (reconnectlock)
				{
					reconnecting = false;
					Monitor.PulseAll(reconnectlock);
				}
			}
		}

		// used by Resync messages
		public void ForceEnqueue(TxFrame frame)
		{
			this.txFrames.ForceEnqueue(frame);
		}

		/// <summary>
		/// Run consistently until the bus is disposed. Think of this as taking the place of one step in the <see cref="BusMux"/> chain.
		/// </summary>
		private void Write()
		{
			while (true)
			{
				var data = txFrames.Dequeue(MaxTxBytes);
				if (data == null)
					break;
				// The stream is captured so Reconnect can tell whether this exact stream has
				// already been replaced.
				var stream = this.innerStream;
				try
				{
					stream.Write(data, 0, data.Length);
				}
				catch (Exception ex)
				{
					if (Reconnect(stream, ex))
					{
						break;
					}
				}
			}
		}

		public void Acknowledge(long ack)
		{
			this.txFrames.Acknowledge(ack);
		}

		internal override RxFrame Pull(Bus sourceBus)
		{
			Stream str;
			while (true)
			{
				str = null;
				try
				{
					str = innerStream;
					// RxFrame blocks until a whole frame arrives, or throws on failure or timeout.
					var frame = new RxFrame(str);
					System.Threading.Interlocked.Exchange(ref lastActivity, DateTime.UtcNow.Ticks);
					return frame;
				}
				catch (Exception ex)
				{
					if (Reconnect(str, ex))
					{
						Dispose(ex);
						throw ExposedException;
					}
				}
			}
		}

		internal override void Push(TxFrame frame, Bus sourceBus)
		{
			if (frame == null) throw new ArgumentNullException(nameof(frame));
			try
			{
				// Send frame to writer queue.
				txFrames.Enqueue(frame);
			}
			catch (Exception ex)
			{
				// Prevent disposed exceptions from appearing in the logic layer
				Dispose(ex);
				throw ExposedException;
			}
		}

		public override void Dispose(Exception ex)
		{
			// Prevent deadlocks when disposing from logic outside of the bus
			lock (disposeLock)
			{
				base.Dispose(ex);
				if (localDisposed)
					return;
				keepalive?.Dispose();
				// Closing the queue with the bus exception releases the write thread and any
				// blocked Enqueue calls.
				txFrames?.Close(this.BusException);
				innerStream?.Dispose();
				memStream?.Dispose();
				localDisposed = true;
			}
		}
	}
}
