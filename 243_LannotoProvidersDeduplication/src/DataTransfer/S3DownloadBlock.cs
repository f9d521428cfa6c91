using System.IO;
using Lannoto.Contracts.Deduplication;
using Lannoto.Providers.Deduplication.S3;

namespace Lannoto.Providers.Deduplication.DataTransfer {
    /// <summary>
    /// Fetches one block from S3 for a restore. The plaintext checksum is passed through unchanged
    /// as the block key.
    /// </summary>
    public class S3DownloadBlock : IDownloadBlock {
        private readonly S3Api    s3Api;

        /// <summary>
        /// Constructor for the S3 download block.
        /// </summary>
        /// <param name="s3Api">struct representing the S3 api to use</param>
        public S3DownloadBlock(S3Api s3Api) {
            this.s3Api = s3Api;
        }

        /// <param name="plaintextChecksum">plaintext check sum</param>
        /// <param name="dest">the destination stream to pull the block into during
        /// a restore</param>
        public void DownloadBlock(byte[] plaintextChecksum, Stream dest) {
            // Any retry is left to the caller, the same as for the other download blocks.
            this.s3Api.DownloadBlock(plaintextChecksum, dest);
        }
    }
}
