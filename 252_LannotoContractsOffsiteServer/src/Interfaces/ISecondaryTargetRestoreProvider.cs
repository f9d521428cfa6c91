/*
 * Restores from a secondary target: downloads mapping data into a stream and requests blocks by
 * source file id and offset. BlockReceived raises received blocks, progress is relayed, and the
 * provider is disposable.
 */
using Lannoto.Store.Buses;
using Lannoto.Store.Contracts;
using System;
using System.IO;

namespace Lannoto.Contracts.OffsiteServer.Interfaces
{
  public interface ISecondaryTargetRestoreProvider : IDisposable
  {
    #region Public methods

    void DownloadMappingData(Stream stream);


    void RequestBlock(int sourceFileId, long sourceFileOffset);


    event EventHandler<BlockTransferRestore> BlockReceived;


    event EventHandler<SecondaryProgressEventArgs> Progress;


    void ServerProgress(SecondaryProgressEventArgs progress);


    void Abort();


    void End();

    #endregion
  }
}
