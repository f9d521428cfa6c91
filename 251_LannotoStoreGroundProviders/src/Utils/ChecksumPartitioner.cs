/*
 * Maps a checksum to one of 256 partitions by its first byte, so every key needs at least one
 * byte.
 */
namespace Lannoto.Store.Ground.Providers.Utils
{
    using Lannoto.Common.Core.Collections;

    public class ChecksumPartitioner : IKeyPartitioner<byte[]>
    {
        public static readonly ChecksumPartitioner Instance = new ChecksumPartitioner();

        private ChecksumPartitioner()
        {
        }

        public int CalcPartition(byte[] key)
        {
            return key[0];
        }

        public int PartitionSize => byte.MaxValue + 1;
    }
}
