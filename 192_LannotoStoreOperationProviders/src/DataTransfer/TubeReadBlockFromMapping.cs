/*
 * Attaches the shared block metadata from the backup version's mapping file to each block, looking
 * it up by source file id and offset. The mapping is obtained once, in the constructor, from the
 * restore session. A lookup that returns a different offset, or a blank entry, is traced and stops
 * the pipeline with NotSupportedException. Otherwise the block's SharedBlock is replaced and a
 * read count is kept for the shutdown statistics.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.Measurements;
using Lannoto.Store.Contracts;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Tubes;
using System;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    class TubeReadBlockFromMapping : TubeSourceConnector<BlockInfo>
    {
        private readonly IMappingDatabase mapping;
        private long blocksReadCount;
        private readonly TelemetryTimer timer;

        public TubeReadBlockFromMapping(TubeSession session, ITubeSource<BlockInfo> innerTube, IStoreRestoreSession storeRestoreSession)
            : base(session, innerTube)
        {
            mapping = storeRestoreSession.GetBackupVersionMappingFile();
            this.timer = new TelemetryTimer();
            Session.ShutdownEvent.AddHandler(OnShutdownEvent);
        }

        protected override bool Process(ref BlockInfo block)
        {
            using (timer.StartTimedSection())
            {
                var blockWithMetadata = mapping.ReadBlock(block.SourceFileId, block.OffsetInSource, true);

                // The lookup result is used only when it starts exactly at the requested offset.
                // Any other offset ends the run.
                if (block.OffsetInSource != blockWithMetadata.OffsetInSource)
                {
                    Tracer.Fatal("Block offset not found in mapping", block, this);
                    Tracer.Fatal("Mapping block", blockWithMetadata, this);
                    throw new NotSupportedException("Block offset mismatch");
                }

                // Blank mapping entries are rejected here, so every block leaving this tube
                // carries a SharedBlock from a non-blank entry.
                if (blockWithMetadata.IsBlank)
                {
                    Tracer.Fatal("Block is blank", block, this);
                    Tracer.Fatal("Mapping block", blockWithMetadata, this);
                    throw new NotSupportedException("Block is blank");
                }

                block.SharedBlock = blockWithMetadata.SharedBlock;
                // Counts only successful lookups. This count is reported as BlocksReadFromMapping
                // on shutdown.
                blocksReadCount++;
                return true;
            }
        }

        private void OnShutdownEvent(object sender, EventArgs args)
        {
            Session.Statistics.Add(
                new GenericMetric<long>(SecondarySourceBackupMetrics.BlocksReadFromMapping, blocksReadCount),
                new TimerMetric(SecondarySourceBackupMetrics.ReadBlockFromMapping, timer.Value));
        }
    }
}
