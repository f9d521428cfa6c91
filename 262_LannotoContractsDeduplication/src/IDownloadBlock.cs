using System.IO;

namespace Lannoto.Contracts.Deduplication
{
    /// <summary>
    /// Fetches one stored block from cloud storage for a restore, by its plaintext checksum, into
    /// a stream. Each call is one attempt; retries are left to the caller.
    /// </summary>
    public interface IDownloadBlock
    {
        void DownloadBlock(byte[] plaintextChecksum, Stream dest);
    }
}
