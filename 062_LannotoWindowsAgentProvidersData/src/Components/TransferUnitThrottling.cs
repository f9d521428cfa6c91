using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.String;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Databases;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Resources.Strings;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace Lannoto.WindowsAgent.Providers.DataTransfer.Components
{
    /// <summary>
    /// Delays blocks so that the bytes actually uploaded stay at or under the configured rate,
    /// measured from construction time.
    /// </summary>
    internal class TransferUnitThrottling : TransferUnit
    {
        private static TimeSpan traceInterval = TimeSpan.FromMinutes(1);

        private readonly Int32 dataTransferRate;       //expressed in Bytes per second
        private Int64 processedBytes;
        private readonly Stopwatch stopWatch;
        private Deadline traceDeadline;


        public TransferUnitThrottling(BlockingCollection<BlockInfoEx> inputQueue, BlockingCollection<BlockInfoEx> outputQueue, CancellationToken cancelToken, ITraceSource logger, Int32 kiloBitPerSecond)
            : base(inputQueue, outputQueue, cancelToken, logger)
        {
            // 1 kbit/s = 1000 bits = 125 bytes. For example, 8000 kbps gives 1,000,000 bytes/s. A
            // value of 0 would make the division below throw.
            this.dataTransferRate = kiloBitPerSecond * 125;           //Transforms the value kbps.s into byte/s

            this.traceDeadline = new Deadline(traceInterval);
            this.stopWatch = new Stopwatch();
            this.stopWatch.Start();
        }

        /// <summary>
        /// This method is the core of the thread
        /// </summary>
        public override void DoWork()
        {
            BlockInfoEx blockInfo;
            do
            {
                if (!inputQueue.TryTake(out blockInfo, Constants.QueueTimeout, cancelToken))
                {
                    //The reader should have sent something before Constants.QueueTimeout expired.
                    throw new WindowsAgentTimeoutException("InvalidProgramError", typeof(WindowsAgentStrings));
                }

                //Make sure that we throttle only data that really gets transmitted over the wire, when using dedup
                //we may have the block information without any payload (because the block was already transmitted earlier)
                if (!(blockInfo.Payload == null) && !(blockInfo.Payload.Length == 0) && blockInfo.NeedsTreatment && blockInfo.SharedBlock.DedupLookupState == Lannoto.Common.DataTransfer.Core.BlockShared.LookupState.NewBlock)
                {
                    processedBytes += blockInfo.Payload.Length + RawDataFileConstants.HeaderLength(int.MaxValue); //add the size of the block + header
                    // The integer division truncates to whole seconds. The sleep is the target
                    // time for the bytes so far minus the real elapsed time. For example,
                    // 3,500,000 bytes at 1,000,000 B/s targets 3 s; at 2.2 s elapsed, the wait is
                    // 0.8 s.
                    TimeSpan timeToSleep = (TimeSpan.FromSeconds(processedBytes / dataTransferRate)) - stopWatch.Elapsed;

                    if (timeToSleep.TotalMilliseconds > 0)
                    {
                        // Waiting on the cancel handle lets cancellation cut the sleep short.
                        cancelToken.WaitHandle.WaitOne(timeToSleep);
                    }
                }
                if (traceDeadline.Expired)
                {
                    Double percInTime = (processedBytes / stopWatch.Elapsed.TotalSeconds);
                    log.Info("Total processed so far: " + processedBytes + "/" + StringUtilities.FormatTimeSpanAsHumanReadable(stopWatch.Elapsed) + ", " +
                        "Transfer rate " + percInTime);
                    this.traceDeadline = new Deadline(traceInterval);
                }

            }
            while (outputQueue.TryAdd(blockInfo, Constants.QueueTimeout, cancelToken));
            // The writer should have received something before Constants.QueueTimeout expired.
            throw new WindowsAgentTimeoutException("InvalidProgramError", typeof(WindowsAgentStrings));
        }
    }
}
