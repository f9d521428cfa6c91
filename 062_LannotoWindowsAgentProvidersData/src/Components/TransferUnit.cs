/*
 * Defines the common base for pipeline stages that move BlockInfoEx items between blocking queues
 * and streams. Each subclass implements DoWork to run the stage's loop and may override the
 * statistics hooks. The four constructors cover the stage shapes: queue to queue, stream to queue,
 * queue to stream, and a queue-only consumer. Endpoints a shape does not use are left null. Every
 * shape shares a cancellation token and a logger.
 */
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Lannoto.WindowsAgent.Providers.NTFSParser;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Resources.Strings;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using TraceSource = Lannoto.Common.Tracing.Sources.TraceSource;
using System.IO.Compression;

namespace Lannoto.WindowsAgent.Providers.DataTransfer.Components
{
    internal abstract class TransferUnit
    {
        protected readonly string streamName;
        protected readonly Stream inputStream;
        protected readonly Stream outputStream;
        protected CancellationToken cancelToken;
        protected BlockingCollection<BlockInfoEx> inputQueue;
        protected BlockingCollection<BlockInfoEx> outputQueue;
        protected readonly ITraceSource log;

        /// <summary>
        /// Queue-to-queue stage; streamName, inputStream and outputStream stay null here.
        /// </summary>
        public TransferUnit(BlockingCollection<BlockInfoEx> inputQueue, BlockingCollection<BlockInfoEx> outputQueue, CancellationToken cancelToken, ITraceSource logger)
        {
            this.inputQueue = inputQueue;
            this.outputQueue = outputQueue;
            this.cancelToken = cancelToken;
            // A null logger is replaced with a new TraceSource so subclasses can call log without
            // checking for null.
            log = logger ?? new TraceSource("", true);
        }

        /// <summary>
        /// Stream-to-queue stage that feeds outputQueue from inputStream; inputQueue stays null.
        /// </summary>
        public TransferUnit(string streamName, Stream inputStream, BlockingCollection<BlockInfoEx> outputQueue, CancellationToken cancelToken, ITraceSource logger)
        {
            this.streamName = streamName;
            this.inputStream = inputStream;
            this.outputQueue = outputQueue;
            this.cancelToken = cancelToken;
            log = logger ?? new TraceSource("", true);
        }

        /// <summary>
        /// Queue-to-stream stage that drains inputQueue into outputStream; outputQueue stays null.
        /// </summary>
        public TransferUnit(string streamName, BlockingCollection<BlockInfoEx> inputQueue, Stream outputStream, CancellationToken cancelToken, ITraceSource logger)
        {
            this.streamName = streamName;
            this.inputQueue = inputQueue;
            this.outputStream = outputStream;
            this.cancelToken = cancelToken;
            log = logger ?? new TraceSource("", true);
        }

        /// <summary>
        /// Queue-only stage with no output endpoint at all.
        /// </summary>
        public TransferUnit(BlockingCollection<BlockInfoEx> inputQueue, CancellationToken cancelToken, ITraceSource logger)
        {
            this.inputQueue = inputQueue;
            this.cancelToken = cancelToken;
            log = logger ?? new TraceSource("", true);
        }

        public abstract void DoWork();

        public virtual void DumpStats() { }

        /// <summary>
        /// The counters default to zero, so callers can sum them over every stage, including stages
        /// that track nothing.
        /// </summary>
        public virtual long GetBytesWritten()
        {
            return 0;
        }

        public virtual long GetZeroBytesWritten()
        {
            return 0;
        }

        public virtual long GetBytesRead()
        {
            return 0;
        }
    }
}
