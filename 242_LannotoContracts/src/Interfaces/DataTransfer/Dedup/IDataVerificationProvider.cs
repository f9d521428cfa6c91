using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
/// <summary>
/// This checks deduplicated blocks against RDFs and maintains the blacklist of bad blocks for each
/// realm folder.
/// </summary>
public interface IDataVerificationProvider
{
    /// <summary>
    /// This event reports progress while AnalyzeRdfBlocks runs.
    /// </summary>
    event EventHandler<DataVerificationEventArgs> ProgressEvent;

    /// <summary>
    /// Analyzes a Custdb entirely and for every entry tries to locate its existence in RDFs. If found, the id and offset is validated, otherwise the block is treated as non-existent.
    /// The method is resumable, but it is strongly advised to load the last read custdb block number found in the resumeInfo output parameter.
    /// </summary>
    /// <param name="parameters"></param>
    /// <param name="cancel"></param>
    /// <param name="resumeInfo"></param>
    /// <returns></returns>
    int AnalyzeRdfBlocks(AnalyzeRdfParameters parameters, IControlEvents controlEvents, out DataVerificationResume resumeInfo);

    /// <summary>
    /// Untracks the blocks from the hashdb causing backup agents to re-upload blocks. DOES NOTHING IF NOT IN the Untracked state.
    /// </summary>
    /// <param name="blackListBlocks"></param>
    /// <param name="rdfCompromisedFilePath"></param>
    void UntrackBlocks(IList<BlockBlack> blackListBlocks, AffectedEntity vmDetails, string realmFolder);

    /// <summary>
    /// Gets a list of the blacklisted blocks.
    /// </summary>
    /// <returns>A non-null, enumerable list of blacklisted blocks (empty if absent).</returns>
    IList<BlockBlack> GetBlacklist(string realmFolder);

    /// <summary>
    /// Gets a list of verified vms that need to be checked that their vm still exists (some may be deleted)
    /// </summary>
    /// <returns></returns>
    IList<AffectedEntity> GetAffectedVms(string realmFolder);

    /// <summary>
    /// Updates the blacklist file with the provided list of blocks (does not append and as such must contain full length blacklist). To be used by central management API ONLY.
    /// </summary>
    /// <param name="blocks"></param>
    void UpdateBlacklist(IEnumerable<BlockBlack> blocks, string realmFolder);

    /// <summary>
    /// This returns the number of blacklisted blocks in the given realm folder.
    /// </summary>
    int GetBlackBlockCount(string realmFolder);

    /// <summary>
    /// Should be used with EntityIdentifier.All to remove non-valid entries
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="validTime"></param>
    void RemoveNonValidAffectedVMEntries(Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.EntityIdentifier entity, DateTime keepUntil, string realmFolder);

    /// <summary>
    /// Frees up the in memory data structures, should be used with caution
    /// </summary>
    void Reset();

    /// <summary>
    /// This checksum covers the blacklist contents, so it must be updated whenever the blacklist
    /// changes.
    /// </summary>
    byte[] BlacklistChecksum { get; set; }
}
