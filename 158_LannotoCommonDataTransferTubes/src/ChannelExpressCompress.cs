/*
 * Builds the chain that turns a plaintext stream into express format. Source bytes are read in 2
 * MiB blocks and hashed as plaintext on a read-ahead thread. threadCount parallel workers then
 * compress them, and encrypt them when a key is given. An ordered heap puts the results back in
 * source order, a second checksum hashes the treated output, and the writer gets both checksum
 * tubes. The constructor only wires the tubes; running and disposal go through the TubeConnector
 * base, as ChannelExpress does with Run and using.
 */
using System.IO;
using Lannoto.Common.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Utils.IO;

namespace Lannoto.Common.DataTransfer.Tubes
{
    class ChannelExpressCompress : TubeConnector
    {
        /// <summary>
        /// Kept so that PlaintextHash can be read after the run.
        /// </summary>
        private readonly TubeExpressChecksum plaintextTubeChecksum;

        public ChannelExpressCompress(Stream sourceStream, Stream destinationStream, int threadCount, string filename,
            Compression.CompressionAlgorithm compression, EncryptionKey encKey = null, Telemetry telemetry = null,
            bool leaveSourceStreamOpen = false, bool leaveDestinationStreamOpen = false)
            : base(null)
        {
            // The chain always compresses with QuickLZ, whichever algorithm the caller names.
            if (!(sourceStream is ReadBufferedStream))
                sourceStream = new ReadBufferedStream(sourceStream, DataTransferConstants.DedupBufferSize);
            // Adds buffered wrappers of 2 MiB unless they are already present.
            if (!(destinationStream is WriteBufferedStream))
                destinationStream = new WriteBufferedStream(destinationStream, DataTransferConstants.DedupBufferSize);

            Tube tube = new TubeStreamReader(sourceStream, filename: filename, telemetry: telemetry,
                blockSize: DataTransferConstants.DedupBufferSize, leaveOpen: leaveSourceStreamOpen);

            plaintextTubeChecksum = new TubeExpressChecksum(tube);
            tube = plaintextTubeChecksum;
            // Reading and plaintext hashing happen on the read-ahead thread, apart from the
            // workers.
            tube = new BridgeReadAhead(tube, threadCount);

            // Built with no inner tube, and handed to TubeParallel through the ordered bridge.
            TubeConnector tube2 = new TubeCompressQuickLZ(null, DataTransferConstants.DedupBufferSize, threadCount);
            // The encryptor wraps the compressor, the same inner-before-outer order as the main
            // chain.
            if (encKey != null)
                tube2 = new TubeEncrypt(tube2, encKey);
            
            // Workers can finish out of order; this bridge releases blocks by offset so the output
            // keeps source order.
            var toWriter = new BridgeHeapOrdered(tube2, threadCount);
            var platformChecksum = new TubeExpressChecksum(new TubeParallel(tube, toWriter, threadCount));
            tube = platformChecksum;
            // Passes true where the decompress channel passes false, and gives no reader tube.
            tube = new TubeExpressStreamWriter(tube, destinationStream, true, plaintextTubeChecksum, platformChecksum, null, leaveDestinationStreamOpen);
            
            this.InnerTube = tube;
        }

        /// <summary>
        /// Path to path. destinationPath also serves as the filename, and both streams are closed
        /// with the chain.
        /// </summary>
        public ChannelExpressCompress(string sourcePath, string destinationPath, int threadCount, Compression.CompressionAlgorithm compression, 
            EncryptionKey encKey = null, Telemetry telemetry = null)
            : this(new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, DataTransferConstants.DedupBufferSize, FileOptions.SequentialScan),
                  new FileStream(destinationPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.WriteThrough),
                  threadCount, destinationPath, compression, encKey, telemetry)
        {
        }

        public ChannelExpressCompress(Stream sourceStream, string destinationPath, int threadCount, Compression.CompressionAlgorithm compression, 
            EncryptionKey encKey = null, Telemetry telemetry = null, bool leaveOpen = false)
            : this(sourceStream, new FileStream(destinationPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.WriteThrough),
                  threadCount, destinationPath, compression, encKey, telemetry, leaveSourceStreamOpen: leaveOpen, leaveDestinationStreamOpen: false)
        {
        }

        public ChannelExpressCompress(string sourcePath, Stream destinationStream, int threadCount, string filename, Compression.CompressionAlgorithm compression, 
            EncryptionKey encKey = null, Telemetry telemetry = null, bool leaveOpen = false)
            : this(new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, DataTransferConstants.DedupBufferSize, FileOptions.SequentialScan),
                destinationStream, threadCount, filename, compression, encKey, telemetry,
                leaveSourceStreamOpen: false, leaveDestinationStreamOpen: leaveOpen)
        {
        }

        /// <summary>
        /// Hash of the source bytes as read, before compression.
        /// </summary>
        public byte[] PlaintextHash => plaintextTubeChecksum.Hash;

        /// <summary>
        /// Blocks flow through InnerTube; this outer connector does nothing per block.
        /// </summary>
        protected override void ProcessBlock(BlockSource block)
        {
        }
    }
}
