/*
 * Returns every file that is not an entity version as deletable, lets the supplied strategy pick
 * which entity version files to delete, and sorts the joined result by category. The order is
 * entity versions first, then restore chain metadata, ownership info, backup volume catalog, and
 * all other categories last.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Providers.Common.FileCleanup
{
    internal class EntityMetadataCleanupStrategy : IFileCleanupStrategy
    {
        private readonly IFileCleanupStrategy _customFileCleanupStrategy;
        public EntityMetadataCleanupStrategy(IFileCleanupStrategy customFileCleanupStrategy)
        {
            _customFileCleanupStrategy = customFileCleanupStrategy;
        }

        public IEnumerable<FileMetadata> GetFilesToDelete(IEnumerable<FileMetadata> files)
        {
            return
                files
                    .GroupBy(f => f.Category == FileCategory.EntityVersion)
                    .SelectMany(g =>
                    {
                        if (!g.Key)
                        {
                            // Non-entity-version files pass through whole, with no filtering.
                            return g;
                        }
                        else
                        {
                            return _customFileCleanupStrategy
                                .GetFilesToDelete(g);
                        }
                    })
                    .OrderBy(fileType =>
                    {
                        switch (fileType.Category)
                        {
                            case FileCategory.EntityVersion:
                                return 0;
                            case FileCategory.RestoreChainMetadata:
                                return 1;
                            case FileCategory.OwnershipInfo:
                                return 2;
                            case FileCategory.BackupVolumeCatalog:
                                return 3;
                            default:
                                // Any category not listed above sorts after the four named ones.
                                return 100;
                        }
                    });
        }
    }
}
