using System.Threading;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    /// <summary>
    /// Timeouts for the PPF metadata reader/writer lock.
    /// </summary>
    internal static class ThreadingConstants
    {
        public const int WaitInfinitely = Timeout.Infinite;
    }
}
