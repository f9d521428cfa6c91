/*
 * Bounded producer/consumer send queue of TxFrames that also carries a pending acknowledgement
 * number, with every step guarded by the monitor of the inner queue. Producers call Enqueue, which
 * blocks while the queue is full, or ForceEnqueue, which ignores capacity. Acknowledge records the
 * latest acknowledgement and wakes waiters. Dequeue waits for a frame, a nonzero acknowledgement,
 * or closure. It then packs whole frames up to maxsize into one buffer, with an acknowledgement
 * frame first when one is pending. Dispose closes the queue, and later enqueues rethrow the stored
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using System.Threading;

namespace Lannoto.Store.Buses {
    public sealed class TxQueue : IDisposable {
        /// <summary>
        /// Used as the closed state when Dispose is given no exception.
        /// </summary>
        static readonly Exception DefaultClosedException = new ObjectDisposedException(typeof(BlockingQueueV2<TxFrame>).Name, "Queue is closed");

        readonly int Capacity;
        readonly Queue<TxFrame> queue;

        System.Exception closedException;
        /// <summary>
        /// Zero means no acknowledgement is pending; Acknowledge overwrites the value rather than
        /// accumulating it.
        /// </summary>
        long acknowledgement;

        public readonly int MaxPayloadLength;

        public TxQueue(int capacity, int maxPayloadLength) {
            if (capacity <= 0)
                throw new ArgumentOutOfRangeException("capacity", "Capacity must be non-negative");

            Capacity = capacity;
            MaxPayloadLength = maxPayloadLength;

            queue = new Queue<TxFrame>(capacity);
        }

        bool Closed {
            get { return closedException != null; }
        }

        public void Enqueue(TxFrame item) {
            lock (queue) {
                // Close pulses the monitor, so producers blocked here wake and throw instead of
                // waiting forever.
                while (queue.Count >= Capacity && !Closed)
                    Monitor.Wait(queue);

                if (Closed)
                    throw closedException;

                queue.Enqueue(item);
                // Consumers can only be waiting for frames while the queue is empty, so waking
                // them on the transition to one item is enough.
                if (queue.Count == 1)
                    Monitor.PulseAll(queue);
            }
        }

        /// <summary>
        /// This may push Count above Capacity; Enqueue then blocks until Dequeue drains the queue
        /// below Capacity.
        /// </summary>
        public void ForceEnqueue(TxFrame item) {
            lock (queue) {
                if (Closed)
                    throw closedException;

                queue.Enqueue(item);
                if (queue.Count == 1)
                    Monitor.PulseAll(queue);
            }
        }

        public void Acknowledge(long ack) {
            lock (queue) {
                acknowledgement = ack;
                Monitor.PulseAll(queue);
            }
        }

        public byte[] Dequeue(int maxsize) {
            lock (queue) {
                // If the queue is closed while empty with no acknowledgement, the loop exits and
                // the method returns null.
                while (queue.Count <= 0 && acknowledgement == 0 && !Closed) {
                    if (!Monitor.Wait(queue, Deadline.Infinite))
                        throw new TimeoutException();
                }

                // The acknowledgement is read and cleared under the same lock, so each value is
                // sent once.
                long ack = this.acknowledgement; // get current acknowledgement
                this.acknowledgement = 0; // clear acknowledgement

                int buflen = 0;
                if (queue.Count > 0) {
                    List<TxFrame> frames = new List<TxFrame>();

                    // add acknowledge header
                    if (ack != 0) {
                        // The acknowledgement frame has an empty payload; because headers are
                        // written in reverse, the ZeroBytes header precedes the encoded
                        // acknowledgement.
                        TxFrame acknowledgementFrame = new TxFrame(Bus.NoBytes, MaxPayloadLength);
                        acknowledgementFrame.AddHeader(Compact.GetBytes(ack));
                        acknowledgementFrame.AddHeader(Bus.ZeroBytes);

                        frames.Add(acknowledgementFrame);
                        
                        int acknowledgementFramePacketSize = acknowledgementFrame.RawData.Length;
                        buflen += acknowledgementFramePacketSize;
                        // maxsize may go negative here; then no queued frame fits and only the
                        // acknowledgement is sent.
                        maxsize -= acknowledgementFramePacketSize;
                    }

                    // iterate over current queued items
                    int qlen = queue.Count;
                    for (int i = 0; i < qlen; i++) {
                        TxFrame frame = queue.Peek(); // peek the frame first to check if fits in the packet
                        byte[] rawdata = frame.RawData;
                        // The first frame is always taken when nothing precedes it, even if it
                        // exceeds maxsize. With maxsize 100 and frames of 60 and 50 bytes, the
                        // first is taken and maxsize drops to 40, then 50 > 40 stops the loop.
                        if (buflen != 0 && rawdata.Length > maxsize)
                            break;

                        frames.Add(frame);
                        queue.Dequeue();

                        maxsize -= rawdata.Length;
                        buflen += rawdata.Length;
                    }

                    // Frames are concatenated in order; RawData on an assembled frame returns its
                    // cached bytes.
                    byte[] buffer = new byte[buflen];

                    byte[] data = null;

                    int j = 0;
                    int offset = 0;
                    while (j < frames.Count) {
                        data = frames[j].RawData;
                        System.Buffer.BlockCopy(data, 0, buffer, offset, data.Length);
                        j += 1;
                        offset += data.Length;
                    }

                    // wake-up all producers trying to enqueue items if the queue is no longer full
                    if (queue.Count < Capacity)
                        Monitor.PulseAll(queue);

                    return buffer;
                }

                // create acknowledgment frame
                else if (ack != 0) {
                    TxFrame acknowledgementFrame = new TxFrame(Bus.NoBytes, MaxPayloadLength);
                    acknowledgementFrame.AddHeader(Compact.GetBytes(ack));
                    acknowledgementFrame.AddHeader(Bus.ZeroBytes);

                    return acknowledgementFrame.RawData;
                }
                return null;
            }
        }

        /// <summary>
        /// Drops queued frames and any pending acknowledgement, and wakes blocked producers.
        /// </summary>
        public void Clear() {
            lock (queue) {
                acknowledgement = 0;
                queue.Clear();
                Monitor.PulseAll(queue);
            }
        }

        void Close(Exception exception = null) {
            lock (queue) {
                // Only the first closing exception is kept; later calls change nothing.
                if (!Closed) {
                    closedException = exception ?? DefaultClosedException;
                    Monitor.PulseAll(queue);
                }
            }
        }

        public void Dispose(Exception exception) {
            // Any exception from closing is swallowed, so Dispose never throws.
            try { Close(exception); }
            catch { }
        }

        public void Dispose() {
            Dispose(null);
        }
    }
}
