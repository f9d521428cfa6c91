/*
 * Restores a stream by taking blocks from a shared queue and writing them to the output stream in
 * SequenceId order, starting at zero. Blocks that arrive early are held in a list until their
 * turn. Zero blocks, and blocks with no payload, move the stream position forward instead of
 * writing bytes. Running totals feed progress updates and the stats dump. A queue timeout or a
 * write failure ends the work as a WriterException, while cancellation passes through unchanged.
 */
namespace Lannoto.WindowsAgent.Providers.DataTransfer.Components
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Lannoto.Common.Tracing.Sources;
    using Lannoto.WindowsAgent.Contracts.Data;
    using Lannoto.WindowsAgent.Contracts.Exceptions;
    using Lannoto.WindowsAgent.Resources.Strings;

    /// <summary>
    ///     Writing unit that receives data blocks and writes them to an OutputStream.
    /// </summary>
    internal class TransferUnitWriteRestore : ProgressTransferUnit
    {
        /// <summary>
        /// Adds PlaintextLength for every block handled, zero blocks included, so it tracks the
        /// logical restore position rather than the bytes physically written.
        /// </summary>
        private long totalBytesWritten;

        private long totalZeroBytesWritten;

        private DateTime startTime;

        public TransferUnitWriteRestore(
            string streamName,
            long totalTransferSize,
            BlockingCollection<BlockInfoEx> inputQueue,
            System.IO.Stream outputStream,
            CancellationToken cancelToken,
            ITraceSource logger,
            ProgressEventHandler progressEventHandler = null)
            : base(
                  streamName,
                  inputQueue,
                  outputStream,
                  cancelToken,
                  logger,
                  JobCodes.RestoreBackup,
                  progressEventHandler)
        {
            // The size is assigned to the inherited field because the base constructor does not
            // take it.
            this.totalTransferSize = totalTransferSize;
        }

        public override long GetBytesWritten()
        {
            return totalBytesWritten;
        }

        public override long GetZeroBytesWritten()
        {
            return totalZeroBytesWritten;
        }

        public override void DoWork()
        {
            log.Info("Starting DoWork()", this);
            startTime = DateTime.Now;

            var data = new List<BlockInfoEx>();
            var sequence = 0L;
            var maxCache = 0;
            var start = DateTime.Now;

            try
            {
                while (true)
                {
                    BlockInfoEx block;
                    // A false result means the timeout passed with no block. Cancellation instead
                    // throws OperationCanceledException, which is rethrown below.
                    if (!inputQueue.TryTake(out block, Constants.QueueTimeout, cancelToken))
                    {
                        throw new WindowsAgentTimeoutException(
                            "InvalidDataFromPreviousBackup", 
                            typeof(WindowsAgentStrings));
                    }

                    // This is an out-of-order block. For example, if sequence 3 is expected and 5
                    // arrives, 5 is cached. maxCache records the largest cache size for the
                    // closing log.
                    if (sequence != block.SequenceId)
                    {
                        data.Add(block);
                        if (data.Count > maxCache)
                        {
                            maxCache = data.Count;
                        }
                        continue;
                    }

                    if (block.IsZero || block.Payload == null)
                    {
                        // Seeking leaves this range untouched rather than filling it with zeros,
                        // so the output stream must support setting Position.
                        outputStream.Position += block.PlaintextLength;
                        totalZeroBytesWritten += block.PlaintextLength;
                    }
                    else
                    {
                        outputStream.Write(block.Payload, 0, block.Payload.Length);
                    }

                    totalBytesWritten += block.PlaintextLength;
                    UpdateProgress(false);
                    // This is captured before the drain below, so a flushed cached block can
                    // replace it with its own flag.
                    bool lastBlock = block.LastBlock;
                    sequence++;

                    // Flushes cached blocks that are now contiguous. For example, after 3 is
                    // written, sequence is 4; if 4 and 5 are cached, both are written, and the
                    // loop stops when 6 is missing. Each step searches the whole list.
                    while (data.Count > 0)
                    {
                        var extraBlock = data.FirstOrDefault(block1 => sequence == block1.SequenceId);
                        if (extraBlock == null)
                        {
                            break;
                        }

                        if (extraBlock.IsZero || extraBlock.Payload == null)
                        {
                            outputStream.Position += extraBlock.PlaintextLength;
                            totalZeroBytesWritten += extraBlock.PlaintextLength;
                        }
                        else
                        {
                            outputStream.Write(extraBlock.Payload, 0, extraBlock.Payload.Length);
                        }

                        totalBytesWritten += extraBlock.PlaintextLength;
                        UpdateProgress(false);
                        sequence++;
                        data.Remove(extraBlock);
                        lastBlock = extraBlock.LastBlock;
                    }

                    // Stops only when the most recently written block is flagged last. Any blocks
                    // still cached at that point are never written.
                    if (lastBlock)
                    {
                        break;
                    }
                }

                UpdateProgress(true);
                log.Info($"Closing gracefully. Max cache count = {maxCache}", this);
                log.Info("Operation completed in " + (long)DateTime.Now.Subtract(start).TotalSeconds + " seconds", this);
            }
            catch (OperationCanceledException)
            {
                // Rethrown as is so that cancellation is not reported as a write failure.
                throw;
            }
            catch (Exception ex)
            {
                // This also catches the timeout exception thrown above, so it is wrapped as a
                // writer failure too.
                log.Info($"Cannot write to restore destination at position {totalBytesWritten}.", this);
                throw new WriterException(
                    "CannotCreateVirtualDisk",
                    typeof(WindowsAgentStrings),
                    ex,
                    totalBytesWritten.ToString());
            }
        }

        public override void DumpStats()
        {
            log.Info($"Writer Stats: Total data written:         {totalBytesWritten} bytes", this);
            log.Info($"Writer Stats: Total zero bytes written:   {totalZeroBytesWritten} bytes", this);
            // Duration is measured from startTime, which is set when DoWork begins.
            log.Info($"Writer Stats: Duration:                   {(long)DateTime.Now.Subtract(startTime).TotalSeconds} seconds", this);
        }
    }
}
