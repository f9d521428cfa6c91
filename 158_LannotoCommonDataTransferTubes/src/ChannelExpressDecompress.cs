/*
 * Builds the reverse chain. Express data is read and its treated bytes are hashed on a read-ahead
 * thread. threadCount parallel workers decrypt the blocks when a key is given and decompress them.
 * The blocks are then reordered by offset, hashed as plaintext and written out. The writer gets
 * the plaintext checksum, the treated checksum and the reader tube.
 */
using System.IO;
using Lannoto.Common.Core;
using Lannoto.Common.Encryption;

namespace Lannoto.Common.DataTransfer.Tubes
{
    class ChannelExpressDecompress : TubeConnector
    {
        private readonly TubeExpressChecksum plaintextTubeChecksum;

        public ChannelExpressDecompress(Stream sourceStream, Stream destinationStream, int threadCount, string filename,
            Compression.CompressionAlgorithm compression, EncryptionKey encKey = null, Telemetry telemetry = null,
            bool leaveSourceStreamOpen = false, bool leaveDestinationStreamOpen = false)
            : base(null)
        {
            // The chain always decompresses QuickLZ, whichever algorithm the caller names.
            var tube1 = new TubeExpressStreamReader(sourceStream, filename: filename, telemetry: telemetry, leaveOpen: leaveSourceStreamOpen);
            var tube1a = tube1 as TubeExpressStreamReader;
            var tube2 = new TubeExpressChecksum(tube1);
            var tube3 = new BridgeReadAhead(tube2, threadCount);

            TubeConnector tube5 = null;
            // A limitErrors of -1 turns off RestoreContext's limit, so corrupt blocks are counted
            // but never abort the restore through that check; no warning callback is set.
            var restoreContext = new RestoreContext(limitErrors: -1, corruptionWarningFunc: null);

            if (encKey != null)
                tube5 = new TubeDecrypt(null, encKey, restoreContext, false);
            // Wraps the decryptor when there is one, so decryption comes before decompression in
            // the per-block chain.
            tube5 = new TubeDecompressQuickLZ(tube5, restoreContext, false, false);

            var tube6 = new BridgeHeapOrdered(tube5, threadCount);
            var tube7 = new TubeParallel(tube3, tube6, threadCount);
            plaintextTubeChecksum = new TubeExpressChecksum(tube7);
            var tube9 = plaintextTubeChecksum;
            var tube10 = new TubeExpressStreamWriter(tube9, destinationStream, false, plaintextTubeChecksum, tube2, tube1a, leaveDestinationStreamOpen);
            InnerTube = tube10;
        }

        public byte[] PlaintextHash => plaintextTubeChecksum.Hash;

        protected override void ProcessBlock(BlockSource block)
        {
        }
    }
}
