/*
 * Shares one inner bus among several upper buses. Each outgoing frame is tagged with the sender's
 * index, and each incoming frame is routed to the matching per-bus queue. ConnectBuses must run
 * once, before any traffic: it gives each bus its MuxID and starts the background thread that does
 * the routing. Upper buses then block in Pull on their own queue until a frame arrives or the mux
 * is disposed.
 */
using System;
using System.Linq;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Utils;

namespace Lannoto.Store.Buses
{
    public class BusMux : Bus
    {
        private Bus[] buses;
        private BlockingQueueV2<RxFrame>[] busRxQueues;
        private readonly Thread muxPullThread;
        private readonly object pushLock = new object();

        public BusMux(string name, Bus innerBus) : base(name, innerBus)
        {
            muxPullThread = Threads.Create(InternalMuxPullThread, nameof(InternalMuxPullThread));
        }

        /// <summary>
        /// Rejects a second call, an empty or null list, buses whose InnerBus is not this mux, and
        /// buses holding a MuxID other than -1. For example, three buses get MuxIDs 0, 1 and 2,
        /// each with its own queue of rxQueueCapacity frames.
        /// </summary>
        public void ConnectBuses(int rxQueueCapacity, params Bus[] connectedBuses)
        {
            if (connectedBuses == null)
                throw new ArgumentNullException(nameof(connectedBuses));
            if (buses != null)
                throw new Exception("Mux endpoints already connected");
            if (connectedBuses.Length < 1)
                throw new Exception("must connect at least one bus to the mux");
            if (connectedBuses.Any(x => x == null))
                throw new ArgumentNullException(nameof(connectedBuses));
            if (connectedBuses.Any(x => !ReferenceEquals(x.InnerBus, this)))
                throw new Exception("not all of the supplied buses are connected to this mux");
            if (connectedBuses.Any(x => x.MuxID != -1))
                throw new Exception("one or more buses are already connected to a different mux");
            if (rxQueueCapacity < 1)
                throw new ArgumentOutOfRangeException(nameof(rxQueueCapacity));

            buses = new Bus[connectedBuses.Length];
            busRxQueues = new BlockingQueueV2<RxFrame>[connectedBuses.Length];

            for (int i = 0; i < connectedBuses.Length; i++)
            {
                connectedBuses[i].MuxID = i;
                buses[i] = connectedBuses[i];
                busRxQueues[i] = new BlockingQueueV2<RxFrame>(rxQueueCapacity);
            }

            muxPullThread.Start();
        }

        private void InternalMuxPullThread()
        {
            try
            {
                while (!this.IsDisposed)
                {
                    // Reads the index header added in Push; an index outside the connected range
                    // throws and disposes the whole mux.
                    RxFrame frame = Pull();
                    int busID = Compact.ReadInt32(frame.Stream);
                    // With no deadline, a full queue for one bus holds this thread and so stops
                    // delivery to every other bus as well.
                    busRxQueues[busID].Enqueue(frame, Deadline.Infinite);
                }
            }
            catch (Exception exc)
            {
                // Any failure, including the inner bus failing, disposes the mux, whose
                // DisposeCore closes every queue with the first exception.
                Dispose(exc);
            }
        }

        protected override void DisposeCore()
        {
            foreach (var busqueue in busRxQueues ?? new BlockingQueueV2<RxFrame>[0])
                busqueue.Close(FirstException);
            // Skips the abort when disposal runs on the pull thread itself, as it does from that
            // thread's catch block.
            if (Thread.CurrentThread != muxPullThread)
                muxPullThread.Abort();
            base.DisposeCore();
        }

        internal override RxFrame Pull(Bus sourceBus)
        {
            int id = sourceBus.MuxID;
            var topBus = buses[id];
            RxFrame frame;
            // A false result follows the queue being closed in DisposeCore; Rethrow then raises
            // the stored failure.
            if (busRxQueues[id].Dequeue(out frame, Deadline.Infinite))
                return frame;
            Rethrow();  //this will never return
            return null; // to please compiler            
        }

        internal override void Push(TxFrame frame, Bus sourceBus) // must be internal so that the mux can call it from other objects of the same class
        {
            try
            {
                // The lock keeps the index header and the push of one frame together when several
                // buses send at the same time.
                lock (pushLock)
                {
                    int id = sourceBus.MuxID;
                    var topBus = buses[id];
                    frame.AddHeader(Compact.GetBytes(id));
                    this.Push(frame);
                }
            }
            catch (Exception ex)
            {
                this.DisposeAndRethrow(ex);
            }
        }
    }
}
