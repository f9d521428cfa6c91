/*
 * Rebuilds the free-space database of one RDF from every block that a LinkMaster reports, writes
 * it to a new file at a temporary path, and returns its metadata computed with the configured
 * minimum hole size. Because the file is opened with FileMode.CreateNew, the temporary path must
 * not already exist.
 */
using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Providers.Common;

namespace Lannoto.Store.Foundation.Providers
{
    public class RebuildFreeSpace
    {
        readonly IConfigurationProvider configProvider;

        public RebuildFreeSpace(IConfigurationProvider configurationProvider)
        {
            configProvider = configurationProvider;
        }

        public FreeSpaceMetaData RebuildFreeSpaceDatabase(int rdfId, string tempFreeSpacePath, LinkMaster linkMaster)
        {
            Tracer.Info($"Starting Rebuild of RDF with id {rdfId}", this);
            var blocks = linkMaster.GetAllBlocks();
            using (var freeSpaceDb = new FreeSpaceDatabase(tempFreeSpacePath) {CreateEmptyFreeSpaceDatabase = true})
            {
                freeSpaceDb.Open(FileMode.CreateNew);
                freeSpaceDb.ConstructFreeSpaceWithGivenBlocks(blocks);
                var metadata = freeSpaceDb.GetMetadata(rdfId, configProvider.FreeSpaceMinHoleSize);
                // Released before returning; the using block still disposes the database if any
                // earlier step throws.
                freeSpaceDb.Release();
                return metadata;
            }
        }
    }
}
