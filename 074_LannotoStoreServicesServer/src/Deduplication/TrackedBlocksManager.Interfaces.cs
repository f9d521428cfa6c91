/*
 * Declares the contracts for deduplication block tracking: a handler that tracks, looks up and
 * untracks blocks, a public manager that extends it with persistence and maintenance, and an
 * internal data structure with matching operations. Loading on both levels takes an expected
 * checksum.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Services.Server.Deduplication
{
    /// <summary>
    /// Internal contract whose persistence methods take an explicit path, unlike the manager's
    /// parameterless save.
    /// </summary>
    interface ITrackedBlocksDataStructure
    {
        byte[]               SaveToDisk(string path);
        void                 LoadFromDisk(string path, byte[] expectedChecksum);
        BlockDedup           LookupBlock(byte[] hash);
        void                 TrackBlock(TrackBlockInfo blockDedup);
        void                 Reset();
        void                 Prune();
        long                 UntrackBlocksByFreeIntervals (int ppfId, List<UInt32ClosedInterval> intervals);
        void                 UntrackBlocks(IEnumerable<TrackBlockInfo> blocks);
    }
    
    public interface ITrackedBlocksManager : ITrackingHandler
    {
        void           UpdateLastAccessed();
        (bool RebuildRequired,byte[] newChecksum) LoadTrackedBlocks(byte[] expectedChecksum, bool rebuildTrackedBlocks);
        bool           IsSavePending();
        byte[]         SaveToDisk();
        void           Reset();
        void           Prune();
    }
    public interface ITrackingHandler
    {
        /// <summary>
        /// Both tracking methods default rebuilding to false, so ordinary callers can omit it.
        /// </summary>
        void TrackBlocks(IEnumerable<TrackBlockInfo> blocks, bool rebuilding = false);
        void TrackBlock(TrackBlockInfo block, bool rebuilding = false);
        BlockDedup LookupBlock(byte[] hash);
        void UntrackBlocks(IEnumerable<TrackBlockInfo> blocks);
        long UnTrackBlocksByFreeIntervals(int ppfId, List<UInt32ClosedInterval> intervals);
        /// <summary>
        /// The returned manager is itself an ITrackingHandler, so a handler exposes persistence
        /// through it.
        /// </summary>
        ITrackedBlocksManager GetManager();
    }
}
