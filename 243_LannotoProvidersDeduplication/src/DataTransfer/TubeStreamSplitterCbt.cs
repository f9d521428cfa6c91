using System.IO;
using System.Linq;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Store.Contracts;
using System.Collections.Generic;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    /// <summary>
    /// A <see cref="TubeStreamSplitter"/> which generates blank blocks for blocks marked by CBT as well as using mapping to save some checks.
    /// </summary>
    internal class TubeStreamSplitterCbt: TubeStreamSplitter
    {
        private readonly string sourceFilename;
        private readonly long sourceSize;
        private readonly IStoreBackupSession storeBackupSession;
        private IEnumerator<KeyValuePair<long, long>> cbtRanges;
        private bool cbtRangesReady;
        private IEnumerator<BlockInfo> mappingBlocks;
        private bool mappingBlocksReady;

        public TubeStreamSplitterCbt(Stream stream, string filename, long sourceSize, IStoreBackupSession storeBackupSession,
            Telemetry telemetry, BlockSizeParameters blockSizeParameters, SortedList<long, long> cbtRanges)
            : base(stream, filename, telemetry, blockSizeParameters)
        {
            this.sourceFilename = filename;
            this.sourceSize = sourceSize;
            this.storeBackupSession = storeBackupSession;
            this.cbtRanges = cbtRanges.GetEnumerator();

            MoveNextCbtRange();
        }

        private void MoveNextCbtRange()
        {
            this.cbtRangesReady = !this.cbtRanges.MoveNext();

            Tracer.Info(cbtRangesReady
                ? "No more change ranges"
                : $"CBT range: {this.cbtRanges.Current.Key,11:N0} - {this.cbtRanges.Current.Key + this.cbtRanges.Current.Value,11:N0} Length: {this.cbtRanges.Current.Value,11:N0}", this);
        }

        private void MoveNextMappingBlock()
        {
            this.mappingBlocksReady = !this.mappingBlocks.MoveNext() || mappingBlocks.Current.OffsetInSource + mappingBlocks.Current.PlaintextLength > sourceSize;
        }


        protected internal override void OpenOnWorkerThread()
        {
            // note: at this point the mapping context has already been updated with the new mapping file (if one is available) by the coordinator tube
            // However the latest un-relased mapping file is actually the "previous" mapping file from our point of view. This is what we need.
            var m = this.storeBackupSession.GetPreviousMappingFile();
            var sourceFile = m.GetSourceFiles().Where(s => s.Filename.Equals(this.sourceFilename, System.StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            this.mappingBlocks = m.ReadAllWithLength(sourceFile.Id, sourceFile.Size).GetEnumerator();

            MoveNextMappingBlock();

            base.OpenOnWorkerThread();
        }

        protected internal override void CloseOnWorkerThread()
        {
            if (this.cbtRanges != null)
            {
                this.cbtRanges.Dispose();
                this.cbtRanges = null;
            }

            if (this.mappingBlocks != null)
            {
                this.mappingBlocks.Dispose();
                this.mappingBlocks = null;
            }

            base.CloseOnWorkerThread();
        }

        protected internal override BlockInfo FetchBlock()
        {
            var originalOffset = OffsetInSource;
            try
            {
                // meh, MAM fetches rubbish length at times that leaves the stream positioned incorrectly with regards to the backup
                // ... this workaround makes sure we re-read the mapping file (and thereby triggering a stream.Seek()) ...
                while (!this.mappingBlocksReady && this.mappingBlocks.Current.OffsetInSource + this.mappingBlocks.Current.PlaintextLength <= this.OffsetInSource)
                {
                    MoveNextMappingBlock();
                }

                // if we are done with the previous backup we just return regular blocks from now on
                // which some on will detect as unchanged (with a bit of luck)
                if (this.mappingBlocksReady)
                {
                    return base.FetchBlock();
                }

                while (!this.cbtRangesReady && this.cbtRanges.Current.Key + this.cbtRanges.Current.Value <= this.OffsetInSource)
                {
                    MoveNextCbtRange();
                }

                BlockInfo outputBlock = null;

                if (OffsetInSource == this.mappingBlocks.Current.OffsetInSource)
                {
                    // ok, we seem to be at a position where we should have a block
                    // let's use it, IF this block is not tagged by CBT or the tagging is beyond the end of the block
                    if (this.cbtRangesReady || this.mappingBlocks.Current.OffsetInSource + this.mappingBlocks.Current.PlaintextLength <= this.cbtRanges.Current.Key)
                    {
                        outputBlock = this.mappingBlocks.Current;

                        outputBlock.SameAsPreviousVersion = true; // saves lookup on secondary

                        OffsetInSource += outputBlock.PlaintextLength;

                        MoveNextMappingBlock();
                        // no point rewinding the CBT ranges here because we know we are beyond the first one
                    }
                }

                if ((outputBlock == null) && this.mappingBlocks.Current.IsBlank)
                {
                    // the mapping file itself reports the next block to transfer not as a blank block (watch out!), but we still
                    // need to find out whether the blank covers the whole ground here. There's no point in checking for this in an
                    // earlier layer, because as soon as we've found a blank block here we're done because we'll start *the signing* only after this point
                    var nextBlockInMappingFileIsAt = this.mappingBlocks.Current.OffsetInSource + this.mappingBlocks.Current.PlaintextLength;

                    // is it further away than where we're at?
                    var maxHolePlaintextLength = nextBlockInMappingFileIsAt; // let's be conservative, assume maximum hole in this direction

                    if (!this.cbtRangesReady)
                    {
                        if (this.cbtRanges.Current.Key < nextBlockInMappingFileIsAt)
                        {
                            maxHolePlaintextLength = this.cbtRanges.Current.Key; // ok, so a CBT range is in the way
                        }
                    }

                    var hole = maxHolePlaintextLength - OffsetInSource;
                    if (hole > 0)
                    {
                        outputBlock = BlockInfo.CreateBlankBlock(OffsetInSource, (int) hole, this.mappingBlocks.Current.IsInactive);
                        outputBlock.IsBlankFragment = true;
                        OffsetInSource += hole;
                    }
                }

                if (outputBlock != null && !outputBlock.IsBlank)
                {
                    // This is pretty primitive and will be rendered useless... As soon as backup sets are removed, the blacklist check can return true on block received.
                    // The "true" value indicates the blacklist has been checked, which will remove the need to check for that on lookup.
                    this.storeBackupSession.ProcessBlockAgainstBlacklist(outputBlock, true);
                    if (outputBlock.NeedsTreatment)
                    {
                        Tracer.Info("Reading block from stream to attempt healing later", this);
                        this.OffsetInSource -= outputBlock.PlaintextLength; // rewind to read correct block again from next to last read position.
                        outputBlock = base.FetchBlock();
                        Tracer.Info("Block read from stream", outputBlock, this);
                    }
                }

                return outputBlock ?? base.FetchBlock();
            }
            catch
            {
                Tracer.Error("An error occurred in the tube while reading block starting at: " + originalOffset, this);
                throw;
            }
        }
    }
}
