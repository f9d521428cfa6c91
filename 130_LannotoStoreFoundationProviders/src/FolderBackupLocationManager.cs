/*
 * Stores and retrieves backup files in a local or UNC folder. Every relative path is resolved
 * against BasePath by ToAbsolutePath, and ListFiles turns absolute results back into paths
 * relative to BasePath, so listed paths can be passed straight back to the other methods. Uploads
 * copy the source through a SHA-256 hashing stream and return that hash. Checksum lookups open the
 * stored file and read a hash from its footer. All state is set in the constructor and not changed
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.IO;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Extensions;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Kernel.Utilities;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Foundation.Providers
{
    public class FolderBackupLocationManager : IBackupLocationManager
    {
        readonly ISmartStreamFactory _streamFactory;
        readonly FolderBackupLocation _backupLocation;

        public FolderBackupLocationManager(ISmartStreamFactory streamFactory, FolderBackupLocation backupLocation, string rootDir)
        {
            _streamFactory = streamFactory;
            _backupLocation = backupLocation;
            // Long-path handling and normalization are applied once here, so every path built by
            // ToAbsolutePath and every relative path from ListFiles uses this exact form.
            BasePath = PathHelpers.FixLongPath(_backupLocation.Path).NormalizePath();
            RootDir = rootDir.NormalizePath();
            // This must run after _backupLocation is assigned, because IsNetworkPath reads its raw
            // Path rather than BasePath.
            IsNetwork = IsNetworkPath();
        }

        private bool IsNetworkPath() {
            // The Uri constructor throws on relative or unparsable paths, and the catch treats
            // those as local; only a path that parses with IsUnc set, such as one starting with
            // two backslashes, counts as network.
            try {
                return new Uri(_backupLocation.Path).IsUnc;
            } catch {
                return false;
            }
        }

        public string BasePath { get; }

        public string RootDir { get; }

        public bool IsNetwork { get; }

        /// <summary>
        /// A missing file counts as success, so repeated deletes don't fail; only an exception such
        /// as a lock or missing permission returns false, and it is traced as a warning rather than
        /// thrown.
        /// </summary>
        public bool DeleteFile(string path)
        {
            var success = false;
            var absolutePath = ToAbsolutePath(path);
            try
            {
                if (File.Exists(absolutePath))
                {
                    Tracer.Debug($"Deleting file {absolutePath}", this);
                    File.Delete(absolutePath);
                    success = true;
                }
                else
                {
                    Tracer.Debug($"File {absolutePath} does not exist. Skipping delete", this);
                    success = true;
                }
            }
            catch (Exception exception)
            {
                Tracer.Warn($"Error while deleting file {absolutePath}: {exception.Message}", this);
            }

            return success;
        }

        /// <summary>
        /// Only each group's Key is used, and deleting those keys is handed to the
        /// DeleteFilesBestEffort extension.
        /// </summary>
        public bool DeleteFiles(IEnumerable<IObjectInfoGroup> objectInfoGroups) =>
            this.DeleteFilesBestEffort(objectInfoGroups.Select(objectInfoGroup => objectInfoGroup.Key));

        public bool DeleteFolderIfEmpty(string path)
        {
            var absolutePath = ToAbsolutePath(path).TrimDirectorySeparator();
            try
            {
                // Empty means no files at any depth, so a folder holding only empty subfolders
                // qualifies and the recursive delete removes that whole subtree. A missing folder
                // makes EnumerateFiles throw, which is caught and gives false.
                if (DirectoryEmpty(absolutePath))
                {
                    Directory.Delete(absolutePath, true);
                    return true;
                }
            }
            catch (Exception exception)
            {
                Tracer.Warn("Error while deleting folder " + absolutePath, exception, this);
            }

            return false;
        }

        static bool DirectoryEmpty(string path) => !Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Any();

        public Stream DownloadFile(string path, bool fileSecured)
        {
            var absolutePath = ToAbsolutePath(path);
            try
            {
                // FileShare.ReadWrite lets the file be opened while another handle is still
                // writing it.
                var stream = _streamFactory.SmartCreateSafeFileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, this);
                return stream;
            }
            catch (Exception exception) when (exception is FileNotFoundException || exception is DirectoryNotFoundException)
            {
                throw new StoreFileNotFoundException("Could not find file " + absolutePath + " on the backup location", exception);
            }
            catch (Exception exception)
            {
                exception.SetFilePath(absolutePath);
                throw;
            }
        }

        public bool FileExists(string path, bool fileSecured) => File.Exists(ToAbsolutePath(path));

        public long GetFileSize(string path)
        {
            var absolutePath = ToAbsolutePath(path);
            try
            {
                // FileInfo.Length throws for a missing file, so a missing or unreadable file
                // reports 0, the same as an empty one.
                var fileInfo = new FileInfo(absolutePath);
                return fileInfo.Length;
            }
            catch (Exception exception)
            {
                Tracer.Warn("Error while getting the size of file " + absolutePath, exception, this);
                return 0;
            }
        }

        public BackupLocationFileInfo GetFileInfo(string path, bool fileSecured, bool compressed = true)
        {
            try
            {
                // With compressed false the file is still opened, so a missing file still raises
                // not-found even though the checksum is null.
                var checksum = GetFileChecksum(path, compressed);

                return new BackupLocationFileInfo(checksum);
            }
            catch (Exception exception) when (exception is FileNotFoundException || exception is DirectoryNotFoundException)
            {
                // Unlike DownloadFile, this message carries the relative path and no inner
                // exception; other exceptions propagate unchanged.
                throw new StoreFileNotFoundException("Could not find file " + path + " on the backup location");
            }
        }

        public IEnumerable<string> ListFiles(string prefix = null, bool recursive = false)
        {
            var basePath = BasePath;
            var searchPattern = "*";
            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            if (prefix != null)
            {
                // A prefix ending in '/' names a folder, e.g. "data/" lists the folder data with
                // pattern "*". Otherwise the folder part from GetDirectory is searched, and the
                // name part from GetFilename becomes a leading-match pattern.
                var prefixDirectory = prefix[prefix.Length - 1] == '/' ? prefix : PathHelpers.GetDirectory(prefix);
                if (prefixDirectory != prefix)
                {
                    searchPattern = PathHelpers.GetFilename(prefix) + "*";
                }

                basePath = ToAbsolutePath(prefixDirectory).NormalizePath();
            }

            // A missing prefix folder yields an empty list rather than an exception.
            if (!Directory.Exists(basePath))
            {
                return Array.Empty<string>();
            }

            // Enumeration is lazy, so I/O errors surface while the caller iterates. Results are
            // made relative to BasePath, not to the prefix folder.
            return Directory.EnumerateFiles(basePath, searchPattern, searchOption)
                            .Select(p => p.NormalizePath().ToRelativePath(BasePath));
        }

        public IEnumerable<IObjectInfoGroup> ListObjectInfoGroups(string prefix = null, bool recursive = false) =>
            ListFiles(prefix, recursive).Select(path => new ObjectInfo(path));

        public byte[] UploadFile(Stream src, string path, bool fileSecured, byte[] checksum = null, BackupLocationFileInfo fileInfo = null)
        {
            var absolutePath = ToAbsolutePath(path);
            Tracer.Debug($"Uploading file {absolutePath}",
                         new Dictionary<string, object>
                         {
                             ["Checksum"] = checksum,
                             ["FileInfo"] = fileInfo,
                             ["Length"] = src.CanSeek ? StringUtils.FormatBytesNicely(src.Length) : "N/A"
                         }, this);

            // Missing parent folders are created first. FileMode.Create then replaces any existing
            // file at the path.
            CreateDirectoryIfNotExists(Path.GetDirectoryName(absolutePath));

            using (var fileStream = _streamFactory.SmartCreateSafeFileStream(absolutePath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var hashAlgorithm = HashAlgorithmHelpers.CreateHashAlgorithm(HashAlgorithmType.SHA256))
            using (var hashComputingStream = new HashComputingStream(fileStream, hashAlgorithm))
            {
                // Bytes pass through the hashing stream into the file, so the returned SHA-256
                // covers exactly what was written. The checksum and fileInfo arguments are only
                // logged.
                src.CopyTo(hashComputingStream);
                // Buffered data is pushed to the file while the streams are still open, before the
                // hash is returned and the using blocks dispose them.
                hashComputingStream.Flush();
                return hashComputingStream.Hash;
            }
        }

        public byte[] UploadUnprotectedFile(Stream src, string path, bool fileSecured, byte[] checksum = null, BackupLocationFileInfo fileInfo = null) =>
            UploadFile(src, path, fileSecured, checksum, fileInfo);

        /// <summary>
        /// Nothing is moved or merged; the result is true only when the file exists.
        /// </summary>
        public bool TryConsolidateFile(string path, bool fileSecured) =>
            FileExists(path, fileSecured);

        public void UploadEmptyFile(string path, long size, bool overwrite = false)
        {
            var absolutePath = ToAbsolutePath(path);
            // Without overwrite an existing file makes creation fail; with overwrite the file is
            // created or replaced.
            var fileMode = overwrite ? FileMode.Create : FileMode.CreateNew;
            Tracer.Debug($"Uploading empty file {absolutePath}",
                         new Dictionary<string, object> { ["File mode"] = fileMode, ["Length"] = StringUtils.FormatBytesNicely(size) }, this);
            CreateDirectoryIfNotExists(Path.GetDirectoryName(absolutePath));
            using (var stream = _streamFactory.SmartCreateSafeFileStream(absolutePath, fileMode, FileAccess.Write, FileShare.None))
            {
                // The file gets the requested size without any data being written. With overwrite,
                // an existing larger file is first truncated by FileMode.Create and then set to
                // this size.
                stream.SetLength(size);
            }
        }

        string ToAbsolutePath(string path) => PathHelpers.Combine(BasePath, path);

        byte[] GetFileChecksum(string path, bool compressed)
        {
            var absolutePath = ToAbsolutePath(path);
            using (var stream = _streamFactory.SmartCreateSafeFileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // FileShare.Read stops other writers while the footer is read. Uncompressed files
                // get a null checksum without being read.
                return compressed ? ReadChecksumFromTrailer(stream) : null;
            }
        }

        byte[] ReadChecksumFromTrailer(Stream stream)
        {
            // The footer is read from the stream, and the plaintext hash is then taken out of that
            // footer.
            var footer = ChannelExpress.ReadFooter(stream);
            return ChannelExpress.ReadPlaintextHash(footer);
        }

        public bool FolderExists(string path) => Directory.Exists(ToAbsolutePath(path));

        private static void CreateDirectoryIfNotExists(string path)
        {
            if (!Directory.Exists(path))
            {
                // This creates every missing folder along the path, so an upload into a deep new
                // path needs no other setup.
                Directory.CreateDirectory(path);
            }
        }
    }
}
