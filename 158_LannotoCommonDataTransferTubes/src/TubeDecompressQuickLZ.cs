/*
 * Decompresses the QuickLz payload of each passing block, optionally checks the result against the
 * block's recorded plaintext length, and either rethrows on failure or flags the block as corrupt.
 */
using System;
using Lannoto.Common.Core;
using Lannoto.Common.Compression.QuickLz;
using Lannoto.Common.Tracing;

namespace Lannoto.Common.DataTransfer.Tubes
{
    /// <summary>
    ///     Decompress (counterpart to TubeCompressQuickLZ)
    /// </summary>
    internal class TubeDecompressQuickLZ : TubeConnector
    {
        private readonly RestoreContext ctx;
        private readonly bool skipCorrupted;
        private readonly bool performLengthCheck;

        public TubeDecompressQuickLZ(Tube innerTube, RestoreContext ctx, bool skipCorrupted, bool performLengthCheck)
            : base(innerTube)
        {
            if (ctx == null)
                throw new ArgumentNullException("ctx");
            this.performLengthCheck = performLengthCheck;
            this.ctx = ctx;
            this.skipCorrupted = skipCorrupted;
        }

        protected override void ProcessBlock(BlockSource block)
        {
            // Null end-of-stream markers, blocks already flagged corrupt and zero blocks pass
            // through unchanged.
            if (block == null || block.IsCorrupt || block.IsZero) return;
            try
            {
                block.Payload = QuickLz.Decompress(block.Payload);
                if (performLengthCheck && block.Payload.Length != block.PlaintextLength)
                    throw new Exception("An error occurred while decompressing block");
            }
            catch (Exception ex)
            {
                // With skipCorrupted set, the error is not thrown; the block is flagged so later
                // tubes skip it via IsCorrupt, and the restore context is told about the failure.
                if (!skipCorrupted) throw;
                block.MarkCorrupted();
                ctx.CorruptedBlockEncountered(ex);
            }
        }
    }
}
