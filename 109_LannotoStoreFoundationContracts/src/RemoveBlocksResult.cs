/*
 * Records block removals: one result per block with its generation, a success flag and the bytes
 * freed, plus a wrapper over the list of those results.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Error;

namespace Lannoto.Store.Foundation.Contracts
{
    public class RemoveBlockResult
    {
        public readonly BlockShared Block;
        public readonly int BlockGen;
        public readonly bool Success;
        public readonly int SpaceFreedBytes;

        public RemoveBlockResult(BlockShared block, int blockGen, bool success, int spaceFreedBytes)
        {
            Block = block;
            BlockGen = blockGen;
            Success = success;
            SpaceFreedBytes = spaceFreedBytes;
        }
    }

    public class RemoveBlocksResult
    {
        public readonly List<RemoveBlockResult> Results;

        public RemoveBlocksResult(List<RemoveBlockResult> results)
        {
            // A null list throws at construction; the list is kept by reference, so its contents
            // can still change afterwards.
            Results = results ?? throw new ArgumentNullException(nameof(results));
        }
    }
}
