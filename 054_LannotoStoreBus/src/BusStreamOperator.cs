/*
 * Exposes a stream as the lowest layer of the bus stack. A dedicated write thread drains a bounded
 * TxQueue into the stream in batches of up to MaxTxBytes, while Pull reads frames from the stream
 * on the caller's thread. An I/O failure on either side goes through Reconnect: one thread gets a
 * new stream from the callback while the others wait, then pending frames are dropped and, if a
 * Sequencer is attached, a resync request is written before the new stream is used. A timer
 * enqueues an empty frame so idle links still carry traffic, and Dispose records the exception
 * that callers will see.
 */
namespace Lannoto.Store.Bus
{
    using System;
    using System.IO;
    using System.Threading;

    using Lannoto.Common.Tracing;
    using Lannoto.Common.Utils;

    /// <summary>
    /// Wraps a stream into a bus for the multiplexer and keeps the connection alive with a keepalive message.
    /// </summary>
    public class BusStreamOperator : Bus
    {
        /// <summary>
        /// Maximum number of bytes to write to the network stream in a single write call.
        /// </summary>
        public const int MaxTxBytes = 2097152;

        /// <summary>
        /// A single shared frame with no payload. Each keepalive tick enqueues this same instance
        /// rather than building a new frame.
        /// </summary>
        private static readonly TxFrame emptyFrame = new TxFrame(Bus.noBytes, 1);

        /// <summary>
        /// Stored as UTC ticks in a long so Interlocked can read and write it from the reader,
        /// reconnect and property threads. It is refreshed when a frame is read and after each
        /// reconnect attempt, but not when bytes are written.
        /// </summary>
        private long lastActivity;

        private Stream innerStream;

        /// <summary>
        /// Returns when a new stream is available for communication
        /// </summary>
        private readonly Func<Stream> reconnectCallback;

        /// <summary>
        /// Passed to the TxQueue and used to derive MaxFrameLength.
        /// </summary>
        public readonly int MaxPayloadLength;

        /// <summary>
        /// The largest frame Pull accepts is twice the payload limit; a payload limit of 1000 gives
        /// 2000.
        /// </summary>
        public readonly int MaxFrameLength;

        public DateTime LastActivity => new DateTime(Interlocked.Read(ref this.lastActivity), DateTimeKind.Utc);

        /// <summary>
        /// Thread-safe Frame queue. As many parallel threads as necessary may enqueue at will.
        /// </summary>
        private readonly TxQueue txFrames;

        private readonly MemoryStream memStream;

        /// <summary>
        /// Thread that dequeues from txFrames and writes to the inner stream.
        /// </summary>
        private readonly Thread writeThread;

        /// <summary>
        /// Set from outside after construction. When it is non-null, Reconnect writes this
        /// sequencer's resync request to each new stream. BusSequencer in turn calls ForceEnqueue
        /// and Acknowledge on this operator.
        /// </summary>
        public BusSequencer Sequencer;

        public BusStreamOperator(
            string name,
            Stream innerStream,
            int keepaliveMilliseconds,
            Func<Stream> reconnectCallback,
            int txQueueCapacity,
            int maxPayloadLength)
            : base(name, null)
        {
            if (innerStream == null)
                throw new ArgumentNullException(nameof(innerStream));

            if (reconnectCallback == null)
                throw new ArgumentNullException(nameof(reconnectCallback));

            if (txQueueCapacity < 1)
                throw new ArgumentOutOfRangeException(nameof(txQueueCapacity));

            if (keepaliveMilliseconds < 0)
                throw new ArgumentOutOfRangeException(nameof(keepaliveMilliseconds));

            this.txFrames = new TxQueue(txQueueCapacity, maxPayloadLength);

            this.innerStream = innerStream;
            this.reconnectCallback = reconnectCallback;
            this.MaxPayloadLength = maxPayloadLength;
            this.MaxFrameLength = maxPayloadLength * 2;
            this.memStream = new MemoryStream();
            // The write thread starts before the keepalive timer exists, so it can begin draining
            // the queue at once.
            this.writeThread = Threads.Create(this.Write, nameof(BusStreamOperator) + "Write");
            this.writeThread.Start();
            this.lastActivity = DateTime.UtcNow.Ticks;
            // The due time and the period are both keepaliveMilliseconds. With zero, the timer
            // callback runs once, immediately.
            this.keepalive = new Timer(this.Keepalive, null, keepaliveMilliseconds, keepaliveMilliseconds);
        }

