/*
 * Maps a FileMetadata to the file name used for it.
 */
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Providers
{
    public interface IFilenameProvider
    {
        string GetFileName(FileMetadata fileInfo);
    }
}
