namespace Lannoto.Providers.Deduplication.DataTransfer
{
  using System.IO;
  using System.IO.Compression;
  using Lannoto.Base;
  using Lannoto.Base.Collections;
  using Lannoto.Base.Utilities;
  using Lannoto.Contracts.Data.DataTransfer.Dedup;
  using Lannoto.Contracts.Deduplication;

  internal class TubeCompress : TubeConnector
  {
    private readonly CompressionAlgorithm algorithm;
    private readonly Pool<MemoryStream> memStreamPool;

    public TubeCompress(Tube innerTube,
      CompressionAlgorithm compressionAlgorithm,
      int dedupMaxBlockSize = 1 * Constants.MB,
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
  }
}
