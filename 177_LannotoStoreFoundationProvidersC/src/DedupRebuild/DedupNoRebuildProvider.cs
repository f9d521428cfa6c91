/*
 * Rebuild provider that does nothing and returns at once, ignoring the cancellation token.
 */
using System.Threading;
using Lannoto.Store.Foundation.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.DedupRebuild
{
    public class DedupNoRebuildProvider : IDedupRebuildProvider
    {
        public void Rebuild(CancellationToken cancellationToken) { }
    }
}
