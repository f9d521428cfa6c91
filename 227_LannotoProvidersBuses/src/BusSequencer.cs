using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Buses
{
	/// <summary>
	/// Numbers outgoing frames, keeps up to MaximumUnacknowledged of them for resending, and
	/// delivers incoming frames only in strict sequence. The first sequence header decides the kind
	/// of frame: 0 is an acknowledgement, a negative value is a resync request, and a positive
	/// value is data.
	/// </summary>
	public class BusSequencer : Bus
	{
		/// <summary>
		/// Push blocks while this many frames are still waiting for acknowledgement.
		/// </summary>
		private const int MaximumUnacknowledged = 256;

		private long nextExpected = 1;
		private long lastSent;
		private bool localDisposed;

		private readonly object acklock = new object();
		private readonly LinkedList<KeyValuePair<long, TxFrame>> unacknowledged = new LinkedList<KeyValuePair<long, TxFrame>>();
		private readonly object pushlock = new object();

		public BusSequencer(string name, Bus innerBus, ILogProvider logger = null)
			: base(name, innerBus, logger)
		{
			// Nothing
		}

		/// <summary>
		/// Send a resync request over the given stream.
		/// </summary>
		public void Resync(Stream op)
		{
			// The value requested is the next sequence number this side still needs.
			var resync = System.Threading.Interlocked.Read(ref nextExpected);
			Logger.Trace(nameof(BusSequencer), $"{name} - sending resync request: {resync}");
			var frame = new TxFrame(noBytes);
			// The value is negated so the peer can tell a resync from data. A long cast to ulong
			// sign-extends, so this is always 10 compact bytes.
			frame.AddHeader(Compact.GetCompactBytes(-resync));
			var b = frame.RawData;
			// This writes straight to the new stream, ahead of anything in the transmit queue.
			op.Write(b, 0, b.Length);
		}

		internal override RxFrame Pull(Bus sourceBus)
		{
			while (true)
			{
				var frame = Pull();
				var seq = Compact.ReadInt64(frame.Stream);

				// Acknowledgement packets
				if (seq == 0)
				{
					// The acknowledgement is cumulative, so every frame numbered up to and
					// including it is released.
					var ack = Compact.ReadInt64(frame.Stream);
					lock (acklock)
					{
						// Remove acknowledged frames from the unacknowledged list.
						while (unacknowledged.Count > 0 && unacknowledged.First.Value.Key <= ack)
						{
							unacknowledged.RemoveFirst();
						}
						// This wakes any Push call blocked on a full window.
						System.Threading.Monitor.PulseAll(acklock);
					}
					continue;
				}

				// Resync requests
				if (seq < 0)
				{
					// The peer already holds every frame below this number.
					var resync = -seq;
					Logger.Trace(nameof(BusSequencer), $"{name} - received resync request: {nextExpected}");
					lock (acklock)
					{
						// remove frames that've been received on the other instance
						while (unacknowledged.Count > 0 && unacknowledged.First.Value.Key < resync)
							unacknowledged.RemoveFirst();
						// The remaining frames go back out in their original order. ForceEnqueue
						// is used instead of Enqueue so the resend goes through even when the
						// normal queue is full.
						foreach (var item in unacknowledged)
						{
							((BusStreamOperator)InnerBus).ForceEnqueue(item.Value);
						}
						System.Threading.Monitor.PulseAll(acklock);
					}
					Logger.Trace(nameof(BusSequencer), $"{name} - finished resyncing");
					continue;
				}

				// Regular packets - check their sequence numbers
				var ex = System.Threading.Interlocked.Read(ref nextExpected);
				// Duplicate and out-of-order frames are discarded without being acknowledged. The
				// peer's resync recovers any gap.
				if (seq == ex)
				{
					//send acknowledgement
					System.Threading.Interlocked.Exchange(ref nextExpected, ex + 1);
					((BusStreamOperator)InnerBus).Acknowledge(seq);
					return frame;
				}
			}
		}

		internal override void Push(TxFrame frame, Bus sourceBus)
		{
			if (frame == null) throw new ArgumentNullException(nameof(frame));

			lock (pushlock)
			{
				// Numbering happens under pushlock, so sequence order matches send order.
				lastSent++;
				lock (acklock)
				{
					// Wait for ack before sending if we have too many unacknowledged frames.
					while (unacknowledged.Count >= MaximumUnacknowledged)
					{
						System.Threading.Monitor.Wait(acklock);
					}

					// The sequence header is added last, so it comes first on the wire, and under
					// acklock before queueing, so a resync never resends a frame without it.
					frame.AddHeader(Compact.GetCompactBytes(lastSent));
					// After disposal the frame is no longer tracked, but it is still pushed.
					if (!IsDisposed)
						unacknowledged.AddLast(new KeyValuePair<long, TxFrame>(lastSent, frame));
				}
				Push(frame);
			}
		}

		public override void Dispose(Exception ex)
		{
			// Prevent deadlocks when disposing from logic outside of the bus
			lock (disposeLock)
			{
				// Holding acklock makes waiting Push calls see the cleared list and the disposed
				// state together.
				lock (acklock)
				{
					base.Dispose(ex);
					if (localDisposed)
						return;
					unacknowledged.Clear();
					System.Threading.Monitor.PulseAll(acklock);
					localDisposed = true;
				}
			}
		}
	}
}
