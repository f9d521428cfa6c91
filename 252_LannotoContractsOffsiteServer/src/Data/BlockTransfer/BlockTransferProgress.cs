/*
 * Progress report for one file transfer: the operation code, the file id, and Current out of
 * Total.
 */
namespace Lannoto.Contracts.OffsiteServer.Data.BlockTransfer
{

  public class BlockTransferProgress
  {
    public string TransferOperationCode { get; set; }

    public string FileId { get; set; }
    public long Current { get; set; }

    public long Total { get; set; }
  }
}
