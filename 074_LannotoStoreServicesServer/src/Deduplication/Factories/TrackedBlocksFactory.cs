/*
 * Builds the tracked-block store for a realm: each call returns a new
 * ConcurrentDictionaryTrackedBlocks set up with the given options.
 */
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Services.Server.Deduplication.Factories
{
    internal static class TrackedBlocksFactory
    {
        internal static ITrackedBlocksDataStructure CreateTrackedBlocks(IDedupServiceOptions dedupServiceOptions)
        {
            return new ConcurrentDictionaryTrackedBlocks(dedupServiceOptions);
        }
    }
}
