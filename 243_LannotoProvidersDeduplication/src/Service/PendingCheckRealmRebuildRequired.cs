/*
 * Pairs a nullable RebuildState, null until assigned, with an AutoResetEvent that a waiting thread
 * can block on.
 */
using System.Threading;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.Service
{
    public class PendingCheckRealmRebuildRequired
    {
        public RebuildState? RebuildState { get; set; }

        public AutoResetEvent AutoResetEvent { get; set; }
    }
}
