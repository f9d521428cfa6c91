/*
 * Compresses the payload of each passing block flagged NeedsTreatment, using QuickLz at level 1; a
 * null block, which ends the stream, passes through untouched.
 */
using System.IO;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Compression.QuickLz;

namespace Lannoto.Common.DataTransfer.Tubes
{
    /// <summary>
    ///     Compress for real time use, but compression is bad
    /// </summary>
    internal class TubeCompressQuickLZ : TubeConnector
    {
        protected override void ProcessBlock(BlockSource block)
        {
            if (block != null && block.NeedsTreatment)
            {
                block.Payload = QuickLz.Compress(block.Payload, 1);
            }
        }

        private readonly Pool<MemoryStream> memStreamPool;

        public TubeCompressQuickLZ(Tube innerTube, int dedupMaxBlockSize, int degreeOfParallelism = 1)
            : base(innerTube)
        {
            // Pool of memory streams with capacity twice dedupMaxBlockSize, sized by
            // degreeOfParallelism; each stream's position and length are reset to zero when it is
            // released.
            memStreamPool =
                new Pool<MemoryStream>(() => new MemoryStream(dedupMaxBlockSize*2),
                    ms =>
                    {
                        ms.Position = 0;
                        ms.SetLength(0);
                    }, degreeOfParallelism);
        }
    }
}
