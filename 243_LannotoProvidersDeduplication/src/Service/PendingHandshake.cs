/*
 * Holds the two handshake result flags next to an AutoResetEvent that a waiting thread can block
 * on.
 */
using System.Threading;

namespace Lannoto.Providers.Deduplication.Service
{
    public class PendingHandshake
    {
        public bool Success { get; set; }
        public bool InsufficientMemory { get; set; }
        public AutoResetEvent AutoResetEvent { get; set; }
    }
}
