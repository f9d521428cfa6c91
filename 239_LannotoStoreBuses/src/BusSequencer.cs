/*
 * Numbers outgoing frames, keeps each one until the peer acknowledges it, and delivers incoming
 * frames only in unbroken sequence order. The leading header of each frame is a signed number:
 * positive is a data frame's sequence number, zero introduces an acknowledgement, and negative is
 * a resync request carrying the next expected number. Push and Pull share the unacknowledged list
 * under acklock, so Push blocks once 256 frames are waiting and Pull wakes it as acknowledgements
 * arrive. Resends and acknowledgements need the inner bus to be a BusStreamOperator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Buses
{
    public class BusSequencer : Bus
    {
        private const int MaximumUnacknowledged = 256;
        private readonly object acklock = new object();
        private readonly LinkedList<KeyValuePair<long, TxFrame>> unacknowledged = new LinkedList<KeyValuePair<long, TxFrame>>();

        private readonly object pushlock = new object();
        /// <summary>
        /// Starts at 0 and is incremented before use, so the first frame is numbered 1, matching
        /// the receiver's initial nextExpected.
        /// </summary>
        private long lastSent;

        private long nextExpected = 1;

        public readonly int MaxPayloadLength;


        public BusSequencer(string name, Bus innerBus, int maxPayloadLength)
            : base(name, innerBus)
        {
            MaxPayloadLength = maxPayloadLength;
        }

        public void Resync(Stream op)
        {
            var nowExpectedKey = Interlocked.Read(ref nextExpected);
            Tracer.Info($"{name} - sending resync request: {nowExpectedKey}", this, nameof(Resync));
            var frame = new TxFrame(NoBytes, MaxPayloadLength);
            // Negated so the peer can tell it from data frames: with nextExpected at 5 the header
            // is -5.
            frame.AddHeader(Compact.GetBytes(-nowExpectedKey));
            var headerBytes = frame.RawData;
            op.Write(headerBytes, 0, headerBytes.Length);
        }

        internal override RxFrame Pull(Bus sourceBus)
        {
            while (true)
            {
                RxFrame frame = Pull();

                var type = Compact.ReadInt64(frame.Stream);
                if (type == 0)
                {
                    var acknowledgedSenderKey = Compact.ReadInt64(frame.Stream);
                    lock (acklock)
                    {
                        // Acknowledgements are cumulative: every stored frame up to and including
                        // the given number is dropped.
                        while (unacknowledged.Count > 0 && (unacknowledged.First.Value.Key <= acknowledgedSenderKey))
                            unacknowledged.RemoveFirst();
                        Monitor.PulseAll(acklock);
                    }
                    continue;
                }
                if (type < 0)
                {
                    var resenderKey = -type;
                    Tracer.Info($"{name} - received resync request: {nextExpected}", this, nameof(Pull));

                    lock (acklock)
                    {
                        // Frames below the requested number have already arrived and are dropped.
                        // The rest are queued again in their original order, still carrying their
                        // original sequence headers.
                        while (unacknowledged.Count > 0 && (unacknowledged.First.Value.Key < resenderKey))
                            unacknowledged.RemoveFirst();
                        foreach (var msg in unacknowledged)
                            ((BusStreamOperator)InnerBus).ForceEnqueue(msg.Value);
                        Monitor.PulseAll(acklock);
                    }

                    Tracer.Info($"{name} - finished resyncing", this, nameof(Pull));
                    continue;
                }

                var nowExpectedKey = Interlocked.Read(ref nextExpected);
                // A frame with any other number, such as a duplicate from a resend, is discarded
                // and the loop pulls again.
                if (type == nowExpectedKey)
                {
                    Interlocked.Exchange(ref nextExpected, nowExpectedKey + 1);
                    ((BusStreamOperator)InnerBus).Acknowledge(type);
                    return frame;
                }
            }
        }

        internal override void Push(TxFrame frame, Bus sourceBus)
        {
            if (frame == null)
                throw new ArgumentNullException(nameof(frame));

            lock (pushlock)
            {
                lastSent++;
                lock (acklock)
                {
                    // Back-pressure: waits until acknowledgements or disposal free room in the
                    // list.
                    while (unacknowledged.Count >= MaximumUnacknowledged)
                        Monitor.Wait(acklock);
                    // Numbered under acklock before being stored, so a resend pushes the frame with
                    // the same sequence header.
                    frame.AddHeader(Compact.GetBytes(lastSent));
                    // After disposal the frame is still pushed but no longer kept for resending.
                    if (!IsDisposed)
                        unacknowledged.AddLast(new KeyValuePair<long, TxFrame>(lastSent, frame));
                }
                this.Push(frame);
            }
        }

        protected override void DisposeCore()
        {
            lock (acklock)
            {
                unacknowledged.Clear();
                // Wakes any Push waiting for room; the cleared list lets it go on.
                Monitor.PulseAll(acklock);
            }
            base.DisposeCore();
        }
    }
}
