/*
 * Block transfer contract for a restore target. DownloadMappingToDatabase takes a path and returns
 * a string, filling a long-to-long size map for non-bank source files. Blocks are asked for by
 * source file id and offset and arrive through the BlockReceived event. Abort and End finish the
 * transfer, and the provider is disposable.
 */
#region

using System;
using System.Collections.Generic;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Essential.Contracts.Progress;

#endregion

namespace Lannoto.Store.Operation.Contracts.Restore
{
    public interface ISecondaryTargetRestoreProvider : IDisposable
    {
        string DownloadMappingToDatabase(string path,
                                         bool processBlankBlocks,
                                         out Dictionary<long, long> nonBankSourceFileSizes);

        void RequestBlock(int sourceFileId, long sourceFileOffset);
        event EventHandler<BlockTransferRestore> BlockReceived;
        event EventHandler<SecondaryRestoreProgress> Progress;
        void ServerProgress(SecondaryRestoreProgress progress);
        void Abort();
        void End();
    }
}
