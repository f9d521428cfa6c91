/*
 * WCF contract for moving single blocks within a session. An upload sends the bytes with their
 * sequence number and offset, and a download returns the next block for the given file.
 */
using Lannoto.Contracts.OffsiteServer.Data.BlockTransfer;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;
using System.ServiceModel;

namespace Lannoto.Contracts.OffsiteServer.Service.Interfaces
{
  [ServiceContract]
  public interface IBlockTransferService
  {
    [OperationContract]
    BlockDownloadResponse DownloadNextBlock(string sessionId, string fileId);
    [OperationContract]
    BlockTransferResult UploadNextBlock(string sessionId, string fileId, byte[] data, int sequenceNumber, long offset);
  }
}
