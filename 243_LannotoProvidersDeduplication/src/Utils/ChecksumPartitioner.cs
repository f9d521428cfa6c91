/*
 * Assigns byte-array keys to one of 256 partitions by their first byte, through one shared
 * instance.
 */
using Lannoto.Base.Collections;
using Lannoto.Base.Utilities;
using Lannoto.Common.Core.Collections;

namespace Lannoto.Providers.Deduplication.Utils
{
    public class ChecksumPartitioner : IKeyPartitioner<byte[]>
    {
        private ChecksumPartitioner()
        { }

        public int CalcPartition(byte[] key)
        {
            // Bytes are unsigned, so results always fall in 0..255; an empty key throws.
            return key[0];
        }

        public int PartitionSize => 256;

        public static readonly ChecksumPartitioner Instance = new ChecksumPartitioner();
    }
}
