/*
 * Requests each distinct block content of a source file once, by offset, from the secondary target
 * restore provider, and counts every request it sends.
 */
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Operation.Contracts.Restore;
using Lannoto.Store.Tubes;
using System.Collections.Generic;
using System.Threading;

namespace Lannoto.Store.Operation.Providers.Restore {
    class DistinctBlockRequester : BaseBlockRequester {
        readonly ISecondaryTargetRestoreProvider _secondaryTargetRestore;

        public DistinctBlockRequester(ISecondaryTargetRestoreProvider secondaryTargetRestore, BoundedSimpleSemaphore transitControl, BlocksForTransferDatabase db, CancellationToken cancellation) : base(transitControl, db, cancellation) {
            _secondaryTargetRestore = secondaryTargetRestore;
        }

        /// <summary>
        /// Each block carries only its offset and file id, which is all RequestBlockCore passes on.
        /// </summary>
        protected override IEnumerable<BlockInfo> GetBlocks(long fileId) {
            foreach (var offset in Db.GetDistinctBlockOffsets(fileId)) {
                yield return new BlockInfo() { OffsetInSource = offset, SourceFileId = (int)fileId };
            }
        }

        protected override void RequestBlockCore(BlockInfo block) {
            _secondaryTargetRestore.RequestBlock(block.SourceFileId, block.OffsetInSource);
            blocksRequestedCount++;
        }

        /// <summary>
        /// Sends file id and offset -1 as a terminator after the real requests; this call is not
        /// counted in blocksRequestedCount.
        /// </summary>
        public override void SendTermination() {
            Tracer.Info("Sending terminator");
            _secondaryTargetRestore.RequestBlock(-1, -1);
        }
    }
}
