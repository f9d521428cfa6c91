using Lannoto.Common.Core.Collections;
namespace Lannoto.Providers.Deduplication.DataTransfer
{
  using System.IO;
  using System.IO.Compression;
  using Lannoto.Base;
  using Lannoto.Base.Collections;
  using Lannoto.Base.Utilities;
  using Lannoto.Contracts.Data.DataTransfer.Dedup;
  using Lannoto.Contracts.Deduplication;
  using Lannoto.Base.Streams;
  using Lannoto.Common.Compression.QuickLz;
  using Lannoto.Common.DataTransfer.Core;

  internal class TubeCompress : TubeConnector
  {
    private readonly CompressionAlgorithm algorithm;
    private readonly Pool<MemoryStream> memStreamPool;

    public TubeCompress(Tube innerTube,
      CompressionAlgorithm compressionAlgorithm,
      int dedupMaxBlockSize = 1 * Constants.Megabyte,
      int degreeOfParallelism = 1)
      : base(innerTube)
    {
      this.algorithm = compressionAlgorithm;
      // Each pooled buffer starts at twice the maximum block size, leaving room for output larger
      // than the input; buffers are reset before reuse.
      this.memStreamPool = new Pool<MemoryStream>(() => new MemoryStream(dedupMaxBlockSize * 2), ms =>
      {
        ms.Position = 0;
        ms.SetLength(0);
      }, degreeOfParallelism);
    }

    /// <summary>
    /// Compresses the payload of a block that needs treatment with the chosen algorithm, replacing
    /// it; blank and end-of-stream blocks pass unchanged.
    /// </summary>
    protected override void ProcessBlock(BlockInfo block)
    {
      if (block == null || !block.NeedsTreatment)
      {
        return;
      }

      switch (this.algorithm)
      {
        case CompressionAlgorithm.QuickLZ:
          block.Payload = QuickLz.Compress(block.Payload, 1);
          break;
        case CompressionAlgorithm.SharpZipLib:
          MemoryStream ms = this.memStreamPool.ObtainItem();
          try
          {
            using (var zoutput = new CompressStream(ms, CompressStream.CompMode.Compress, true))
            {
              zoutput.Write(block.Payload, 0, block.Payload.Length);
            }
            // Only the written bytes are copied, since GetBuffer can be longer than the data.
            block.Payload = new byte[ms.Position];
            System.Buffer.BlockCopy(ms.GetBuffer(), 0, block.Payload, 0, (int)ms.Position);
          }
          finally
          {
            this.memStreamPool.ReleaseItem(ms);
          }
          break;
        case CompressionAlgorithm.None:
          // Stored uncompressed in a QuickLZ frame (the config files of a secondary copy are only
          // encrypted): the readers of these containers, 243's and 158's, take QuickLZ frames only.
          block.Payload = QuickLz.Store(block.Payload);
          break;
        default:
          throw new System.NotSupportedException("Unsupported compression algorithm: " + this.algorithm);
      }
    }
  }
}
