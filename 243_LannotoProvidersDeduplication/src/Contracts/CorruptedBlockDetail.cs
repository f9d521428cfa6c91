/*
 * Pairs a shared block with the exception found for it, and holds a mapping database's destination
 * path together with a partial flag.
 */
namespace Lannoto.Providers.Deduplication.Contracts {
    using System;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;

    public class CorruptedBlockDetail {
        public BlockShared Block;
        public Exception Error;
    }

    public class MappingType {
        public string DestinationPath;
        public bool IsPartial;
    }
}
