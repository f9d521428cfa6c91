/*
 * Mutable holder for a single ManuallyClosed flag, false until set.
 */
namespace Lannoto.Providers.Deduplication.Service
{
    public class SocketCloseState
    {
        public bool ManuallyClosed { get; set; }
    }
}
