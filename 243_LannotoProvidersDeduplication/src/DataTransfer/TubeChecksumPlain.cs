/*
 * Computes the plaintext MD5 once per shared block. It skips blocks whose shared block already has
 * a checksum, blocks with no payload, and blocks whose payload is the same array as
 * ZeroBlockPayload.
 */
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    class TubeChecksumPlain : TubeChecksum
    {
        public TubeChecksumPlain(Tube innerTube)
            : base(innerTube)
        {
        }

        protected override void ProcessBlock(BlockInfo block)
        {
            if (block != null && block.SharedBlock.PlaintextChecksum == null && block.Payload != null && block.Payload != BlockInfo.ZeroBlockPayload)
            {
                byte[] checksum = Algorithm.ComputeHash(block.Payload);
                block.SharedBlock.PlaintextChecksum = checksum;
            }
        }
    }
}
