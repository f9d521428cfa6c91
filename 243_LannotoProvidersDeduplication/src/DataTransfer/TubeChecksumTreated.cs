/*
 * Records the length and MD5 of the payload for blocks that need treatment; restore later counts
 * TreatedLength and verifies against TreatedChecksum.
 */
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    class TubeChecksumTreated : TubeChecksum
    {
        public TubeChecksumTreated(Tube innerTube)
            : base(innerTube)
        {
        }

        protected override void ProcessBlock(BlockInfo block)
        {
            if (block != null && block.NeedsTreatment)
            {
                block.TreatedLength = block.Payload.Length;
                byte[] checksum = Algorithm.ComputeHash(block.Payload);
                block.TreatedChecksum = checksum;
            }
        }
    }
}
