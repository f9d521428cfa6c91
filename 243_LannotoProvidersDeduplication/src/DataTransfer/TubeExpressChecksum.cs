/*
 * Keeps a running MD5 over the payloads of the blocks passing through, and publishes the final
 * hash when the end-of-stream null block arrives.
 */
using Lannoto.Common.DataTransfer.Core;
namespace Lannoto.Providers.Deduplication.DataTransfer
{
  using System.Security.Cryptography;
  using Lannoto.Contracts.Deduplication;

  internal class TubeExpressChecksum : TubeConnector
  {
    private readonly MD5 md5;

    public TubeExpressChecksum(Tube innerTube)
      : base(innerTube)
    {
      this.md5 = MD5.Create();
    }

    public byte[] Hash { get; private set; }

    protected override void ProcessBlock(BlockInfo block)
    {
      // Process Blocksource normally.
      if (block != null)
      {
        // Marks every block so that stages which check NeedsTreatment act on it.
        block.NeedsTreatment = true;
        this.md5.TransformBlock(block.Payload, 0, block.Payload.Length, block.Payload, 0);
      }
      else
      {
        // On stream end, finalize the hash.
        this.md5.TransformFinalBlock(new byte[0], 0, 0);
        // Hash stays null until this point.
        this.Hash = this.md5.Hash;
      }
    }
  }
}
