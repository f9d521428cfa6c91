/*
 * Stores the MD5 of the current payload as CompressedChecksum for blocks that need treatment,
 * using the calling thread's hash instance; other blocks keep what they had.
 */
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    class TubeChecksumCompressed : TubeChecksum
    {
        public TubeChecksumCompressed(Tube innerTube)
            : base(innerTube)
        {
        }

        protected override void ProcessBlock(BlockInfo block)
        {
            if (block != null && block.NeedsTreatment)
                block.CompressedChecksum = Algorithm.ComputeHash(block.Payload);
        }
    }
}
