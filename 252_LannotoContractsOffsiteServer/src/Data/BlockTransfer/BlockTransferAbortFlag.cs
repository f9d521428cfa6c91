/*
 * A mutable object carrying one Aborting switch that callers set and read.
 */
namespace Lannoto.Contracts.OffsiteServer.Data.BlockTransfer
{

  public class BlockTransferAbortFlag
  {
    public bool Aborting { get; set; }
  }
}
