using System;

namespace Lannoto.Store.Foundation.Contracts.FileDetails
{
    /// <summary>
    /// A file on its way to or from the backup location: what it is, where its local copy lies
    /// and the checksum the backup location reported for it.
    /// </summary>
    public class FileSite
    {
        public FileMetadata FileInfo;

        public string TemporaryFileLocationPath;

        public FileState FileState;

        public byte[] BackupLocationFileChecksum;

        public ArraySegment<byte> FileExtraMetadata;

        public FileSite()
        {
        }

        public FileSite(FileMetadata fileInfo)
        {
            FileInfo = fileInfo;
        }

        public FileSite Clone()
        {
            return (FileSite)MemberwiseClone();
        }

        public override string ToString()
        {
            return $"{FileInfo} at {TemporaryFileLocationPath}";
        }
    }
}
