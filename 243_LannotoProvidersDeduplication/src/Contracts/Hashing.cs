namespace Lannoto.Providers.Deduplication.Contracts
{
    /// <summary>
    /// Sizes of the checksums that blocks carry.
    /// </summary>
    public static class Hashing
    {
        /// <summary>
        /// An MD5 checksum is 16 bytes.
        /// </summary>
        public const int MD5ChecksumSize = 16;
    }
}
