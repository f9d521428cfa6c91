using System;
using System.IO;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;

namespace Lannoto.Store.Buses
{
    /// <summary>
    /// Wraps a stream and adds reconnection and keepalive.
    /// </summary>
    public class BusStreamOperator : Bus
    {
        /// <summary>
        /// Keepalive frame with an empty payload. RxFrame skips frames of length zero, so the
        /// receiver never surfaces these as data.
        /// </summary>
        private static readonly TxFrame emptyFrame = new TxFrame(NoBytes, 1);

        /// <summary>
        /// Maximum allowed number of bytes to transmit at a time.
        /// If less bytes are immediately available it will block until there are at least one byte to transmit.
        /// If more bytes are immediately available (and a frame boundary has not been reached yet) it will transmit <see cref="MaxTxBytes"/> bytes and then wait again.
        /// </summary>
        public const int MaxTxBytes = 2_097_152; // 2 MiB

        /// <summary>
        /// Holds UTC ticks as a long so the timer, reader and writer threads can update and read it
        /// through Interlocked without a lock.
        /// </summary>
        private long lastActivity;

        /// <summary>
        /// The most recent timestamp of received and sent data.
        /// </summary>
        public DateTime LastActivity => new DateTime(Interlocked.Read(ref lastActivity), DateTimeKind.Utc);

        /// <summary>
        /// Guards only keepaliverunning, so a slow tick that is still blocked in Enqueue is not
        /// overlapped by the next tick.
        /// </summary>
        private readonly object keepalivelock = new object();
        /// <summary>
        /// Guards the reconnecting flag and is the monitor on which threads that hit an error wait
        /// for a reconnect already under way.
        /// </summary>
        private readonly object reconnectlock = new object();

        /// <summary>
        /// Swapped by Reconnect under disposeLock. Reader and writer copy it once per attempt so
        /// that a failure can be matched to the stream that caused it.
        /// </summary>
        private Stream innerStream;

        private readonly Func<Stream> reconnectCallback;

        /// <summary>
        /// Frames are read back with twice this limit, as MaxFrameLength, to leave room for
        /// headers.
        /// </summary>
        public readonly int MaxPayloadLength;
        public readonly int MaxFrameLength;

        /// <summary>
        /// Bounded by txQueueCapacity frames. Keepalive and Push block on it when it is full, and
        /// ForceEnqueue bypasses that limit.
        /// </summary>
        private readonly TxQueue txFrames;
        private readonly MemoryStream memStream;
        private readonly Thread writeThread;

        /// <summary>
        /// Discards duplicate frames.
        /// </summary>
        public BusSequencer Sequencer;

        /// <summary>
        /// Fires every keepaliveMilliseconds. A value of zero fires it once immediately and never
        /// again, per System.Threading.Timer.
        /// </summary>
        private readonly Timer keepalive;
        private bool keepaliverunning;

        /// <summary>
        /// True while one thread owns the reconnect loop. Any other thread that fails meanwhile
        /// waits on reconnectlock instead of reconnecting a second time.
        /// </summary>
        private bool reconnecting;

        /// <summary>
        /// Initializes a new instance of the <see cref="BusStreamOperator" /> class.
        /// </summary>
        /// <param name="name">The name of the bus.</param>
        /// <param name="innerStream">The inner stream.</param>
        /// <param name="keepaliveMilliseconds">The keepalive milliseconds.</param>
        /// <param name="reconnectCallback">The reconnect callback.</param>
        /// <param name="txQueueCapacity">The write queue capacity.</param>
        /// <param name="maxPayloadLength">Maximum length of the payload of each frame.</param>
        public BusStreamOperator(string name, Stream innerStream, int keepaliveMilliseconds, Func<Stream> reconnectCallback, int txQueueCapacity, int maxPayloadLength)
            : base(name, null)
        {
            if (innerStream == null)
            {
                throw new ArgumentNullException(nameof(innerStream));
            }

            if (reconnectCallback == null)
            {
                throw new ArgumentNullException(nameof(reconnectCallback));
            }

            if (txQueueCapacity < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(txQueueCapacity));
            }

            if (keepaliveMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(keepaliveMilliseconds));
            }

            this.txFrames = new TxQueue(txQueueCapacity, maxPayloadLength);
            this.innerStream = innerStream;
            this.reconnectCallback = reconnectCallback;
            this.MaxPayloadLength = maxPayloadLength;
            // For example, a maxPayloadLength of 65536 gives a MaxFrameLength of 131072.
            this.MaxFrameLength = maxPayloadLength * 2; // we assume that a frame header will always be at most MaxPayloadLength
            this.memStream = new MemoryStream();

