// Stands in for DiscUtils.Fat.dll: it recognises a FAT boot sector, but reads no FAT volume.
using System;
using System.IO;
using DiscUtils.Streams;

namespace DiscUtils.Fat
{
    public sealed class FatFileSystem : DiscFileSystem
    {
        public FatFileSystem(Stream data)
        {
            throw new NotSupportedException("FAT volumes cannot be read in this build: DiscUtils.Fat is a stand-in.");
        }

        /// <summary>
        /// True when the stream starts with a boot sector whose BIOS parameter block is that of a
        /// FAT volume: the 0x55AA signature, a sector size of 512 to 4096 bytes, a power-of-two
        /// cluster size, reserved sectors and at least one FAT.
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

            if (bootSector[510] != 0x55 || bootSector[511] != 0xAA)
            {
                return false;
            }

            int bytesPerSector = bootSector[11] | (bootSector[12] << 8);
            if (bytesPerSector != 512 && bytesPerSector != 1024 && bytesPerSector != 2048 && bytesPerSector != 4096)
            {
                return false;
            }

            int sectorsPerCluster = bootSector[13];
            if (sectorsPerCluster == 0 || (sectorsPerCluster & (sectorsPerCluster - 1)) != 0)
            {
                return false;
            }

            int reservedSectors = bootSector[14] | (bootSector[15] << 8);
            int fatCount = bootSector[16];
            return reservedSectors > 0 && fatCount > 0;
        }

        // No volume is ever opened (the constructor refuses), so nothing below is reached.
        private static NotSupportedException NotRead() => new NotSupportedException("FAT volumes cannot be read in this build.");

        public override string FriendlyName => "Microsoft FAT";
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
