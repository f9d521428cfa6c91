// Stands in for DiscUtils.Ntfs.dll: it recognises an NTFS boot sector, but reads no NTFS volume.
using System;
using System.IO;
using DiscUtils.Streams;
using System.Text;

namespace DiscUtils.Ntfs
{
    public sealed class NtfsFileSystem : DiscFileSystem
    {
        public NtfsFileSystem(Stream stream)
            : base(new NtfsOptions())
        {
            throw new NotSupportedException("NTFS volumes cannot be read in this build: DiscUtils.Ntfs is a stand-in.");
        }

        public NtfsOptions NtfsOptions => (NtfsOptions)Options;

        /// <summary>
        /// True when the stream starts with an NTFS boot sector (OEM id "NTFS    ").
        /// </summary>
        public static bool Detect(Stream stream)
        {
            if (stream.Length < 512)
            {
                return false;
            }

            stream.Position = 0;
            byte[] bootSector = new byte[512];
            int read = 0;
            while (read < bootSector.Length)
            {
                int n = stream.Read(bootSector, read, bootSector.Length - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }

            return Encoding.ASCII.GetString(bootSector, 3, 8) == "NTFS    ";
        }

        // No volume is ever opened (the constructor refuses), so nothing below is reached.
        private static NotSupportedException NotRead() => new NotSupportedException("NTFS volumes cannot be read in this build.");

        public override string FriendlyName => "Microsoft NTFS";
        public override bool CanWrite => false;
        public override long Size => throw NotRead();
        public override long UsedSpace => throw NotRead();
        public override long AvailableSpace => throw NotRead();
        public override void CopyFile(string sourceFile, string destinationFile, bool overwrite) => throw NotRead();
        public override void CreateDirectory(string path) => throw NotRead();
        public override void DeleteDirectory(string path) => throw NotRead();
        public override void DeleteFile(string path) => throw NotRead();
        public override bool DirectoryExists(string path) => throw NotRead();
        public override bool FileExists(string path) => throw NotRead();
        public override FileAttributes GetAttributes(string path) => throw NotRead();
        public override DateTime GetCreationTimeUtc(string path) => throw NotRead();
        public override DateTime GetLastAccessTimeUtc(string path) => throw NotRead();
        public override DateTime GetLastWriteTimeUtc(string path) => throw NotRead();
        public override string[] GetDirectories(string path, string searchPattern, SearchOption searchOption) => throw NotRead();
        public override string[] GetFiles(string path, string searchPattern, SearchOption searchOption) => throw NotRead();
        public override string[] GetFileSystemEntries(string path) => throw NotRead();
        public override string[] GetFileSystemEntries(string path, string searchPattern) => throw NotRead();
        public override long GetFileLength(string path) => throw NotRead();
        public override void MoveDirectory(string sourceDirectoryName, string destinationDirectoryName) => throw NotRead();
        public override void MoveFile(string sourceName, string destinationName, bool overwrite) => throw NotRead();
        public override SparseStream OpenFile(string path, FileMode mode, FileAccess access) => throw NotRead();
        public override void SetAttributes(string path, FileAttributes newValue) => throw NotRead();
        public override void SetCreationTimeUtc(string path, DateTime newTime) => throw NotRead();
        public override void SetLastAccessTimeUtc(string path, DateTime newTime) => throw NotRead();
        public override void SetLastWriteTimeUtc(string path, DateTime newTime) => throw NotRead();
    }
}
