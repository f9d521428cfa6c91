/*
 * Replaces the payload of each block that needs treatment with its QuickLz-compressed form; other
 * blocks pass unchanged.
 */
using Lannoto.Common.Compression.QuickLz;
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    class TubeCompressQuickLZ : TubeConnector
    {
        public TubeCompressQuickLZ(Tube innerTube)
            : base(innerTube)
        {
        }

        protected override void ProcessBlock(BlockInfo block)
        {
            if (block != null && block.NeedsTreatment)
                block.Payload = QuickLz.Compress(block.Payload, 1);
        }
    }
}
