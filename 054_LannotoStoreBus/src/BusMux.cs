using System;
using System.Linq;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Utils;

namespace Lannoto.Store.Bus {
	/// <summary>
	/// Lets several buses share one inner bus: each outgoing frame gets the sender's MuxID as a
	/// header, and a pull thread sends incoming frames to per-bus queues.
	/// </summary>
	public class BusMux : Bus {
		private Bus[] buses;
		private BlockingQueueV2<RxFrame>[] busRxQueues;
		private readonly Thread muxPullThread;
		private readonly Object pushLock = new Object();

		public BusMux(String name, Bus innerBus) : base(name, innerBus) { muxPullThread = Threads.Create(InternalMuxPull, nameof(InternalMuxPull)); }

		/// <summary>
		/// Not thread-safe, must be called once before any mux bus receive/transmit operations occur.
		/// </summary>
		/// <param name="rxQueueCapacity">The amount of packets that can be stored in any rx queue per receiving bus.</param>
		/// <param name="connectedBuses">The buses to connect. No duplicates or nulls are allowed, and only buses with a MuxID of -1 are allowed.</param>
		public void ConnectBuses(Int32 rxQueueCapacity, params Bus[] connectedBuses) {
			if(connectedBuses == null)
				throw new ArgumentNullException(nameof(connectedBuses));
			if(buses != null)
				throw new Exception("Mux endpoints already connected");
			if(connectedBuses.Length < 1)
				throw new Exception("must connect at least one bus to the mux");
			if(connectedBuses.Any(x => x == null))
				throw new ArgumentNullException(nameof(connectedBuses));
			if(connectedBuses.Any(x => x.InnerBus != this))
				throw new Exception("not all of the supplied buses are connected to this mux");
			if(connectedBuses.Any(x => x.MuxID != -1))
				throw new Exception("one or more buses are already connected to a different mux");
			if(rxQueueCapacity < 1)
				throw new ArgumentOutOfRangeException(nameof(rxQueueCapacity));
			buses = new Bus[connectedBuses.Length];
			busRxQueues = new BlockingQueueV2<RxFrame>[connectedBuses.Length];
			for(int i = 0; i < connectedBuses.Length; i++) {
				// The index becomes the MuxID, so the peer mux must connect its buses in the same
				// order.
				connectedBuses[i].MuxID = i;
				buses[i] = connectedBuses[i];
				busRxQueues[i] = new BlockingQueueV2<RxFrame>(rxQueueCapacity);
			}
			// Started only after the queues exist, since the pull thread indexes them right away.
			muxPullThread.Start();
		}

		private void InternalMuxPull() {
			try {
				while(!disposed) {
					RxFrame f = Pull();
					Int32 id = Compact.ReadInt32(f.Stream);
					// Waits indefinitely when the target queue is full, so one slow reader stalls
					// delivery to every bus.
					busRxQueues[id].Enqueue(f, Deadline.Infinite);
				}
			} catch(Exception ex) {
				Dispose(ex);
			}
		}

		public override void Dispose(Exception ex) {
			lock(disposeLock) {
				if(disposed)
					return;
				base.Dispose(ex);
				if(busRxQueues != null)
					foreach(BlockingQueueV2<RxFrame> t in busRxQueues)
						t.Close(ExposedException);
				// The pull thread disposing the mux from its own catch is already on its way out, so
				// only another thread aborts it (a self-abort there can crash Mono's runtime).
				if(Thread.CurrentThread != muxPullThread)
					muxPullThread.Abort();
			}
		}

		internal override RxFrame Pull(Bus sourceBus) {
			Int32 id = sourceBus.MuxID;
			_ = buses[id];
			RxFrame f;
			// A false result means the queue was closed by disposal.
			if(busRxQueues[id].Dequeue(out f, Deadline.Infinite))
				return f;
			throw ExposedException;
		}

		internal override void Push(TxFrame frame, Bus sourceBus) {
			try {
				// Serializes senders so the id header and the push for one frame are not
				// interleaved with another bus's frame.
				lock(pushLock) {
					Int32 id = sourceBus.MuxID;
					_ = buses[id];
					frame.AddHeader(((UInt64)id).GetCompactBytes());
					Push(frame);
				}
			} catch(Exception ex) {
				Dispose(ex);
				throw ExposedException;
			}
		}
	}
}
