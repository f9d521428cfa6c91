using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Contracts
{
    /// <summary>
    /// Maps PPF ids and metadata to paths on the backup location; metadata is kept in numbered
    /// copies.
    /// </summary>
    public interface IFolderPPFPathProvider
    {
        /// <summary>
        ///     Returns the path of a PPF on the backup location
        /// </summary>
        string GetPagedPayloadFilePath(int ppfId);

        /// <summary>
        ///     Returns the path of a PPF header on the backup location
        /// </summary>
        string GetPagedPayloadFileHeaderPath(FileMetadata fileMetadata);

        /// <summary>
        ///     Returns the path of the copy # of the metadata of a given PPF
        /// </summary>
        string GetPagedPayloadFileMetadataPath(FileMetadata fileMetadata, int copyNumber);
    }
}
