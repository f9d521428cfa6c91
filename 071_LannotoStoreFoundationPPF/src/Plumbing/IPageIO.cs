/*
 * Extends frame I/O with page-to-frame lookup, freeing pages while reporting freed slack space,
 * and queueing frames for later optimization or normalization.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    interface IPageIO : IFrameIO
    {
        uint GetFrameNumber(uint pageNumber);
        void MarkPagesAsFree(IEnumerable<uint> pagesToFree, long slackSpaceFreed);
        void OptimizePagesLater(ReadOnlySpan<uint> srcFrameNumbers);
        void NormalizePageLater(uint srcFrameNumber, uint writePriorityKey);
    }
}
