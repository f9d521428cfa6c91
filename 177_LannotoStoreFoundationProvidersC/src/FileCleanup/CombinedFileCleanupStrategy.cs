/*
 * Runs strategies one after another. Each strategy's result becomes the input of the next, and the
 * last result is returned.
 */
using System.Collections.Generic;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Providers.Common.FileCleanup
{
    public class CombinedFileCleanupStrategy : IFileCleanupStrategy
    {
        private readonly IList<IFileCleanupStrategy> _strategies;

        public CombinedFileCleanupStrategy(params IFileCleanupStrategy[] strategies)
        {
            // The params array is kept as it is. With no strategies, GetFilesToDelete returns its
            // input unchanged.
            _strategies = strategies;
        }

        public IEnumerable<FileMetadata> GetFilesToDelete(IEnumerable<FileMetadata> files)
        {
            foreach (var strategy in _strategies)
            {
                // Order matters, because a later strategy only ever sees what the earlier ones
                // returned.
                files = strategy.GetFilesToDelete(files);
            }
            return files;
        }
    }
}
