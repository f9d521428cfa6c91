/*
 * One transfer block: its order number, its byte offset, and its bytes.
 */
namespace Lannoto.Contracts.OffsiteServer.Data.BlockTransfer
{
  public class DataBlock
  {
    public int Sequence { get; set; }

    public long Offset { get; set; }

    public byte[] Data { get; set; }
  }
}
