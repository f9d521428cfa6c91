/*
 * Implements the deduplication service as a no-op. A rebuild is never required and block lookups
 * find nothing. Tracking, untracking, saving and session calls only trace or do nothing.
 */
using System;
using System.Collections.Generic;

using Lannoto.Common.Tracing;

using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Services.Client
{
    public class NoDedupService : IDeduplicationService
    {
        public RebuildState CheckRealmRebuildStatus(bool isPrimaryRealm)
        {
            Tracer.Verbose("Not required", this);
            return RebuildState.NotRequired;
        }

        /// <summary>
        /// Null means no deduplicated match exists for the checksum, whatever its value.
        /// </summary>
        public BlockDedup LookupBlock(byte[] plaintextChecksum)
        {
            return null;
        }

        public void SaveData()
        {
            Tracer.Verbose("No need to save", this);
        }

        public void StartSession(Guid sessionId, Guid systemId)
        {
            Tracer.Info("No deduplication!", this);
        }

        public void StopSession()
        {
        }

        /// <summary>
        /// Tracking calls, including those made during a rebuild, keep no state, so later lookups
        /// still return null.
        /// </summary>
        public void TrackBlock(TrackBlockInfo block, bool rebuilding = false)
        {
        }

        public void TrackBlocks(IEnumerable<TrackBlockInfo> blocks, bool rebuilding = false)
        {
        }

        public void UntrackBlocks(IEnumerable<TrackBlockInfo> blocks)
        {
            Tracer.Verbose("No need to untrack", this);
        }

        public void UntrackBlocksByFreeSpace(int systemAllowedMaxFreeSpacePercent, IEnumerable<UInt32ClosedInterval> containersIds)
        {
            Tracer.Verbose("No need to untrack", this);
        }

        public void RebuildCompleted(bool cancelled)
        {
            Tracer.Verbose("Rebuild complete (ignored)", this);
        }
    }
}
