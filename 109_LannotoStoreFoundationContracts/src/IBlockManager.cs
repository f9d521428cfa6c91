/*
 * Contract for block handling organised around PPFs named by integer id: some members take a PPF
 * id, others a BlockInfo or BlockShared, and two hand out leased deleters and loaders. Two boolean
 * properties let callers test capabilities before use.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Operations.Maintenance;

namespace Lannoto.Store.Foundation.Contracts
{
    /// <summary>
    /// Writes, reads, checks and removes the blocks of a realm's PPFs.
    /// </summary>
    public interface IBlockManager
    {
        bool CanAddBlockInParallel { get; }

        bool SanityAndParanoidChecksSupported { get; }

        /// <summary>
        /// Takes a PPF id that restricts the choice and returns the id of the PPF picked.
        /// </summary>
        int SelectPPF(int restrictedPPFId);

        void OpenPPF(int ppfId);

        void WriteBlock(BlockInfo block);

        void PopulateBlock(BlockInfo block, CancellationToken cancellationToken);

        bool TryConsolidateBlock(BlockInfo block);

        void VerifyBlockData(CheckBlockHeaderAndPayloadContext context, BlockShared block, DataVerificationMode verificationMode);

        PPFInfo GetPPFInfo(int ppfId);

        void CloseAndTruncatePPF(int ppfId);

        void CloseReadOnlyPPFs();

        IDisposable CreateOptimizationContext();

        long OptimizePPF(int ppfId, bool flushAndTruncateBeforeOptimize);

        void HandleCheckpoint(bool endOfBackup);

        /// <summary>
        /// Returns a count and hands back the corrupted blocks through the out list; both callbacks
        /// are optional and default to null.
        /// </summary>
        int PerformSanityAndParanoidChecks(IEnumerable<BlockShared> blocksToTest,
            out List<BlockBlack> corruptedBlocks,
            CancellationToken cancellationToken,
            Action<BlockShared> onSanityCheckCompleted = null,
            Action<BlockShared, Exception> onCorruptionDetected = null);

        RemoveBlockResult RemoveBlock(BlockShared block);

        RemoveBlocksResult RemoveBlocks(IEnumerable<BlockShared> blocks);

        /// <summary>
        /// Both lease methods tie the worker they hand out to the caller's abortable session
        /// context.
        /// </summary>
        ILease<IBlockDeleter> GetBlockDeleter(int ppfId, IAbortableSessionContext abortableSessionContext, IMaintenanceOperationSummary operationSummary);

        ILease<IBlockLoader> GetBlockLoader(IAbortableSessionContext abortableSessionContext, int capacityInBlocks);
    }
}
