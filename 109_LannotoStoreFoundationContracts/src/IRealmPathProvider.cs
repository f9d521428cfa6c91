/*
 * Declares a realm's folder locations as string properties. It also resolves a FileMetadata to its
 * file path, lock-file path and containing directory.
 */
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Contracts
{
    public interface IRealmPathProvider
    {
        string RealmPath { get; }
        string MetadataPath { get; }
        string EntityPath { get; }
        string DataFolder { get; }
        string GetFilePath(FileMetadata fileInfo);
        string GetLockFilePath(FileMetadata fileInfo);
        string GetFileDirectory(FileMetadata fileInfo);
    }
}
