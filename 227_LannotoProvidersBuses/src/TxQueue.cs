/*
 * Holds outgoing frames for a sender thread and lets a pending acknowledgement ride along with
 * them. Producers call Enqueue, which blocks while the queue is at capacity, or ForceEnqueue,
 * which ignores the limit. Acknowledge records the latest acknowledgement value. Dequeue waits
 * until there is a frame, an acknowledgement or a closed queue, then returns one byte array
 * joining an optional acknowledgement frame and as many queued frames as fit. All state is guarded
 * by the queue's monitor, and each change that may unblock a waiter pulses it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Lannoto.Providers.Buses
{
    public class TxQueue : IDisposable
    {
        private static readonly Exception DefaultClosedException = new ObjectDisposedException(typeof(Lannoto.Base.Collections.BlockingQueueV2<TxFrame>).Name, "Queue is closed");
        private static readonly byte[] blankArray = new byte[0];
        /// <summary>
        /// Added as the acknowledgement frame's last header, so it is the first value read from
        /// that frame.
        /// </summary>
        private static readonly byte[] zeroArray = Compact.GetCompactBytes(0L);
        private readonly int Capacity;
        private readonly Queue<TxFrame> queue;
        private Exception closedException;
        /// <summary>
        /// Zero means no acknowledgement is pending; a new call overwrites an unsent one rather
        /// than queuing it.
        /// </summary>
        private long acknowledgement;

        public TxQueue(int capacity)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException("capacity", "Capacity must be non-negative");
            }
            this.Capacity = capacity;
            this.queue = new Queue<TxFrame>(capacity);
        }

        private bool Closed
        {
            get { return this.closedException != null; }
        }

        public void Enqueue(TxFrame item)
        {
            lock (this.queue)
            {
                while (this.queue.Count >= this.Capacity && !this.Closed)
                {
                    Monitor.Wait(this.queue);
                }
                if (this.Closed)
                {
                    throw this.closedException;
                }
                this.queue.Enqueue(item);
                // Producers and the consumer wait on the same monitor. Pulsing on the empty-to-one
                // transition wakes a consumer that found the queue empty.
                if (this.queue.Count == 1)
                {
                    Monitor.PulseAll(this.queue);
                }
            }
        }

        /// <summary>
        /// The queue may grow past Capacity here, and Enqueue callers then wait until it drops
        /// below it.
        /// </summary>
        public void ForceEnqueue(TxFrame item)
        {
            lock (this.queue)
            {
                if (this.Closed)
                {
                    throw this.closedException;
                }
                this.queue.Enqueue(item);
                if (this.queue.Count == 1)
                {
                    Monitor.PulseAll(this.queue);
                }
            }
        }

        public void Acknowledge(long ack)
        {
            lock (this.queue)
            {
                this.acknowledgement = ack;
                Monitor.PulseAll(this.queue);
            }
        }

        public byte[] Dequeue(int maxsize)
        {
            lock (this.queue)
            {
                // A closed queue ends the wait even with nothing pending. Frames still queued
                // after Close are still handed out.
                while (this.queue.Count <= 0 && this.acknowledgement == 0 && !this.Closed)
                {
                    if (!Monitor.Wait(this.queue, (TimeSpan)Base.Utilities.Deadline.Infinite))
                    {
                        throw new TimeoutException();
                    }
                }
                long ack = this.acknowledgement;
                this.acknowledgement = 0;
                int bufferlen = 0;
                if (this.queue.Count > 0)
                {
                    List<TxFrame> pullQueue = new List<TxFrame>();
                    if (ack != 0)
                    {
                        TxFrame ackFrame = new TxFrame(TxQueue.blankArray);
                        ackFrame.AddHeader(Compact.GetCompactBytes(ack));
                        ackFrame.AddHeader(TxQueue.zeroArray);
                        pullQueue.Add(ackFrame);
                        int ackLen = ackFrame.RawData.Length;
                        bufferlen += ackLen;
                        // The acknowledgement frame's size counts against maxsize like any other
                        // frame.
                        maxsize -= ackLen;
                    }
                    int count = this.queue.Count;
                    for (int i = 0; i < count; i++)
                    {
                        TxFrame peek = this.queue.Peek();
                        byte[] rawData = peek.RawData;
                        // Without a leading acknowledgement the first frame is always taken, even
                        // if larger than maxsize; after that the batch stops at the first frame
                        // that does not fit. For example, with maxsize 1000 and frames of 600, 300
                        // and 200 bytes, the first two are taken, leaving 100, and the 200-byte
                        // frame waits. With an acknowledgement first, even the first frame must
                        // fit.
                        if (bufferlen != 0 && rawData.Length > maxsize)
                        {
                            break;
                        }
                        pullQueue.Add(peek);
                        this.queue.Dequeue();
                        maxsize -= rawData.Length;
                        bufferlen += rawData.Length;
                    }
                    byte[] onTheWire = new byte[bufferlen];
                    byte[] buf = null;
                    int j = 0;
                    int offset = 0;
                    while (j < pullQueue.Count)
                    {
                        buf = pullQueue[j].RawData;
                        Buffer.BlockCopy(buf, 0, onTheWire, offset, buf.Length);
                        j++;
                        offset += buf.Length;
                    }
                    // Frames were removed, so producers blocked on a full queue are woken.
                    if (this.queue.Count < this.Capacity)
                    {
                        Monitor.PulseAll(this.queue);
                    }
                    return onTheWire;
                }
                if (ack != 0)
                {
                    TxFrame ackFrame = new TxFrame(TxQueue.blankArray);
                    ackFrame.AddHeader(Compact.GetCompactBytes(ack));
                    ackFrame.AddHeader(TxQueue.zeroArray);
                    return ackFrame.RawData;
                }
                // Reached only when the queue is closed with nothing pending.
                return null;
            }
        }

        /// <summary>
        /// Drops pending frames and any unsent acknowledgement, then wakes producers waiting for
        /// space.
        /// </summary>
        public void Clear()
        {
            lock (this.queue)
            {
                this.acknowledgement = 0;
                this.queue.Clear();
                Monitor.PulseAll(this.queue);
            }
        }

        /// <summary>
        /// Only the first close counts. Waiters wake, later Enqueue and ForceEnqueue calls throw
        /// the stored exception, and Dequeue returns null once nothing is pending.
        /// </summary>
        public void Close(Exception exception = null)
        {
            lock (this.queue)
            {
                if (this.Closed)
                {
                    return;
                }
                this.closedException = exception ?? TxQueue.DefaultClosedException;
                Monitor.PulseAll(this.queue);
            }
        }

        /// <summary>
        /// Closes with the default exception and swallows anything Close throws.
        /// </summary>
        void IDisposable.Dispose()
        {
            try
            {
                this.Close();
            }
            catch
            {
            }
        }
    }
}