        private readonly object keepalivelock = new object();
        private bool keepaliverunning;
        private readonly Timer keepalive;

        private void Keepalive(object state)
        {
            lock (this.keepalivelock)
            {
                // Enqueue can block while the queue is full. This guard keeps later timer ticks
                // from piling up further blocked callbacks, and a skipped tick loses nothing.
                if (this.keepaliverunning)
                    return;

                this.keepaliverunning = true;
            }

            try
            {
                // Failures are swallowed so that a closed queue after Dispose does not throw on a
                // timer thread.
                this.txFrames.Enqueue(emptyFrame);
            }
            catch
            {
                // ignore
            }
            finally
            {
                lock (this.keepalivelock)
                {
                    this.keepaliverunning = false;
                }
            }
        }

        private readonly object reconnectlock = new object();
        private bool reconnecting;

        /// <summary>
        /// Returns true when the caller should stop because the bus is disposed or shutting down.
        /// It returns false when the caller should retry on the current innerStream. Only one
        /// thread reconnects at a time; the others block until it finishes and then retry.
        /// </summary>
        private bool Reconnect(Stream prevStream, Exception exception)
        {
            lock (this.reconnectlock)
            {
                if (this.reconnecting)
                {
                    Monitor.Wait(this.reconnectlock);
                    return false;
                }

                // A null stream means an earlier reconnect dropped it: the caller stops if that
                // reconnect gave up, and retries on the new stream if it succeeded.
                if (prevStream == null)
                    return this.disposed || this.innerStream == null;

                // Another thread has already replaced the stream this caller failed on, so the
                // caller retries on the new one.
                if (ReferenceEquals(this.innerStream, prevStream) == false)
                    return false;

                this.reconnecting = true;
            }

            try
            {
                if (this.disposed)
                    return true;

                Tracer.Warn($"{this.name} - socket error", exception, this, "Reconnect");
                for (;;)
                {
                    Stream newStream = null;
                    Tracer.Info($"{this.name} - retrying", this, "Reconnect");
                    // The old stream is disposed and cleared under disposelock, which serialises
                    // this with Dispose.
                    lock (this.disposelock)
                    {
                        this.innerStream?.Dispose();
                        this.innerStream = null;
                    }

                    try
                    {
                        newStream = this.reconnectCallback();
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(
                            $"{this.name} - reconnect callback threw an exception",
                            ex,
                            this,
                            "Reconnect");

                        this.Dispose(ex);
                        return true;
                    }

                    if (newStream == null)
                    {
                        Tracer.Info(
                            $"{this.name} - reconnect returned null. Shutting the bus down gracefully",
                            this,
                            "Reconnect");

                        this.Dispose();
                        return true;
                    }

                    try
                    {
                        Tracer.Info($"{this.name} - got new stream", this, "Reconnect");
                        this.txFrames.Clear();
                        // The resync request is written to the new stream before it is published
                        // in innerStream, so it goes out ahead of anything the write thread sends.
                        // Frames cleared just above are not resent here; recovery is left to the
                        // resync exchange.
                        this.Sequencer?.Resync(newStream);

                        lock (this.disposelock)
                        {
                            // Dispose sets disposed under this same lock, so a stream acquired
                            // during disposal is never installed.
                            if (this.disposed == false)
                                this.innerStream = newStream;
                            else
                            {
                                Tracer.Info(
                                    $"{this.name} - got new stream but bus was disposed in the meantime. Disposing newly acquired stream",
                                    this,
                                    "Reconnect");
                                newStream.Dispose();
                                return true;
                            }
                        }

                        Tracer.Info($"{this.name} - reconnect successful", this, "Reconnect");
                        return false;
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(
                            $"{this.name} - an error occurred during resync request - retrying reconnect",
                            ex,
                            this,
                            "Reconnect");
                        // innerStream is already null at this point, so the loop calls the
                        // callback again for a fresh stream.
                        newStream.Dispose();
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref this.lastActivity, DateTime.UtcNow.Ticks);
                lock (this.reconnectlock)
                {
                    this.reconnecting = false;
                    // Wakes every thread waiting at the top of Reconnect; they return false and
                    // retry.
                    Monitor.PulseAll(this.reconnectlock);
                }
            }
        }

        public void ForceEnqueue(TxFrame frame)
        {
            this.txFrames.ForceEnqueue(frame);
        }

        private readonly object disposelock = new object();

        /// <summary>
        /// Thread entry point
        /// </summary>
        private void Write()
        {
            for (;;)
            {
                // sending thread - handles reconnects
                byte[] txBytes = this.txFrames.Dequeue(MaxTxBytes);

                // A null result ends the write thread, which makes this the normal shutdown path
                // once the queue is closed.
                if (txBytes == null)
                    return;

                // The stream is captured before the write so Reconnect can tell whether another
                // thread has already replaced it. A batch whose write failed is not rewritten.
                Stream prev = this.innerStream;
                try
                {
                    // txBytes holds at most MaxTxBytes (2097152 bytes, i.e. 2 MiB) from one or
                    // more queued frames.
                    prev.Write(txBytes, 0, txBytes.Length);
                }
                catch (Exception ex)
                {
                    if (this.Reconnect(prev, ex))
                        break; //disposed or shutting down gracefully
                }
            }
        }

        public void Acknowledge(long ack)
        {
            this.txFrames.Acknowledge(ack);
        }

        /// <summary>
        /// NetworkReader thread (demultiplexer thread) entry point 
        /// </summary>
        internal override RxFrame Pull(Bus sourceBus)
        {
            for (;;)
            {
                Stream stream = null;
                try
                {
                    stream = this.innerStream;

                    // RxFrame reads one frame from the stream, limited to MaxFrameLength. If a
                    // concurrent reconnect has left innerStream null, the null stream is passed on
                    // to Reconnect's null branch.
                    RxFrame rx = new RxFrame(stream, this.MaxFrameLength);
                    Interlocked.Exchange(ref this.lastActivity, DateTime.UtcNow.Ticks);

                    return rx;
                }
                catch (Exception ex)
                {
                    // When Reconnect reports shutdown, the reader thread surfaces the bus's
                    // exposed exception instead of the raw I/O error.
                    if (this.Reconnect(stream, ex))
                        throw this.ExposedException;
                }
            }
        }

        /// <inheritdoc />
        internal override void Push(TxFrame frame, Bus sourceBus)
        {
            if (frame == null)
                throw new ArgumentNullException(nameof(frame));

            try
            {
                this.txFrames.Enqueue(frame);
            }
            catch (Exception ex)
            {
                // Any failure to enqueue is treated as fatal: the bus is disposed first, so
                // ExposedException reflects the saved exception.
                this.Dispose(ex);
                throw this.ExposedException;
            }
        }

        /// <summary>
        /// Repeated calls do nothing after the first. The exception passed in decides what callers
        /// see later: null or ObjectDisposedException means a graceful exit with no saved
        /// exception. A BusException is kept as it is, and any other exception is wrapped in a
        /// BusException.
        /// </summary>
        public override void Dispose(Exception ex)
        {
            lock (this.disposelock)
            {
                if (this.disposed)
                    return;
                this.disposed = true;
                this.keepalive?.Dispose();
                if (ex is ObjectDisposedException || ex == null)
                {
                    Tracer.Info("Disposing", this, "Dispose");
                    this.SavedException = null; // clear out the cached exception for a graceful exit
                }
                else if (ex is BusException)
                {
                    Tracer.Error("Disposing in a faulted state", this, "Dispose");

                    // replay the exception
                    this.SavedException = ex;
                }
                else
                {
                    Tracer.Error("Disposing with exception", ex, this, "Dispose");

                    //promote exception to bus exception
                    this.SavedException = new BusException(ex);
                }

                // The queue is closed before the stream is disposed. This releases writer threads
                // blocked in Dequeue and producers blocked in Enqueue.
                this.txFrames?.Close(this.ExposedException);
                this.innerStream?.Dispose();
                this.memStream?.Dispose();
            }
        }
    }
}
