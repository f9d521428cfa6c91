/*
 * Looks up where a disk's data lies in a mapping database for a backup or a restore session. The
 * constructor picks the mapping. With a backup session it uses GetPreviousMappingFile, and a
 * failure is only logged, which leaves no mapping. Otherwise it uses the restore session's
 * GetBackupVersionMappingFile, and a failure is rethrown. A disk is matched to a SourceFile whose
 * Filename equals the disk id. A block's plaintext length is derived from the offset of the
 * following block, or from the file size for the last block. GetRealignedChangeBoundaries uses
 * these lengths to widen changed byte ranges to whole mapped blocks and to fit them to a disk that
 * grew or shrank.
 */
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Contracts;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

#pragma warning disable 1591

namespace Lannoto.WindowsAgent.Providers.SblStore
{
    /// <inheritdoc />
    public class SblMappingOperations : IMappingOperations
    {
        private readonly ITraceSource logger;
        private readonly ITimeStamps timestamps;
        /// <summary>
        /// Null when the backup session supplies no previous mapping; GetSourceFileForDisk then
        /// returns null for any disk id.
        /// </summary>
        private readonly IMappingDatabase mappingDatabase;

        public SblMappingOperations(IStoreBackupSession backupSession, IStoreRestoreSession restoreSession,
            ITimeStamps timestamps, ITraceSource logger)
        {
            this.logger = logger;
            this.timestamps = timestamps;
            // The backup session takes precedence; restoreSession is used only when backupSession
            // is null.
            if (backupSession != null)
            {
                try
                {
                    mappingDatabase = backupSession.GetPreviousMappingFile();
                }
                catch (Exception e)
                {
                    logger.Info("No previous mapping file found.", e, this);
                }
            }
            else
            {
                try
                {
                    mappingDatabase = restoreSession.GetBackupVersionMappingFile();
                }
                catch (Exception e)
                {
                    logger.Info("", e, this);
                    // Unlike the backup path, a failure here propagates to the caller.
                    throw;
                }
            }
        }

        public BlockInfo FindBlockCoveringOffset(string diskId, long offsetInSource)
        {
            var sourceFile = GetSourceFileForDisk(diskId);
            return mappingDatabase.FindBlockCoveringOffset(sourceFile.Id, offsetInSource);
        }

        /// <summary>
        /// Returns the block at originalOffset with PlaintextLength set from the start of the next
        /// block. Example: a block at 1,000,000 with no following block in a file of 1,048,576
        /// bytes gets 48,576.
        /// </summary>
        public BlockInfo BackupVersionRecallBlock(SourceFile sourceFile, long originalOffset)
        {
            //returns info about block and length of block data, 
            var block = mappingDatabase.ReadBlockFromOffset(sourceFile.Id, originalOffset);
            // Null and zero blocks are returned without a plaintext length.
            if (block != null && !block.IsZero) //Testing here we need plaintext length only for non zero blocks
            {
                //Here we would need plaintextlength but try to read from  the next block offset
                //we have plaintextlength anyways, even decrypted (except for these cases):
                //null denotes next offset is not in list of snapshot blocks, then just ciphertextlength block is enough
                var nextBlock = mappingDatabase.ReadBlockFromOffset(sourceFile.Id, (originalOffset + 1));
                int plaintextLength = 0;
                if (nextBlock == null)
                {
                    plaintextLength = (int)(sourceFile.Size - block.OffsetInSource);
                }
                else
                {
                    plaintextLength = (int)(nextBlock.OffsetInSource - block.OffsetInSource);
                }
                block.PlaintextLength = plaintextLength;
            }
            return block;
        }

        /// <summary>
        /// Scans every source file on each call and returns the first whose Filename equals diskId
        /// exactly (ordinal, case-sensitive); returns null if none matches.
        /// </summary>
        public SourceFile GetSourceFileForDisk(string diskId)
        {
            if (mappingDatabase == null)
            {
                return null;
            }
            var fileList = mappingDatabase.GetSourceFiles();
            foreach (var sourceFile in fileList)
            {
                if (sourceFile.Filename == diskId)
                {
                    return sourceFile;
                }
            }
            return null;
        }

