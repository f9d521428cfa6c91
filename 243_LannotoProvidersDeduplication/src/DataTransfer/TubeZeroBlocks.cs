/*
 * Marks blocks as zero blocks by comparing their shared plaintext checksum with the MD5 of
 * maxBlockSize zero bytes, computed once in the constructor. Because the hash depends on the input
 * length, only a block whose plaintext is exactly maxBlockSize zero bytes matches, and shorter
 * all-zero blocks are left as they are.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Base.Collections;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    class TubeZeroBlocks : TubeConnector
    {
        private readonly byte[] zeroChecksum;

        public TubeZeroBlocks(Tube innerTube, int maxBlockSize) : base(innerTube)
        {
            zeroChecksum = ComputeZeroChecksum(maxBlockSize);
        }

        private byte[] ComputeZeroChecksum(int maxBlockSize)
        {
            if (maxBlockSize == 0)
            {
                throw new ArgumentException(nameof(maxBlockSize));
            }

            using (MD5 hash = MD5.Create())
            {
                byte[] checksum = hash.ComputeHash(new byte[maxBlockSize]);
                Tracer.Info($"Calculated zero checksum for max block size {maxBlockSize}", checksum, this);
                return checksum;
            }
        }

        protected override void ProcessBlock(BlockInfo block)
        {
            // If block exists
            // And is a zero block
            if (block != null && ByteArrayEqualityComparer.Instance.Equals(block.SharedBlock.PlaintextChecksum, zeroChecksum))
            {
                block.MakeZeroBlock();
            }
        }
    }
}
