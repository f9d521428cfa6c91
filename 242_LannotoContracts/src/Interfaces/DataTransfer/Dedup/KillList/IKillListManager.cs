using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList
{
    /// <summary>
    /// Kill list entries are ordered by sequence number. Each VM records the number up to which it
    /// has processed entries.
    /// </summary>
    public interface IKillListManager
    {
        /// <summary>
        /// True when the kill list has grown past its size limit.
        /// </summary>
        bool KillListSizeExceeded();

        /// <summary>
        /// This returns the sequence numbers recorded for a VM within a cluster.
        /// </summary>
        SequenceNoDetails GetSequenceNumbers(string clusterId, string vmId);

        /// <summary>
        /// Adds collection of blocks to kill list and returns the sequence number of new entries
        /// </summary>
        /// <param name="coll">Colleciton to add to kill list</param>
        /// <returns>The sequence number of added items</returns>
        long AddToKillList(IEnumerable<KillBlock> coll);

        /// <summary>
        /// This returns blocks in the sequence range from startSeqNo to maxSeqNo, batched by
        /// batchDetails.
        /// </summary>
        KillBlockCollection GetBlocks(long startSeqNo, long maxSeqNo, KillBlockBatchDetails batchDetails);

        void RemoveBlock(KillBlock block);

        void RemoveBlocks(IEnumerable<KillBlock> blocks);

        /// <summary>
        /// Deletes blocks on kill list and moves them to start/end of all killlist blocks. Kill list is returned row starting from seqNo.
        /// </summary>
        /// <param name="batchDetails"></param>
        /// <param name="seqNo"></param>
        /// <returns></returns>
        long DeleteAndMoveKillBlocks();

        KillBlockCollection GetBlocksToKillForRdf(int rdfId, KillBlockBatchDetails batchDetails);

        /// <summary>
        /// This records how far the VM has read, so it is not sent entries again.
        /// </summary>
        void UpdateVmSequenceNumber(string clusterId, string vmId, long seqNo);

        /// <summary>
        /// This drops the VM's record, for example when the VM stops being backed up.
        /// </summary>
        void RemoveVmSequenceNumber(string clusterId, string vmId);

        /// <summary>
        /// Returns the cluster id and VM id of each VM active within the given time span.
        /// </summary>
        IList<LannotoTuple<string, string>> GetActiveVms(TimeSpan activeSince);

        /// <summary>
        /// Persists the in memory kill list data to a database on disk
        /// </summary>
        void SaveKillListData();
    }
}
