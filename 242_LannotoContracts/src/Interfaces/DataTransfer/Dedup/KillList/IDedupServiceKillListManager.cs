using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList
{
    /// <summary>
    /// This adds lmdb transaction handling and the RDF cleanup section to the base kill list.
    /// </summary>
    public interface IDedupServiceKillListManager : IKillListManager, IDisposable
    {
        /// <summary>
        /// This resolves kill list file paths.
        /// </summary>
        IKillListPathProvider KillListPathProvider { get; }

        /// <summary>
        /// Performs initialization of the component for the configured profile path/realm
        /// </summary>
        /// <param name="newRealm"></param>
        void Initialise(bool newRealm);

        /// <summary>
        /// Must be called at regular intervals to commit all lmdb transactions
        /// </summary>
        /// <param name="openNewAfterCommit"></param>
        void CommitAllTransactions(bool openNewAfterCommit);

        /// <summary>
        /// Deletes blocks on kill list and moves them to start/end of all killlist blocks. Kill list is returned row starting from seqNo.
        /// </summary>
        /// <param name="batchDetails"></param>
        /// <param name="seqNo"></param>
        /// <returns></returns>
        long DeleteAndMoveKillBlocks(KillBlockBatchDetails batchDetails, long seqNo, out long nextCallStartIndex, out long computedSequenceNo);

        /// <summary>
        /// This returns the removed blocks instead of moving them, and outputs the computed
        /// sequence number.
        /// </summary>
        KillBlockCollection DeleteAndGetKillBlocks(KillBlockBatchDetails batchDetails, long seqNo, out long computedSequenceNo);

        /// <summary>
        /// Adds blocks to RDF cleanup part of the kill list. Other methods do not take into account this part of kill list. It will be processed whenever a particular RDF cleanup is performed
        /// </summary>
        /// <param name="blocks"></param>
        void RdfCleanupAddBlocks(IEnumerable<KillBlock> blocks);

        /// <summary>
        /// Removes a certain blocks from the RDF cleanup part of killlist
        /// </summary>
        /// <param name="blocks"></param>
        void RdfCleanupRemoveBlocks(IEnumerable<KillBlock> blocks);

        /// <summary>
        /// Removes the RDF cleanup part of the killlist that containst the RDF id that's being cleaned up
        /// </summary>
        /// <param name="rdfId"></param>
        void RemoveBlocksForRdf(int rdfId);
    }
}
