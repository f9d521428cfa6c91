/*
 * Wraps a list of kill blocks with a NextStartIndex position. Count returns 0 and BlocksAvailable
 * returns false when the list is null or empty.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using System.Collections.Generic;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations {
    public class KillBlockCollection {
        public IList<KillBlock> KillBlocks;

        public long NextStartIndex;

        public int Count => KillBlocks?.Count ?? 0;

        public bool BlocksAvailable => KillBlocks != null && KillBlocks.Count > 0;
    }
}
