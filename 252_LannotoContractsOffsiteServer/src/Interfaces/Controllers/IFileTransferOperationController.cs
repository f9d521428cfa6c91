/*
 * Server-side file transfer steps. A Start call opens an upload or download, per-block calls move
 * data keyed by a file id, and an End call closes the transfer with an error flag. Upload also
 * passes a checksum at both the start and the end.
 */
using Lannoto.Contracts.OffsiteServer.Data.BlockTransfer;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Controllers
{
  public interface IFileTransferOperationController
  {
    StartFileUploadResponse StartFileUpload(string fileName, string sourceFileChecksum,
      long blockCount, long sourceFileSize, bool verifyChecksums);

    StartFileDownloadResponse StartFileDownload(string fileName);

    BlockDownloadResponse DownloadNextBlock(string fileId);
    BlockTransferResult UploadNextBlock(string fileId, byte[] data, int sequenceNumber, long offset);
    EndFileUploadResponse EndFileUpload(string fileId, bool error, string checkSum);
    EndFileDownloadResponse EndFileDownload(string fileId, bool error);
  }
}
