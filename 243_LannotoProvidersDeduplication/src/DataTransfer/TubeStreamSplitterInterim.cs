/*
 * Splits a source into blocks for an incremental backup. It uses the change ranges and the
 * previous backup's block mapping, so unchanged spans between ranges are skipped while output
 * stays aligned with previous block boundaries. FetchBlock runs once per block. It drops finished
 * ranges and reads through the base splitter inside a range. Between ranges it emits blank
 * fragments or realignment blocks until the offset sits on a previous boundary, then jumps to the
 * block covering the next range start. After the last range it handles a source that shrank or
 * grew against the previous mapping, and returns null when nothing is left. OpenOnWorkerThread
 * must run first, since it creates the range manager and loads the previous mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    class TubeStreamSplitterInterim : TubeStreamSplitter
    {
        /// <summary>
        /// Size of the current source, used to clip fragments and to detect truncation or growth
        /// against the previous mapping.
        /// </summary>
        private readonly long sourceSize;
        private readonly SessionBackupContext sessionBackupContext;
        private readonly SortedList<long, long> cbtRanges;
        /// <summary>
        /// Both this and prevMappingDb are set only in OpenOnWorkerThread; FetchBlock and its
        /// helpers use them without null checks.
        /// </summary>
        private CbtRangeManager cbtRangeManager;
        private IMappingDatabase prevMappingDb;
        private readonly IStoreBackupSession storeBackupSession;

        public TubeStreamSplitterInterim(Stream stream, string filename, long sourceSize, IStoreBackupSession storeBackupSession, SessionBackupContext sessionBackupContext, BlockSizeParameters blockSizeParameters, SortedList<long, long> cbtRanges)
            : base(stream, filename, sessionBackupContext.telemetry, blockSizeParameters)
        {
            this.sourceSize = sourceSize;
            this.sessionBackupContext = sessionBackupContext;
            this.cbtRanges = cbtRanges;
            this.storeBackupSession = storeBackupSession;
        }

        protected internal override void OpenOnWorkerThread()
        {
            // Built before base.OpenOnWorkerThread; the manager's constructor already moves to the
            // first range.
            cbtRangeManager = new CbtRangeManager(cbtRanges);
            prevMappingDb = storeBackupSession.GetPreviousMappingFile();
            base.OpenOnWorkerThread();
        }

        protected internal override void CloseOnWorkerThread()
        {
            cbtRangeManager.Dispose();
            base.CloseOnWorkerThread();
        }

        /// <summary>
        /// Id and Size of this source as recorded in the previous mapping; Size is where the
        /// previous source ended.
        /// </summary>
        private SourceFile PrevMappingDbSourceFile => sessionBackupContext.PrevMappingDbSourceFile;

        /// <summary>
        /// Returns the previous block whose span contains offset, or null; callers either throw or
        /// fall back to expansion on null.
        /// </summary>
        private BlockInfo FindBlockCoveringOffset(long offset)
        {
            return prevMappingDb.FindBlockCoveringOffset(PrevMappingDbSourceFile.Id, offset, PrevMappingDbSourceFile.Size);
        }

        /// <summary>
        /// Only blank blocks are cut into fragments; a non-blank block or a size of zero or less
        /// yields null and leaves OffsetInSource alone. The fragment keeps the inactive flag of its
        /// block and moves OffsetInSource to its end, so the next FetchBlock continues there.
        /// </summary>
        private BlockInfo TryCreateFragment(BlockInfo block, long fragmentOffset, long fragmentSize, string label)
        {
            if (block.IsBlank && fragmentSize > 0)
            {
                Tracer.Trace($"Fragmenting blank block ({label}) [block o={block.OffsetInSource:N0} s={block.PlaintextLength:N0}] [fragment o={fragmentOffset:N0} s={fragmentSize:N0}] [source o={OffsetInSource:N0}]", this);

                BlockInfo alignmentBlock = BlockInfo.CreateBlankBlock(fragmentOffset, (int)fragmentSize, block.IsInactive);
                alignmentBlock.IsBlankFragment = true;

                OffsetInSource = alignmentBlock.NextOffsetInSource;
                return alignmentBlock;
            }

            return null;
        }

        /// <summary>
        /// Returns true when OffsetInSource already sits on a previous boundary: offset zero, at or
        /// past the previous end, or the exact start of a previous block. Otherwise returns false
        /// and sets alignmentBlock to a block ending on the next boundary. When no such block can
        /// be made it leaves alignmentBlock null, and callers then fall back to base.FetchBlock.
        /// </summary>
        private bool CreateRealignmentBlock(string label, out BlockInfo alignmentBlock)
        {
            alignmentBlock = null;
            long targetOffset = OffsetInSource;

            if (targetOffset == 0 || targetOffset >= PrevMappingDbSourceFile.Size)
            {
                string message = targetOffset == 0 ? "start" : (targetOffset == PrevMappingDbSourceFile.Size ? "end" : "past end");
                Tracer.Info($"Aligned offset={targetOffset:N0} {message} of previous source ({label})", this);
                return true;
            }

            // The offset is below the previous size here, so a missing covering block ends the
            // scan with an exception.
            BlockInfo prevBlock = FindBlockCoveringOffset(targetOffset);
            if (prevBlock == null)
            {
                Tracer.Error("ERROR: " + label, this);
                Tracer.Error($"Failed to find covering block for source ID {PrevMappingDbSourceFile.Id}, offset {OffsetInSource:N0}", PrevMappingDbSourceFile, this);
                throw new InvalidOperationException("Failed to find covering block (" + label + ")");
            }

            if (prevBlock.OffsetInSource == targetOffset)
            {
                Tracer.Trace($"Aligned offset={targetOffset:N0} ({label})", this);
                return true;
            }

            // Example: blank previous block [0, 1,048,576), offset 300,000, current range starting
            // at 500,000 and a larger sourceSize give a fragment ending at 500,000 of 200,000
            // bytes. The range start and sourceSize can only shorten the fragment, and a result of
            // zero or less makes none.
            if (prevBlock.IsBlank)
            {
                long fragmentEnd = prevBlock.NextOffsetInSource;

                if (cbtRangeManager.HasRange)
                {
                    if (cbtRangeManager.CurrentRangeOffset < fragmentEnd)
                    {
                        fragmentEnd = cbtRangeManager.CurrentRangeOffset;
                    }
                }

                if (fragmentEnd > sourceSize)
                {
                    fragmentEnd = sourceSize;
                }

                long fragmentSize = fragmentEnd - targetOffset;

                alignmentBlock = TryCreateFragment(prevBlock, targetOffset, fragmentSize, label);
            }
            else
            {
                // For a non-blank block, the next block's start is the boundary to reach, and the
                // gap is read as one block of exactly that size. Example: offset 70,000 and next
                // block at 131,072 give a 61,072-byte block, after which the offset lands on
                // 131,072.
                BlockInfo nextBlock = prevMappingDb.ReadBlockFromOffset(PrevMappingDbSourceFile.Id, targetOffset + 1);
                // If the next block is missing, starts at or past sourceSize, or the stream ends,
                // no alignment block is produced.
                if (nextBlock == null)
                {
                    Tracer.Trace($"Following block not found: offset={targetOffset} prev-mapping-size={PrevMappingDbSourceFile.Size} ({label})", this);
                }
                else if (nextBlock.OffsetInSource >= sourceSize)
                {
                    Tracer.Trace($"Following block exceeds source size: offset={targetOffset} prev-mapping-size={PrevMappingDbSourceFile.Size} ({label})", this);
                }
                else
                {
                    int blockSize = (int)(nextBlock.OffsetInSource - targetOffset);
                    alignmentBlock = FetchBlockOfSize(blockSize);
                    if (alignmentBlock == null)
                    {
                        Tracer.Info($"Re-aligning: reached end-of-stream, offset={targetOffset:N0} ({label})", this);
                    }
                    else
                    {
                        Tracer.Info($"Re-aligning: block o={alignmentBlock.OffsetInSource:N0} s={alignmentBlock.PlaintextLength:N0} ({label})", this);
                    }
                }
            }

            // False also covers the cases where no block could be made.
            return false;
        }

        /// <summary>
        /// Emits an inactive blank block for source bytes beyond the previous mapping, up to
        /// endOffset. The offset is first raised to the previous end. Each call covers at most 2^30
        /// bytes, which also keeps the int cast in range, so larger growth is returned over several
        /// calls. Null means nothing remains.
        /// </summary>
        private BlockInfo GenerateExpandBlock(long endOffset)
        {
            if (OffsetInSource < PrevMappingDbSourceFile.Size)
            {
                OffsetInSource = PrevMappingDbSourceFile.Size;
            }

            long length = endOffset - OffsetInSource;

            if (length > 1073741824L)
            {
                length = 1073741824L;
            }

            if (length > 0)
            {
                Tracer.Trace($"Inactive block: {OffsetInSource,11:N0} Length: {length,11:N0}", this);

                BlockInfo resultBlock = BlockInfo.CreateBlankBlock(OffsetInSource, (int) length, true);
                OffsetInSource += length;
                return resultBlock;
            }

            return null;
        }

        protected internal override BlockInfo FetchBlock()
        {
            // Kept only for the error trace in the catch block.
            long startingOffset = OffsetInSource;
            try
            {
                // Drops every range that ends at or before the current offset. Example: offset
                // 12,288 and range (4,096, 8,192) ending at 12,288 move the manager to the next
                // range.
                while (cbtRangeManager.HasRange && OffsetInSource >= cbtRangeManager.NextRangeOffset)
                {
                    cbtRangeManager.MoveNext(OffsetInSource);
                }

                if (!cbtRangeManager.HasRange)
                {
                    BlockInfo alignmentBlock;

                    // No more CBT ranges, expand remaining source region
                    if (OffsetInSource < PrevMappingDbSourceFile.Size && !CreateRealignmentBlock("no more change ranges", out alignmentBlock))
                    {
                        return alignmentBlock ?? base.FetchBlock();
                    }

                    // Backup file truncated (probably; prev == source)
                    if (OffsetInSource < sourceSize && sourceSize < PrevMappingDbSourceFile.Size)
                    {
                        Tracer.Info($"Checking if the last block needs to be truncated, offset {OffsetInSource:N0}", this);
                        BlockInfo blockAtSourceEnd = prevMappingDb.FindBlockCoveringOffset(PrevMappingDbSourceFile.Id, sourceSize);
                        if (blockAtSourceEnd == null)
                        {
                            Tracer.Info("Last block not found", this);
                        }
                        else
                        {
                            // This scanning phase can start from very early on due to the realignment
                            if (blockAtSourceEnd.OffsetInSource > OffsetInSource)
                            {
                                Tracer.Info($"Scanning from last block offset {blockAtSourceEnd.OffsetInSource:N0}, offset {OffsetInSource:N0}", this);
                                OffsetInSource = blockAtSourceEnd.OffsetInSource;
                            }
                            else
                            {
                                Tracer.Info($"Scanning remainder of last block offset {blockAtSourceEnd.OffsetInSource:N0}, offset {OffsetInSource:N0}", this);
                            }

                            return base.FetchBlock();
                        }
                    }

                    // Source file expanded
                    if (sourceSize > PrevMappingDbSourceFile.Size)
                    {
                        BlockInfo expandBlock = GenerateExpandBlock(sourceSize);
                        if (expandBlock != null)
                        {
                            return expandBlock;
                        }
                    }

                    // No more changes
                    Tracer.Info($"Scanning ready, offset {OffsetInSource:N0}", this);
                    // Reached once no range, truncation or growth is left to handle.
                    return null;
                }

                if (cbtRangeManager.CurrentRangeOffset <= OffsetInSource && OffsetInSource < cbtRangeManager.NextRangeOffset)
                {
                    // In changed area, well yes, but if CBT reports false modifications within blank areas, we need to treat them as blank anyway
                    return base.FetchBlock();
                }

                // The offset is now before the current range start, since earlier ranges were
                // dropped above; the gap is first realigned to a previous boundary.
                if (!CreateRealignmentBlock("after change range", out BlockInfo edgeBlock))
                {
                    return edgeBlock ?? base.FetchBlock();
                }

                // Once aligned, the unchanged span up to the block covering the range start is
                // skipped by moving the offset forward instead of reading it.
                Tracer.Info("Finding block boundary", this);
                BlockInfo currentBlock = FindBlockCoveringOffset(cbtRangeManager.CurrentRangeOffset);
                if (currentBlock == null)
                {
                    // No previous block covers the range start, so it lies beyond the previous
                    // source, and the gap is filled with inactive blank blocks. When none is
                    // needed, the offset must already equal the range start before the range is
                    // read.
                    BlockInfo resultBlock = GenerateExpandBlock(cbtRangeManager.CurrentRangeOffset);
                    if (resultBlock == null)
                    {
                        if (OffsetInSource != cbtRangeManager.CurrentRangeOffset)
                        {
                            // This should never happen
                            throw new InvalidOperationException("UNEXPECTED CODE PATH (Expand to change range)");
                        }

                        return base.FetchBlock();
                    }

                    return resultBlock;
                }
                else
                {
                    // Example: previous block at 65,536 and range start at 70,000 give a
                    // 4,464-byte prefix. A blank block yields fragment [65,536, 70,000), leaving
                    // the offset at the range start; a non-blank block is instead read from
                    // 65,536.
                    long prefixSize = cbtRangeManager.CurrentRangeOffset - currentBlock.OffsetInSource;

                    BlockInfo prefixFragment = TryCreateFragment(currentBlock, currentBlock.OffsetInSource, prefixSize, "before change range");
                    if (prefixFragment != null)
                    {
                        return prefixFragment;
                    }

                    Tracer.Info($"Scanning from offset {currentBlock.OffsetInSource:N0}", this);
                    OffsetInSource = currentBlock.OffsetInSource;
                    return base.FetchBlock();
                }
            }
            catch
            {
                // Logs where this call began, then rethrows with the original exception and stack
                // intact.
                Tracer.Error("An error occurred in the tube while scanning starting at: " + startingOffset, PrevMappingDbSourceFile);
                throw;
            }
        }

        /// <summary>
        /// Walks the ranges in key order as (offset, length) pairs and exposes the current one.
        /// Once exhausted, the enumerator is dropped, HasRange turns false, and later MoveNext
        /// calls do nothing.
        /// </summary>
        class CbtRangeManager : IDisposable
        {
            private IEnumerator<KeyValuePair<long, long>> cbtRanges;

            public CbtRangeManager(SortedList<long, long> cbtRanges)
            {
                this.cbtRanges = cbtRanges.GetEnumerator();
                // Moves to the first range at once, so an empty list gives HasRange false from the
                // start.
                MoveNext(0);
            }

            public void MoveNext(long offsetInSource)
            {
                if (cbtRanges != null)
                {
                    if (cbtRanges.MoveNext())
                    {
                        KeyValuePair<long, long> current = cbtRanges.Current;
                        Tracer.Info($"CBT range: {current.Key,11:N0} - {current.Key + current.Value,11:N0} Length: {current.Value,11:N0} Offset: {offsetInSource,11:N0}", this);
                    }
                    else
                    {
                        Tracer.Info($"No more change ranges: Offset: {offsetInSource,11:N0}", this);
                        cbtRanges = null;
                    }
                }
            }

            public KeyValuePair<long, long>? Current => cbtRanges?.Current;

            public bool HasRange => Current.HasValue;

            /// <summary>
            /// These read Current.Value and throw when HasRange is false, so every caller checks
            /// HasRange first.
            /// </summary>
            public long CurrentRangeOffset => Current.Value.Key;
            public long CurrentRangeLength => Current.Value.Value;
            /// <summary>
            /// Exclusive end of the range: (4,096, 8,192) gives 12,288.
            /// </summary>
            public long NextRangeOffset => CurrentRangeOffset + CurrentRangeLength;

            public void Dispose()
            {
                cbtRanges?.Dispose();
            }
        }
    }
}
