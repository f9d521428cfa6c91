/*
 * Retry settings for block transfers, with a default of 3 retries and a wait value of 5000.
 */
namespace Lannoto.Contracts.OffsiteServer.Data.BlockTransfer
{
  public class BlockTransferOptions
  {
    public int BlockRetryCount { get; set; }

    public int BlockRetryWait { get; set; }

    public BlockTransferOptions()
    {
      BlockRetryCount = 3;
      BlockRetryWait = 5000;
    }
  }
}
