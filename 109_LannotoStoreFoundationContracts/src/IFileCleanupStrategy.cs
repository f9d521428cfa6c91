/*
 * Selects, from a sequence of file metadata, the files to delete; the selection rule belongs to
 * each implementation.
 */
using System.Collections.Generic;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Contracts
{
    public interface IFileCleanupStrategy
    {
        IEnumerable<FileMetadata> GetFilesToDelete(IEnumerable<FileMetadata> files);
    }
}
