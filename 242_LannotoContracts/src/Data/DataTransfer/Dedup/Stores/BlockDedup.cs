namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores
{
    /// <summary>
    /// A block as the dedup service sees it: where its stored copy lies and the checksum of its
    /// plain data.
    /// </summary>
    public class BlockDedup
    {
        /// <summary>
        /// What the dedup service's lookup found for the block.
        /// </summary>
        public enum Status
        {
            Null,
            LookedUp
        }

        /// <summary>
        /// How far the stored copy of the block has been checked.
        /// </summary>
        public enum SanityCheckStatus
        {
            NotChecked,
            Ok
        }

        public int RawDataFileId { get; set; }

        public long RawDataFileOffset { get; set; }

        public byte[] PlaintextChecksum { get; set; }

        public Status State { get; set; }

        public SanityCheckStatus SanityCheckCount { get; set; }
    }
}
