namespace Lannoto.Store.Bus
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    using Lannoto.Common.Tracing;

    /// <summary>
    /// Numbers outgoing frames and keeps each one until the peer acknowledges it, so a reconnect
    /// can resend everything still unacknowledged. The header is a compact value: zero marks an
    /// ack, a negative value a resync request, a positive value a data sequence number.
    /// </summary>
    public class BusSequencer : Bus
    {
        /// <summary>
        /// Push blocks once this many frames are waiting for an ack, which bounds memory held for
        /// resending.
        /// </summary>
        private const int MaximumUnacknowledged = 256;

        private readonly object acklock = new object();

        /// <summary>
        /// Ordered by sequence number, because Push appends under pushlock with an increasing
        /// lastSent; the ack and resync handling depends on that order.
        /// </summary>
        private readonly LinkedList<KeyValuePair<long, TxFrame>> unacknowledged =
            new LinkedList<KeyValuePair<long, TxFrame>>();

        private readonly object pushlock = new object();

        private long lastSent;

        /// <summary>
        /// Sequence numbers start at 1, so 0 stays free to mark an ack header.
        /// </summary>
        private long nextExpected = 1;

        public readonly int MaxPayloadLength;

        public BusSequencer(string name, Bus innerBus, int maxPayloadLength) : base(name, innerBus)
        {
            this.MaxPayloadLength = maxPayloadLength;
        }

        /// <summary>
        /// Asks the peer to resend from the first frame this side has not yet received. For
        /// example, if frames 1 to 4 arrived, nextExpected is 5 and the header carries -5.
        /// </summary>
        public void Resync(Stream op)
        {
            long prevValue = Interlocked.Read(ref this.nextExpected);
            Tracer.Info($"{this.name} - sending resync request: {prevValue}", this, "Resync");
            TxFrame tx = new TxFrame(Bus.noBytes, this.MaxPayloadLength);
            // Negated so the peer reads it as a resync request; nextExpected is at least 1, so the
            // value is never zero.
            tx.AddHeader(Compact.GetCompactBytes(-prevValue));
            var txData = tx.RawData;
            op.Write(txData, 0, txData.Length);
        }

        /// <summary>
        /// Loops until an in-order data frame arrives. Acks and resync requests are handled here
        /// and never reach the caller.
        /// </summary>
        internal override RxFrame Pull(Bus sourceBus)
        {
            for (;;)
            {
                RxFrame rx = this.Pull();
                
                long n = Compact.ReadInt64(rx.Stream);
                if (n == 0)
                {
                    // this is an Ack packet - get the ack and dequeue all chunks up to and including the acked chunk
                    long ack = Compact.ReadInt64(rx.Stream);

                    // Acks are cumulative: an ack of 7 frees every queued frame numbered 7 or
                    // lower.
                    lock (this.acklock)
                    {
                        while (this.unacknowledged.Count > 0)
                        {
                            var first = this.unacknowledged.First.Value;
                            if (first.Key > ack)
                                break;

                            this.unacknowledged.RemoveFirst();
                        }

                        // Wakes pushers blocked on a full queue.
                        Monitor.PulseAll(this.acklock);
                    }

                    continue;
                }

                if (n < 0)
                {
                    // this is a Resync packet
                    long resyncPos = -n;
                    Tracer.Info(
                        $"{this.name} - received resync request: {this.nextExpected}",
                        this,
                        "Pull");

                    lock (this.acklock)
                    {
                        // remove all chunks before the resync chunk
                        while (this.unacknowledged.Count > 0)
                        {
                            var first = this.unacknowledged.First.Value;
                            // The frame at resyncPos is kept, because the peer has not received it
                            // yet.
                            if (first.Key >= resyncPos)
                                break;

                            this.unacknowledged.RemoveFirst();
                        }

                        // resend everything from the resync chunk on
                        foreach (var kvp in this.unacknowledged)
                        {
                            ((BusStreamOperator)this.InnerBus).ForceEnqueue(kvp.Value);
                        }

                        Monitor.PulseAll(this.acklock);
                    }

                    Tracer.Info(name + " - finished resyncing", this, "Pull");
                    continue;
                }

                var prevValue = Interlocked.Read(ref this.nextExpected);
                // Duplicates and out-of-order frames, such as frames resent after a resync, are
                // dropped. Only nextExpected is accepted.
                if (n != prevValue)
                    continue;

                Interlocked.Exchange(ref this.nextExpected, prevValue + 1);
                ((BusStreamOperator)this.InnerBus).Acknowledge(n);

                return rx;
            }
        }

        /// <summary>
        ///     Pushes this TxData. Blocks until the unacknowledged queue has capacity for it.
        /// </summary>
        internal override void Push(TxFrame frame, Bus sourceBus)
        {
            if (frame == null)
                throw new ArgumentNullException(nameof(frame));

            // ReSharper disable once InconsistentlySynchronizedField
            lock (this.pushlock)
            {
                // Numbers are taken under pushlock, so the queue order and the wire order match
                // the numbering.
                this.lastSent++;
                
                lock (this.acklock)
                {
                    while (this.unacknowledged.Count >= MaximumUnacknowledged)
                    {
                        // Dispose clears the queue and pulses, which releases this wait.
                        Monitor.Wait(this.acklock);
                    }

                    // The header is added under acklock before the frame is queued, so a resync on
                    // the pull thread only ever resends frames that carry their sequence number.
                    frame.AddHeader(Compact.GetCompactBytes(this.lastSent));

                    //if disposed - the queued frames are to be discarded, don't queue more, especially not if aknowledgement is waiting forever for more events
                    if(!this.disposed)
                        this.unacknowledged.AddLast(new KeyValuePair<long, TxFrame>(this.lastSent, frame));
                }

                this.Push(frame);
            }
        }

        public override void Dispose(Exception ex)
        {
            lock (this.disposeLock)
            {
                // acklock is held during dispose so a blocked or new pusher cannot queue a frame
                // while the queue is being cleared.
                lock (this.acklock)
                {
                    if (this.disposed)
                        return;
                    
                    base.Dispose(ex);
                    
                    //clear the unacknowledged list so we don't hang waiting for an ack that will never come.
                    this.unacknowledged.Clear();
                    Monitor.PulseAll(this.acklock);
                        //releases all push threads who are waiting for the acknowledge queue to release capacity.
                }
            }
        }
    }
}
