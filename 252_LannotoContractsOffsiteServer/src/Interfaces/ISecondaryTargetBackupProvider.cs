/*
 * Sends a backup to a secondary target: Start returns a bool, then VM config, mapping data and
 * blocks are transferred. Events report transferred config, block requests and progress, and the
 * session ends or aborts.
 */
using Lannoto.Store.Buses;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Essential.Contracts;
using Lannoto.Store.Operation.Essential.Contracts.Backup;
using System;
using System.IO;

namespace Lannoto.Contracts.OffsiteServer.Interfaces
{
  public interface ISecondaryTargetBackupProvider
  {
    #region Public methods

    bool Start();


    void TransferVmConfig(VmConfigDetails vmConfig);


    event EventHandler<VmConfigDetailsEventArgs> TransferredVmConfigEvent;


    void TransferMappingData(ulong nonBlankBlockCount, Stream sourceStream);


    event EventHandler<BlockTransferBackupEventArgs> BlockRequestEvent;


    void TransferBlock(BlockWithPayload block);


    event EventHandler<SecondaryProgressEventArgs> ProgressEvent;


    void AbortBackup(bool userAbort);


    void End();

    #endregion
  }
}
