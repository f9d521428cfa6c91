using Lannoto.Common.DataTransfer.Core;
namespace Lannoto.Providers.Deduplication.DataTransfer
{
  using System.Diagnostics.CodeAnalysis;
  using Lannoto.Contracts.Data.DataTransfer.Dedup;
  using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
  using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
  using Lannoto.Contracts.Deduplication;
  using Lannoto.Contracts.Interfaces.Logging;
  using Lannoto.Providers.Deduplication.Stores.Contexts;
  using Lannoto.Providers.Deduplication.Utils;

  /// <summary>
  /// Restores an express stream: reads framed blocks, hashes them as stored, decrypts and
  /// decompresses in parallel, restores order, hashes the plain data and writes it out.
  /// </summary>
  internal class ChannelExpressDecompress : TubeConnector
  {
    private readonly TubeExpressChecksum plaintextTubeChecksum;

    /// <summary>
    /// Full express-transfer decompression pipeline
    /// </summary>
    /// <param name="sourceStream">Source stream</param>
    /// <param name="destinationStream">Destination stream</param>
    /// <param name="threadCount">Thread Count</param>
    /// <param name="logger">Logger</param>
    /// <param name="filename">Source file name</param>
    /// <param name="compression">Compression algorithm used by the compressor.</param>
    /// <param name="encKey">Encryption key used by the Encryptor.</param>
    /// <param name="telemetry">A telemetry object for tracking andling statistics.</param>
    /// <param name="leaveSourceStreamOpen">True if the source stream should be left open after the pipeline is disposed.</param>
    /// <param name="leaveDestinationStreamOpen">True if the destination stream should be left open after the pipeline is disposed.</param>
    public ChannelExpressDecompress(
      System.IO.Stream sourceStream,
      System.IO.Stream destinationStream,
      int threadCount,
      ILogProvider logger,
      string filename,
      CompressionAlgorithm compression,
      EncryptionKey encKey = null,
      Telemetry telemetry = null,
      bool leaveSourceStreamOpen = false,
      bool leaveDestinationStreamOpen = false)
      : base(null)
    {
      // The reader keeps the footer hashes, which the writer later compares against both checksum
      // tubes.
      var reader = new TubeExpressStreamReader(sourceStream, filename, telemetry, logger, leaveSourceStreamOpen);

      // computes checksum for treated blocks.
      var treatedTubeReader = new TubeExpressChecksum(reader);

      // block out of the streamreader tube are in order, rarely require reorder
      var bridge2Decrypt = new BridgeReadAhead(treatedTubeReader, threadCount);

      // Decryption section
      TubeConnector tubeDecrypt = null;

      // One restore context is shared by the decrypt and decompress stages.
      var restoreContext = new RestoreContext(limitErrors: -1, corruptionWarningFunc: null);

      // Decryption is an optional step.
      if (encKey != null)
      {
        tubeDecrypt = new TubeDecrypt(null, encKey, restoreContext, false);
      }

      // When no key is given tubeDecrypt is null, so decompression runs straight on the stored
      // payload.
      var tubeDecompress = new TubeDecompress(tubeDecrypt, Utils.AlgorithmMapping.ToCommon(compression), restoreContext, false, false);
      // Parallel workers can finish out of order; this bridge hands blocks on by source offset, so
      // the plaintext hash and the output follow stream order.
      var bridgeHeap = new BridgeHeapOrdered(tubeDecompress, threadCount);
      var decompressParallelExecutionTube = new TubeParallel(bridge2Decrypt, bridgeHeap, threadCount);

      // computes checksum for plaintext blocks.
      this.plaintextTubeChecksum = new TubeExpressChecksum(decompressParallelExecutionTube);

      // The plaintext checksum must sit after the ordering bridge, since MD5 depends on block
      // order.
      Tube tubeLast = this.plaintextTubeChecksum;

      // Create express writer.
      tubeLast = new TubeExpressStreamWriter(tubeLast, destinationStream, false, this.plaintextTubeChecksum, treatedTubeReader, reader, leaveDestinationStreamOpen);
      this.InnerTube = tubeLast;
    }

    /// <summary>
    /// Null until the end-of-stream block has passed through the plaintext checksum tube.
    /// </summary>
    public byte[] PlaintextHash => this.plaintextTubeChecksum.Hash;

    protected override void ProcessBlock(BlockInfo block)
    {
    }
  }
}
