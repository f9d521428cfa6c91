/*
 * Feeds each passing payload into a running MD5 and flags the block NeedsTreatment; the null
 * end-of-stream block finalizes the hash into Hash, which stays null until then.
 */
using System.Security.Cryptography;

namespace Lannoto.Common.DataTransfer.Tubes
{
    internal class TubeExpressChecksum : TubeConnector
    {
        private readonly MD5 md5;

        public TubeExpressChecksum(Tube innerTube) : base(innerTube)
        {
            md5 = MD5.Create();
        }

        public byte[] Hash { get; private set; }

        protected override void ProcessBlock(BlockSource block)
        {
            if (block != null)
            {
                block.NeedsTreatment = true;
                md5.TransformBlock(block.Payload, 0, block.Payload.Length, block.Payload, 0);
            }
            else
            {
                md5.TransformFinalBlock(new byte[0], 0, 0);
                Hash = md5.Hash;
            }
        }
    }
}
