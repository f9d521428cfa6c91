/*
 * Keeps the newest N files in each group of equal category and payload and returns the older ones
 * for deletion.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Providers.Common.FileCleanup
{
    public class KeepLastNFileCleanupStrategy : IFileCleanupStrategy
    {
        private readonly int _versionsToKeep;

        public KeepLastNFileCleanupStrategy(int versionsToKeep)
        {
            _versionsToKeep = versionsToKeep;
        }

        public IEnumerable<FileMetadata> GetFilesToDelete(IEnumerable<FileMetadata> files)
        {
            return
                files
                    .GroupBy(f => (category: f.Category, payload: f.Payload))
                    .SelectMany(g => g.OrderByDescending(m => m.Timestamp.Value).Skip(_versionsToKeep))
                    ;
        }
    }
}
