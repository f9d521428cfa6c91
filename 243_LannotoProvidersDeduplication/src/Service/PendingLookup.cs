/*
 * Pairs a block sent for lookup with its processed result and an AutoResetEvent to wait on.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using System.Threading;

namespace Lannoto.Providers.Deduplication.Service
{
    public class PendingLookup
    {
        public BlockDedup OriginalDedupBlock { get; set; }

        public BlockDedup ProcessedDedupBlock { get; set; }

        public AutoResetEvent AutoResetEvent { get; set; }
    }
}
