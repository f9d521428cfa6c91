/*
 * Multiplexes several buses over one inner bus. ConnectBuses, called once, gives each attached bus
 * its array index as MuxID, creates one receive queue per bus and starts a background thread. Push
 * tags each outgoing frame with the sender's index under a lock; the thread pulls incoming frames,
 * reads that index and queues each frame for the matching bus, whose Pull then takes from its own
 * queue. A failure on either path disposes the mux, which closes the queues and aborts the thread.
 */
using System;
using System.Linq;
using System.Threading;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Base.Collections;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.Threading;

namespace Lannoto.Providers.Buses
{
    public class BusMux : Bus
    {
        private Bus[] buses;
        private BlockingQueueV2<RxFrame>[] busRxQueues;
        private readonly object pushLock = new object();
        /// <summary>
        /// Runs InternalMuxPull; created in the constructor but started only by ConnectBuses, once
        /// the queues exist.
        /// </summary>
        private readonly Thread muxPullThread;
        /// <summary>
        /// Makes repeated Dispose calls close the queues and abort the thread only once.
        /// </summary>
        private bool localDisposed;

        public BusMux(string name, Bus innerBus, ILogProvider logger)
            : base(name, innerBus, logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }
            this.muxPullThread = Threads.Create(new ThreadStart(this.InternalMuxPull), "InternalMuxPull");
        }

        public void ConnectBuses(int rxQueueCapacity, params Bus[] connectedBuses)
        {
            if (connectedBuses == null)
            {
                throw new ArgumentNullException("connectedBuses");
            }
            if (this.buses != null)
            {
                throw new Exception("Mux endpoints already connected");
            }
            if (connectedBuses.Length < 1)
            {
                throw new Exception("must connect at least one bus to the mux");
            }
            if (connectedBuses.Any(x => x == null))
            {
                throw new ArgumentNullException("connectedBuses");
            }
            // Each bus must already use this mux as its InnerBus and still have MuxID -1, meaning
            // no mux has given it an index.
            if (connectedBuses.Any(x => !ReferenceEquals(x.InnerBus, this)))
            {
                throw new Exception("not all of the supplied buses are connected to this mux");
            }
            if (connectedBuses.Any(x => x.MuxID != -1))
            {
                throw new Exception("one or more buses are already connected to a different mux");
            }
            if (rxQueueCapacity < 1)
            {
                throw new ArgumentOutOfRangeException("rxQueueCapacity");
            }
            this.buses = new Bus[connectedBuses.Length];
            this.busRxQueues = new BlockingQueueV2<RxFrame>[connectedBuses.Length];
            for (int i = 0; i < connectedBuses.Length; i++)
            {
                // Array position becomes the routing index: buses A and B get MuxID 0 and 1, and
                // incoming frames tagged 1 go to B's queue.
                connectedBuses[i].MuxID = i;
                this.buses[i] = connectedBuses[i];
                this.busRxQueues[i] = new BlockingQueueV2<RxFrame>(rxQueueCapacity);
            }
            this.muxPullThread.Start();
        }

        private void InternalMuxPull()
        {
            try
            {
                while (!IsDisposed)
                {
                    RxFrame rxFrame = Pull();
                    // The first header is the sender's index; an index with no queue, e.g. 3 when
                    // two buses are connected, throws and disposes the whole mux.
                    int queueIndex = Compact.ReadInt32(rxFrame.Stream);
                    this.busRxQueues[queueIndex].Enqueue(rxFrame, Deadline.Infinite);
                }
            }
            catch (Exception ex)
            {
                this.Dispose(ex);
            }
        }

        public override void Dispose(Exception ex)
        {
            lock (this.disposeLock)
            {
                base.Dispose(ex);
                // base.Dispose runs on every call; only the first call past this check closes the
                // queues and aborts the thread.
                if (this.localDisposed)
                {
                    return;
                }
                // Queues are still null if Dispose runs before ConnectBuses.
                if (this.busRxQueues != null)
                {
                    foreach (BlockingQueueV2<RxFrame> blockingQueue in this.busRxQueues)
                    {
                        blockingQueue.Close(ExposedException);
                    }
                }
                this.muxPullThread.Abort();
                this.localDisposed = true;
            }
        }

        internal override RxFrame Pull(Bus sourceBus)
        {
            int i = sourceBus.MuxID;
            Bus bus = this.buses[i];
            RxFrame item;
            // When Dequeue yields no item, the exposed exception is thrown instead.
            if (busRxQueues[i].Dequeue(out item, Deadline.Infinite))
            {
                return item;
            }
            throw ExposedException;
        }

        internal override void Push(TxFrame frame, Bus sourceBus)
        {
            try
            {
                // The lock stops pushes from different buses from interleaving their tag-then-push
                // steps on the inner bus.
                lock (pushLock)
                {
                    int i = sourceBus.MuxID;
                    Bus bus = buses[i];
                    frame.AddHeader(Compact.GetCompactBytes((ulong)i));
                    Push(frame);
                }
            }
            catch (Exception ex)
            {
                this.Dispose(ex);
                throw this.ExposedException;
            }
        }
    }
}
