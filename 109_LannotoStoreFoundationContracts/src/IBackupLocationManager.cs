using System.Collections.Generic;
using System.IO;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Contracts
{
    /// <summary>
    /// File-level access to one backup location, with paths relative to the location.
    /// </summary>
    public interface IBackupLocationManager
    {
        string BasePath { get; }
        string RootDir { get; }
        bool IsNetwork { get; }

        /// <summary>
        /// Returns the checksum of the uploaded data; the optional checksum is passed in when the
        /// caller already knows it.
        /// </summary>
        byte[] UploadFile(Stream src, string path, bool fileSecured = false, byte[] checksum = null,
            BackupLocationFileInfo fileInfo = null);

        byte[] UploadUnprotectedFile(Stream src, string path, bool fileSecured = false, byte[] checksum = null,
            BackupLocationFileInfo fileInfo = null);

        /// <summary>
        /// Download a file from the backup location based on the encryption pattern.
        /// </summary>
        /// <param name="path">The relative realm file path</param>
        /// <param name="fileSecured">True if the file should be encrypted (and decrypted)</param>
        /// <returns>The unencrypted stream of the file after being downloaded or in runtime Lannoto store</returns>
        Stream DownloadFile(string path, bool fileSecured = false);

        bool DeleteFile(string path);
        /// <summary>
        /// Deletes every version listed in the groups; the result reports whether all were removed.
        /// </summary>
        bool DeleteFiles(IEnumerable<IObjectInfoGroup> objectInfoGroups);

        /// <summary>
        /// Checks if the current directory is empty before attempting to delete it.
        /// </summary>
        /// <param name="path">The current directory path.</param>
        /// <returns>True if the directory is deleted</returns>
        bool DeleteFolderIfEmpty(string path);

        /// <summary>
        /// The secured flag must match how the file was written, since it changes how the file is
        /// looked up or read.
        /// </summary>
        bool FileExists(string path, bool fileSecured = false);
        bool FolderExists(string path);
        long GetFileSize(string path);
        /// <summary>
        /// Compressed defaults to true, so callers reading uncompressed files must say so.
        /// </summary>
        BackupLocationFileInfo GetFileInfo(string path, bool fileSecured, bool compressed = true);

        /// <summary>
        /// Tries to join the file parts or removes the temporary file, if still exists.
        /// </summary>
        /// <param name="path">The relative realm file path</param>
        /// <param name="fileSecured">True if the file should be encrypted</param>
        /// <returns>Whether joining the parts succeeded or not</returns>
        /// <exception cref="System.ArgumentException">Thrown when the file is not found</exception>
        bool TryConsolidateFile(string path, bool fileSecured);

        /// <summary>
        ///     Upload an empty file at a given path and specified size.
        /// </summary>
        /// <param name="path">The path of the file to upload</param>
        /// <param name="size">The size of the file to upload</param>
        /// <param name="overwrite">True if overwriting existing files is allowed. False otherwise</param>
        /// <return>void</return>
        void UploadEmptyFile(string path, long size, bool overwrite = false);

        /// <summary>
        /// Both listings default to the top level only, unlike ListObjectVersionsDesc, which
        /// defaults to recursive.
        /// </summary>
        IEnumerable<string> ListFiles(string prefix = null, bool listRecursively = false);
        IEnumerable<IObjectInfoGroup> ListObjectInfoGroups(string prefix = null, bool listRecursively = false);
    }
}
