/*
 * Cuts a stream of source blocks into content-defined chunks and passes each on with a new
 * sequence id. DoWork takes blocks from the input queue and lets HandleRemainder join any bytes
 * still buffered from the previous block. It then feeds the data through a MaxBlockSize buffer.
 * Whenever the buffer is full, CalculateRabinCutPoint picks a cut with a rolling hash, returns the
 * bytes before it and shifts the rest to the front. The buffer and its fill count carry state from
 * one block to the next.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Resources.Strings;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.WindowsAgent.Providers.DataTransfer.Components
{
    internal class TransferUnitSplit : TransferUnit
    {
        /// <summary>
        /// A hash search never cuts before MinBlockSize and stops at MaxBlockSize, which is also
        /// the size of DoWork's buffer; MinBlockSize must exceed WindowSize so the first window
        /// starts at index zero or later.
        /// </summary>
        internal int MinBlockSize = Constants.MinRabinBlockSize;
        internal int MaxBlockSize = Constants.MaxRabinBlockSize;

        /// <summary>
        /// The rolling hash covers the last 32 bytes with Prime as its base, and all arithmetic
        /// wraps modulo 2^32 in uint.
        /// </summary>
        internal const int WindowSize = 32;
        internal const uint Prime = 153191;

        /// <summary>
        /// Entry i holds i times Prime^31 (wrapping), the weight a byte of value i carries as the
        /// oldest of the 32 window bytes, so one subtraction drops it from the hash.
        /// </summary>
        private static readonly uint[] primePowers = Enumerable.Repeat(Enumerable.Repeat(Prime, WindowSize - 1).Aggregate(1u, (a, x) => a * x), 256)
                .Select((u, i) => u * (uint)i)
                .ToArray();

        /// <summary>
        /// A cut falls where the low 18 bits of the hash are zero, about once per 262144 positions
        /// when hash values are evenly spread.
        /// </summary>
        private const int CutPointMask = (1 << 18) - 1;

        private const int SectorSize = 512;

        private long receivedBlocks;
        private long splitBlocks;
        private long minSizeBlocks;
        private long maxSizeBlocks;
        private long intermediateSizeBlocks;
        private long intermediateSizeBlocksAlignedToSector;
        private long blocksWithRemainder;
        private long blocksWithNoRemainder;
        private long sequenceId;


        public TransferUnitSplit(BlockingCollection<BlockInfoEx> inputQueue, BlockingCollection<BlockInfoEx> outputQueue, CancellationToken cancelToken, ITraceSource logger)
            : base(inputQueue, outputQueue, cancelToken, logger)
        {
        }

        /// <summary>
        /// Expects chunkBuffer filled to MaxBlockSize; returns the first cut-length bytes as a new
        /// array and moves the remaining bytes to the front of chunkBuffer.
        /// </summary>
        private byte[] CalculateRabinCutPoint(byte[] chunkBuffer)
        {
            uint windowHash = 0;
            int pos = MinBlockSize - 1;
            int winBeginPos = MinBlockSize - WindowSize - 1;

            // Seed the hash with the 32 bytes at indexes MinBlockSize-33 to MinBlockSize-2, the
            // oldest weighted highest.
            for (int i = winBeginPos; i < pos; i++)
            {
                windowHash *= Prime;
                windowHash += chunkBuffer[i];
            }

            // Each step drops the oldest byte and adds the byte at pos, sliding the window one
            // byte; it runs at least once, so pos reaches at least MinBlockSize.
            do
            {
                windowHash -= primePowers[chunkBuffer[winBeginPos++]];
                windowHash = windowHash * Prime + chunkBuffer[pos++];
            }
            while (((windowHash & CutPointMask) != 0) && (pos < MaxBlockSize));

            // Round up to a multiple of 512: pos 70000 leaves 368, so remainder is 144 and pos
            // becomes 70144; an exact multiple gives remainder 512 and stays unchanged.
            int remainder = SectorSize - pos % SectorSize;
            intermediateSizeBlocksAlignedToSector += remainder == SectorSize ? 0 : 1;
            pos += remainder == SectorSize ? 0 : remainder;

            byte[] cutPBlock = new byte[pos];
            Buffer.BlockCopy(chunkBuffer, 0, cutPBlock, 0, pos);

            if (pos < MaxBlockSize)
            {
                Buffer.BlockCopy(chunkBuffer, pos, chunkBuffer, 0, MaxBlockSize - pos);
            }

            return cutPBlock;
        }


        /// <summary>
        /// Joins bytes left in chunkBuffer with the new block and always resets
        /// chunkBufferCurrentSize to zero, so DoWork refills the buffer from the returned payload.
        /// </summary>
        private BlockInfoEx HandleRemainder(byte[] chunkBuffer, ref int chunkBufferCurrentSize, BlockInfoEx blockInfo, long nextExpectedOffset)
        {
            if (chunkBufferCurrentSize == 0)
            {
                blocksWithNoRemainder++;
                return blockInfo;
            }

            // A jump in source offsets means the leftover cannot be joined, so it goes out alone,
            // ending at nextExpectedOffset, and the new block is returned untouched.
            if (blockInfo.OffsetInSource != nextExpectedOffset)
            {
                blocksWithRemainder++;

                BlockInfoEx orphanedBlock = new BlockInfoEx
                {
                    Payload = new byte[chunkBufferCurrentSize],
                    OffsetInSource = nextExpectedOffset - chunkBufferCurrentSize,
                    PlaintextLength = chunkBufferCurrentSize,
                    SequenceId = sequenceId++
                };
                Buffer.BlockCopy(chunkBuffer, 0, orphanedBlock.Payload, 0, chunkBufferCurrentSize);

                log.Info("Orphaned block: Size = " + chunkBufferCurrentSize);

                if (chunkBufferCurrentSize == MinBlockSize)
                {
                    minSizeBlocks++;
                }
                else
                {
                    intermediateSizeBlocks++;
                }
                splitBlocks++;
                if (!outputQueue.TryAdd(orphanedBlock, Constants.QueueTimeout, cancelToken))
                {
                    throw new WindowsAgentTimeoutException("InvalidProgramError", typeof(WindowsAgentStrings));
                }
                chunkBufferCurrentSize = 0;

                return blockInfo;
            }

            // Contiguous case: 3000 leftover bytes before a 65536-byte block at offset 1048576
            // give one 68536-byte block at 1045576; it gets no sequence id because only the chunks
            // cut from it are emitted.
            blocksWithRemainder++;
            int newBlockSize = chunkBufferCurrentSize + blockInfo.Payload.Length;
            byte[] newBuffer = new byte[newBlockSize];
            Buffer.BlockCopy(chunkBuffer, 0, newBuffer, 0, chunkBufferCurrentSize);
            Buffer.BlockCopy(blockInfo.Payload, 0, newBuffer, chunkBufferCurrentSize, blockInfo.Payload.Length);

            BlockInfoEx newBlock = new BlockInfoEx
            {
                Payload = newBuffer,
                OffsetInSource = blockInfo.OffsetInSource - chunkBufferCurrentSize,
                PlaintextLength = newBlockSize,
                LastBlock = blockInfo.LastBlock
            };

            chunkBufferCurrentSize = 0;
            return newBlock;
		}

		/// <summary>
		/// offsetInSourceSrc counts bytes emitted from the current payload and stream.Position
		/// counts bytes copied into chunkBuffer; the difference is what the buffer holds.
		/// </summary>
		public override void DoWork()
		{
			byte[] chunkBuffer = new byte[MaxBlockSize];
			int chunkBufferCurrentSize = 0;
			bool lastBlockReceived = false;
			long offset = 0;         // we assume we always receive the right stuff in the right order 
			BlockInfoEx blockInfo;

            log.Info("Starting DoWork()");
            log.Info(string.Format("Block sizes: {0}, {1}", MinBlockSize, MaxBlockSize));

            while (true)
			{
				// TryTake returns false both on timeout and once the queue is completed and empty;
				// only the second ends the loop normally.
				if (!inputQueue.TryTake(out blockInfo, Constants.QueueTimeout, cancelToken))
				{
					if (inputQueue.IsCompleted)
					{
						break;
					}
					else
					{
						// The reader should have sent something before Constants.QueueTimeout expired.
						throw new WindowsAgentTimeoutException("InvalidProgramError", typeof(WindowsAgentStrings));
					}
				}

				receivedBlocks++;

				if (lastBlockReceived)
				{
					throw new WindowsAgentInvalidDataException("InvalidProgramError", typeof(WindowsAgentStrings));
				}

				lastBlockReceived = blockInfo.LastBlock;
				BlockInfoEx orphanedBlock = HandleRemainder(chunkBuffer, ref chunkBufferCurrentSize, blockInfo, offset);
				// The next expected offset comes from the received block, not the merged one, so
				// the following block is checked for a gap.
				offset = blockInfo.OffsetInSource + blockInfo.PlaintextLength;
				using (MemoryStream stream = new MemoryStream(orphanedBlock.Payload))
				{
					long offsetInSourceSrc = 0;
					while (offsetInSourceSrc < orphanedBlock.Payload.Length)
					{
						// check if we have not enough data to identify a cutpoint
						if (orphanedBlock.Payload.Length - stream.Position < MaxBlockSize - chunkBufferCurrentSize)
						{
							// Take everything left; unless this is the last block, it stays
							// buffered for HandleRemainder to join with the next block.
							chunkBufferCurrentSize += stream.Read(chunkBuffer, chunkBufferCurrentSize, ((int)(orphanedBlock.Payload.Length - stream.Position)));
							if (!lastBlockReceived)
							{
								// wait for more data
								break;
							}
							// The final tail is emitted without a hash search, so it may be
							// shorter than MinBlockSize.
							byte[] cutPBuffer = new byte[chunkBufferCurrentSize];
							Buffer.BlockCopy(chunkBuffer, 0, cutPBuffer, 0, chunkBufferCurrentSize);

							BlockInfoEx lastCutPBlockInfoEx = new BlockInfoEx
							{
								Payload = cutPBuffer,
								OffsetInSource = orphanedBlock.OffsetInSource + offsetInSourceSrc,
								PlaintextLength = cutPBuffer.Length,
								LastBlock = true,
								SequenceId = sequenceId++
							};

							log.Info("Last cutpoint in last block in file. Size = " + cutPBuffer.Length);
							intermediateSizeBlocks++;
							splitBlocks++;
							if (!outputQueue.TryAdd(lastCutPBlockInfoEx, Constants.QueueTimeout, cancelToken))
							{
								// The writer should have received something before Constants.QueueTimeout expired.
								throw new WindowsAgentTimeoutException("CannotReadFromSourceDrive", typeof(WindowsAgentStrings));
							}
							break;
						}
						else
						{
							chunkBufferCurrentSize += stream.Read(chunkBuffer, chunkBufferCurrentSize, MaxBlockSize - chunkBufferCurrentSize);
							if (chunkBufferCurrentSize != MaxBlockSize)
							{
								// we should have been able to read MaxBlockSize
								WindowsAgentInvalidDataException exception =
									new WindowsAgentInvalidDataException("CannotReadFromSourceDrive", typeof(WindowsAgentStrings));
								throw exception;
							}
						}

						byte[] cutPBlock = CalculateRabinCutPoint(chunkBuffer);
						if (cutPBlock.Length == MinBlockSize)
						{
							minSizeBlocks++;
						}
						else if (cutPBlock.Length == MaxBlockSize)
						{
							maxSizeBlocks++;
						}
						else
						{
							intermediateSizeBlocks++;
						}

						// Bytes past the cut now sit at the buffer's front and wait for the next
						// cut.
						chunkBufferCurrentSize = MaxBlockSize - cutPBlock.Length;
						BlockInfoEx cutPBlockInfoEx = new BlockInfoEx
						{
							Payload = cutPBlock,
							OffsetInSource = orphanedBlock.OffsetInSource + offsetInSourceSrc,
							PlaintextLength = cutPBlock.Length,
							SequenceId = sequenceId++
						};

						offsetInSourceSrc += cutPBlock.Length;
						// Marked last only if the cut ends exactly at the end of the final
						// payload; otherwise the tail leaves through the branch above.
						cutPBlockInfoEx.LastBlock = lastBlockReceived && !(offsetInSourceSrc < orphanedBlock.Payload.Length);
						splitBlocks++;
						if (!outputQueue.TryAdd(cutPBlockInfoEx, Constants.QueueTimeout, cancelToken))
						{
							// The writer should have received something before Constants.QueueTimeout expired.
							throw new WindowsAgentTimeoutException("InvalidDataError", typeof(WindowsAgentStrings));
						}
						if (cutPBlockInfoEx.LastBlock)
						{
							log.Info("Last cutpoint coincides with end of file: " + orphanedBlock.Payload.Length + " / " +
								offsetInSourceSrc);
						}
					}
				}
			}
		}

        public override void DumpStats()
        {
            log.Info("Splitter Stats: Received blocks:  " + receivedBlocks);
            log.Info("Splitter Stats: Split blocks:     " + splitBlocks);
            log.Info("Splitter Stats: Min size blocks:  " + minSizeBlocks);
            log.Info("Splitter Stats: Max size blocks:  " + maxSizeBlocks);
            log.Info("Splitter Stats: Mid size blocks:  " + intermediateSizeBlocks);
            log.Info("Splitter Stats: Realigned blocks: " + intermediateSizeBlocksAlignedToSector);
            log.Info("Splitter Stats: Blocks with rem:  " + blocksWithRemainder);
            log.Info("Splitter Stats: Blocks no rem:    " + blocksWithNoRemainder);
        }
    }
}
