/*
 * Creates a TrackedBlocksManager for one realm from its id, the path provider that locates its
 * files and the dedup options. Each call builds a new instance.
 */
using System;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Services.Server.Deduplication.Factories
{
    internal static class TrackedBlocksManagerFactory
    {
        internal static ITrackedBlocksManager CreateTrackedBlocksManager(Guid realmId, DeduplicationProfilePathProvider pathProvider, IDedupServiceOptions dedupServiceOptions)
        {
            return new TrackedBlocksManager(realmId, pathProvider, dedupServiceOptions);
        }
    }
}
