using Lannoto.Store.Foundation.Contracts;
using System;
using System.Threading;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    /// <summary>
    /// Defines Azure Store Dedup Rebuild provider
    /// </summary>
    public class AzureDedupRebuildProvider : IDedupRebuildProvider
    {
        /// <summary>
        /// Dedup rebuilds are not supported for Azure stores, so this always throws.
        /// </summary>
        public void Rebuild(CancellationToken cancellationToken) { throw new NotSupportedException(); }

    }
}