        /// <summary>
        /// Keys are change offsets and values are lengths, and the output uses the same shape.
        /// Example: blocks at 0, 4096 and 8192 in a 12,288-byte file, with changes {5000:100,
        /// 6000:3000}, give {4096:8192}. The first change widens to block 4096. The second starts
        /// inside that already-counted block and jumps to 8192. That block starts exactly at the
        /// previous end, so it is added to the same entry.
        /// </summary>
        public SortedDictionary<long, long> GetRealignedChangeBoundaries(SortedDictionary<long, long> changeRanges,
            SourceFile sourceFile, long currentTotalSize)
        {
            var realignedChangeRanges = new SortedDictionary<long, long>();
            long blockStartingOffset = 0;
            long blockLength = 0;
            var previousChangeEnd = 0L;
            foreach (var changeRange in changeRanges)
            {
                // At this point blockStartingOffset holds the end of the previous change range, so
                // ranges must not overlap and must end within currentTotalSize.
                if (changeRange.Key < blockStartingOffset)
                {
                    logger.Error($"Invalid change range {changeRange.Key}.", this);
                    throw new InvalidDataException();
                }

                blockStartingOffset = changeRange.Key + changeRange.Value;
                if (blockStartingOffset > currentTotalSize)
                {
                    logger.Error($"Invalid change range {changeRange.Key}.", this);
                    throw new InvalidDataException();
                }
                var queryOffset = changeRange.Key;
                var changeRemainder = changeRange.Value;

                //While the change remainder > 0 we will read from the mapping, update changeRemainder and increment queryOffset respectively
                while (changeRemainder > 0)
                {
                    var block = mappingDatabase.FindBlockCoveringOffset(sourceFile.Id, queryOffset);
                    BlockInfo nextBlock = mappingDatabase.ReadBlockFromOffset(sourceFile.Id, queryOffset + 1);
                    var fileSize = sourceFile.Size;
                    if (nextBlock != null)
                    {
                        fileSize = nextBlock.OffsetInSource;
                    }

                    // The block's length runs up to the next block's start, or to the source file
                    // size for the last block.
                    int plainTextLength = (int)(fileSize - block.OffsetInSource);

                    // blockLength holds the key of the output entry being filled. A new entry
                    // opens when the block is not contiguous with the last counted end, or when no
                    // entry exists yet.
                    if (block.OffsetInSource > previousChangeEnd || !realignedChangeRanges.ContainsKey(blockLength))
                    {
                        blockLength = block.OffsetInSource;
                        realignedChangeRanges[blockLength] = 0;
                    }
                    //if there is a change in this block
                    if (block.OffsetInSource >= previousChangeEnd)
                    {
                        realignedChangeRanges[blockLength] += plainTextLength;
                        previousChangeEnd = (block.OffsetInSource + plainTextLength);
                    }
                    else
                    {
                        //Edge case when offset starts with the same offset as previous (but must be after it)
                        if (queryOffset == previousChangeEnd)
                        {
                            break;
                        }
                    }

                    queryOffset = previousChangeEnd;
                    changeRemainder = (changeRange.Key + changeRange.Value) - queryOffset;
                }
            }

            //Handle expanding disks
            if (currentTotalSize > sourceFile.Size)
            {
                // Example: a source of 10 GB read against a 12 GB disk adds {10 GB: 2 GB}.
                realignedChangeRanges.Add(sourceFile.Size, currentTotalSize - sourceFile.Size);
            }
            //Handle shrinking disks
            if (realignedChangeRanges.Count() > 0)
            {
                // Example: a last entry {8192:4096} on a disk that is now 10,000 bytes becomes
                // {8192:1808}.
                var last = realignedChangeRanges.Last();
                if (last.Key + last.Value > currentTotalSize)
                {
                    realignedChangeRanges[last.Key] = currentTotalSize - last.Key;
                }
            }
            return realignedChangeRanges;
        }

        /// <summary>
        /// Returns the size recorded for the mapped source file, not the disk's current size.
        /// </summary>
        public long GetTotalTransferSize(string diskId)
        {
            var sourceFile = GetSourceFileForDisk(diskId);
            return sourceFile.Size;
        }

        /// <summary>
        /// Reads every block of the disk's source file, with lengths bounded by the recorded size.
        /// </summary>
        public IEnumerable<BlockInfo> GetMappedBlocks(string diskId)
        {
            var sourceFile = GetSourceFileForDisk(diskId);
            return mappingDatabase.ReadAllWithLength(sourceFile.Id, sourceFile.Size);
        }
    }
}
