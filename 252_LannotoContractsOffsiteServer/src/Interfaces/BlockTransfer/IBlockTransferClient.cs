/*
 * Client side of block transfer. Initialize must set up the thread count and connection details
 * before blocks move, and Initialized reports whether that has happened. Uploads and downloads go
 * one block per call, report progress through a callback, and hand the service response, a long
 * value and the progress callback to a completion action. CloseAndDispose ends the client.
 */
using Lannoto.Contracts.OffsiteServer.Data.BlockTransfer;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;
using System;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.BlockTransfer
{
  public interface IBlockTransferClient
  {
    bool Initialized { get; }
    void Initialize(int simultaneousThreads, BlockTransferConnectionDetails connectionDetails);
    void UploadNextBlock(string sessionId, string fileId, int sequence,
      long offset, byte[] data, BlockTransferOptions options, long totalLength,
      Action<BlockTransferProgress> updateProgress,
      Action<BlockUploadResponse, long, Action<BlockTransferProgress>> uploadedAction);
    void DownloadNextBlock(string sessionId, string fileId, BlockTransferOptions options,
      long totalLength, Action<BlockTransferProgress> updateProgress,
      Action<BlockDownloadResponse, long, Action<BlockTransferProgress>> downloadedAction);
    void CloseAndDispose();
  }
}
