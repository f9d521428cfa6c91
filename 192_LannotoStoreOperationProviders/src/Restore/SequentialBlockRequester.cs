/*
 * Requests the blocks of a file from the remote side one at a time, in the order the
 * blocks-for-transfer database returns them. Blank blocks skip the request and go straight into
 * the writer queue, and only requested blocks are counted. SendTermination sends the (-1, -1)
 * request that the receiver treats as the end of the stream.
 */
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Operation.Contracts.Restore;
using Lannoto.Store.Tubes;

namespace Lannoto.Store.Operation.Providers.Restore
{
    internal class SequentialBlockRequester : BaseBlockRequester
    {
        #region Private Fields

        private readonly ISecondaryTargetRestoreProvider _secondaryTargetRestore;
        private readonly ITubeSink<BlockInfo> _writerQueue;
        #endregion

        #region Contructor

        public SequentialBlockRequester(
            ISecondaryTargetRestoreProvider secondaryTargetRestore,
            ITubeSink<BlockInfo> writerQueue,
            BoundedSimpleSemaphore transitControl, 
            BlocksForTransferDatabase db, 
            CancellationToken cancellation) : base (transitControl, db, cancellation)
        {
            this._secondaryTargetRestore = secondaryTargetRestore;
            this._writerQueue = writerQueue;
        }
        #endregion

        #region Protected Methods

        protected override IEnumerable<BlockInfo> GetBlocks(long fileId)
        {
            return Db.ReadAll(fileId);
        }

        protected override void RequestBlockCore(BlockInfo block)
        {
            // A blank block needs no data from the remote side, so it is put straight into the
            // writer queue and not counted.
            if (block.IsBlank)
            {
                _writerQueue.Put(block);
                return;
            }

            _secondaryTargetRestore.RequestBlock(block.SourceFileId, block.OffsetInSource);
            // Counts only real requests; for example, with 10 rows of which 3 are blank, the count
            // ends at 7, matching the replies expected before the terminator.
            blocksRequestedCount++;
        }
        #endregion

        #region Overrides

        public override void SendTermination()
        {
            Tracer.Info("Sending terminator", this);
            _secondaryTargetRestore.RequestBlock(-1, -1);
        }
        #endregion
    }
}
