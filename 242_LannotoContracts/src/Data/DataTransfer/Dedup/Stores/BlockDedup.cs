namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores
{
    /// <summary>
    /// A block as the dedup service sees it: where its stored copy lies and the checksum of its
    /// plain data.
    /// </summary>
    public class BlockDedup
    {
        public int RawDataFileId { get; set; }

        public long RawDataFileOffset { get; set; }

        public byte[] PlaintextChecksum { get; set; }
    }
}
