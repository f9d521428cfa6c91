using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.Contracts.OffsiteServer.Data
{
    /// <summary>
    /// Lists details for a transfer in and out of Dedup Service
    /// </summary>
    public class FileTransferDetails
    {
        /// <summary>
        /// Error response - if set, the requested file transfer is aborted and this data is discarded
        /// </summary>
        public bool Error { get; set; }

        /// <summary>
        /// State for one transfer, kept locally and never sent as a data contract.
        /// </summary>
        public string SourceFilePath { get; set; }
        public string SourceFileChecksum { get; set; }
        public string DestinationFilePath { get; set; }
        public long TotalBlockCount { get; set; }
        public long SourceFileSize { get; set; }

        /// <summary>
        /// Indicates whether checksums will be verified server side after a transfer
        /// </summary>
        public bool VerifyChecksumsAfterTransfer { get; set; }

        /// <summary>
        /// A boolean containing an entry for each file block - set to True when acknowledged, otherwise false
        /// </summary>
        public bool[] AckBuffer { get; set; }

        public ErrorMessage ErrorMessage { get; set; }
        public AltFileStream FileStream { get; set; }

        public FileTransferDetails()
        {
            // Preset to SUCCESS
            this.Error = false;
        }
    }
}