            // The writer thread starts before lastActivity and the keepalive timer are set, so
            // frames may already be flowing when the constructor returns.
            this.writeThread = Threads.Create(this.Write, nameof(BusStreamOperator) + nameof(this.Write));
            this.writeThread.Start();

            this.lastActivity = DateTime.UtcNow.Ticks;

            this.keepalive = new Timer(Keepalive, null, keepaliveMilliseconds, keepaliveMilliseconds);
        }

        /// <summary>
        /// Timer callback, which may run on several pool threads at once. Exceptions are swallowed
        /// because an exception escaping a timer callback would end the process.
        /// </summary>
        private void Keepalive(object state)
        {
            lock (this.keepalivelock)
            {
                // The previous keepalive is still blocked on a full queue. Real traffic is already
                // pending, so another empty frame would add nothing.
                if (this.keepaliverunning)
                {
                    return;
                }

                this.keepaliverunning = true;
            }

            try
            {
                this.txFrames.Enqueue(emptyFrame);
            }
            catch
            {
                // ignored
            }
            finally
            {
                lock (this.keepalivelock)
                {
                    this.keepaliverunning = false;
                }
            }
        }

        /// <summary>
        /// Reconnect the inner stream
        /// </summary>
        /// <param name="prevStream">
        /// Stream. If null the run is stopped; if changed the reconnect will be skipped
        /// </param>
        /// <param name="ex">
        /// The exception that triggered the reconnect
        /// </param>
        /// <returns>
        /// Whether the run should be stopped
        /// </returns>
        private bool Reconnect(Stream prevStream, Exception ex)
        {
            // Only the first failing thread reconnects. Any other thread waits for it to finish,
            // then returns false so its caller retries on the new stream.
            lock (this.reconnectlock)
            {
                if (this.reconnecting)
                {
                    Monitor.Wait(this.reconnectlock);
                    return false;
                }

                // No stream was taken: the caller stops only if the bus was disposed or an earlier
                // reconnect gave up; after a finished reconnect it retries on the new stream.
                if (prevStream == null)
                {
                    return this.IsDisposed || this.innerStream == null;
                }

                // Another thread has already replaced the failed stream. Returning false makes the
                // caller retry with the current one.
                if (this.innerStream != prevStream)
                {
                    return false;
                }

                this.reconnecting = true;
            }

            try
            {
                // Once the bus is disposed, a stream error is expected and must not start a
                // reconnect.
                if (this.IsDisposed)
                {
                    return true;
                }
                
                if (ex is EndOfStreamException)
                {
                    Tracer.Info($"{this.name} - Graceful socket shutdown: {ex.Message}", this);
                }
                else
                {
                    Tracer.Warn($"{this.name} - socket error", ex, this);
                }

                while (true)
                {
                    Stream newStream = null;
                    Tracer.Info($"{this.name} - retrying", this);
                    
                    // disposeLock serializes this with DisposeCore, so the old stream is disposed
                    // exactly once and innerStream is left null while the callback runs.
                    lock (this.disposeLock)
                    {
                        this.innerStream?.Dispose();
                        this.innerStream = null;
                    }

                    try
                    {
                        // May block for as long as the callback takes. Any exception it throws
                        // ends the bus permanently and disposes it with that exception.
                        newStream = this.reconnectCallback();
                    }
                    catch (Exception ex2)
                    {
                        Tracer.Error($"{this.name} - reconnect callback threw an exception", ex2, this);
                        this.Dispose(ex2);
                        return true;
                    }

                    // A null result is the callback's way of asking for a clean shutdown, not an
                    // error.
                    if (newStream == null)
                    {
                        Tracer.Info($"{this.name} - reconnect returned null. Shutting the bus down gracefully", this);

                        this.Dispose();

                        return true;
                    }

                    try
                    {
                        Tracer.Info($"{this.name} - got new stream", this);

                        // Queued frames belong to the old connection. The sequencer resends
                        // whatever the peer has not acknowledged, so dropping them here loses no
                        // data.
                        this.txFrames.Clear();
                        this.Sequencer?.Resync(newStream);

                        // Dispose may have run while the callback was blocking. The new stream is
                        // only published if the bus is still alive, and otherwise it is closed
                        // here so it does not leak.
                        lock (this.disposeLock)
                        {
                            if (!this.IsDisposed)
                            {
                                this.innerStream = newStream;
                            }
                            else
                            {
                                Tracer.Info($"{this.name} - got new stream but bus was disposed in the meantime. Disposing newly acquired stream", this);
                                newStream.Dispose();
                                return true;
                            }
                        }

                        Tracer.Info($"{this.name} - reconnect successful", this);
                        return false;
                    }
                    catch (Exception ex2)
                    {
                        // A failed resync disposes the stream just obtained and loops back to ask
                        // the callback for another one.
                        Tracer.Error($"{this.name} - an error occurred during resync request - retrying reconnect", ex2, this);
                        newStream.Dispose();
                    }
                }

            }
            finally
            {
                // Resets the activity clock so that time spent reconnecting does not count as idle
                // time.
                Interlocked.Exchange(ref this.lastActivity, DateTime.UtcNow.Ticks);

                lock (this.reconnectlock)
                {
                    this.reconnecting = false;
                    // Wakes every thread blocked at Monitor.Wait above, whether the reconnect
                    // succeeded or not.
                    Monitor.PulseAll(this.reconnectlock);
                }
            }
        }

        /// <summary>
        /// Directly add a frame to the send queue bypassing the frame limit.
        /// Can be used to send important data when under heavy load.
        /// </summary>
        /// <param name="frame">The frame.</param>
        public void ForceEnqueue(TxFrame frame)
        {
            this.txFrames.ForceEnqueue(frame);
        }

        /// <summary>
        /// Thread main loop
        /// </summary>
        private void Write()
        {
            // Runs on the dedicated writer thread until the queue reports its end or a reconnect
            // says to stop.
            while (true)
            {
                // Returns at most MaxTxBytes per call, possibly joining several queued frames. It
                // returns null once the queue has been disposed.
                var bytes = this.txFrames.Dequeue(MaxTxBytes);

                // reached end of mux -> graceful exit
                if (bytes == null)
                {
                    break;
                }

                // Between the reconnect's dispose and its publish, innerStream is null. Writing to
                // null throws, and that exception leads back into Reconnect.
                var stream = this.innerStream; // atomic access to the stream field to prevent conflicts with reconnect

                try
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // no flush here as we cannot partially write now and there might be frames after this one waiting to be sent
                }
                catch (Exception ex)
                {
                    // If the reconnect succeeds, the bytes that failed are not written again here.
                    // The sequencer resync is what restores them.
                    if (this.Reconnect(stream, ex))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Tell the bus to release a frame.
        /// </summary>
        /// <param name="ack">The sequence number of the highest confirmed frame.</param>
        public void Acknowledge(long ack)
        {
            this.txFrames.Acknowledge(ack);
        }

        /// <summary>
        /// Receive a frame.
        /// </summary>
        /// <returns>Returns the received frame or null if the end of the stream has been reached. Blocks if no frame is ready yet.</returns>
        internal override RxFrame Pull(Bus sourceBus)
        {
            // Loops until a whole frame is read. Each failed read triggers a reconnect, and once
            // the bus is stopped the first recorded exception is rethrown.
            while (true)
            {
                Stream stream = null;
                try
                {
                    stream = this.innerStream; // atomic access to the stream field to prevent conflicts with reconnect
                    // Blocks until a complete frame arrives. Keepalive frames are consumed inside
                    // this constructor and never returned.
                    var frame = new RxFrame(stream, this.MaxFrameLength);
                    Interlocked.Exchange(ref this.lastActivity, DateTime.UtcNow.Ticks);
                    return frame;
                }
                catch (Exception ex)
                {
                    if (this.Reconnect(stream, ex))
                    {
                        this.Rethrow();
                    }
                }
            }
        }

        /// <summary>
        /// Send a frame.
        /// </summary>
        /// <param name="frame">Buffer to send.</param>
        /// <param name="sourceBus">Ignored.</param>
        internal override void Push(TxFrame frame, Bus sourceBus)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            try
            {
                this.txFrames.Enqueue(frame);
            }
            catch (Exception exception)
            {
                // A failed enqueue usually means the queue has been disposed. The whole bus is
                // torn down and the caller sees the exception.
                this.DisposeAndRethrow(exception);
            }
        }

        /// <summary>
        /// The keepalive timer is stopped first, and the tx queue is disposed before the stream, so
        /// the writer thread leaves its loop instead of writing to a closed stream.
        /// </summary>
        protected override void DisposeCore()
        {
            this.keepalive?.Dispose();
            this.txFrames?.Dispose(this.FirstException);

            this.innerStream?.Dispose();
            this.memStream?.Dispose();
            base.DisposeCore();
        }
    }
}
