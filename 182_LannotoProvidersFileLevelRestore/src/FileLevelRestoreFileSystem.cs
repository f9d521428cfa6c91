/*
 * Opens a partition stream as a browsable file system for file-level restore by probing it for
 * NTFS, then FAT, then ReFS, and keeping a DiscUtils file system only for NTFS or FAT. The
 * constructor must succeed before any listing or opening call, since those all go through the
 * DiscFileSystem it sets. Listing failures are logged and rethrown with an error code, a "|^|"
 * separator and the path. Open and length lookups return null or -1 instead of throwing. Dispose
 * releases both the file system and the partition stream, so the instance owns the stream it was
 * given.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

using Lannoto.Common.Tracing;

using DiscUtils;
using DiscUtils.Fat;
using DiscUtils.Ntfs;

namespace Lannoto.Providers.FileLevelRestore
{
    public class FileLevelRestoreFileSystem : IDisposable
    {
        private readonly int partitionId;
        private readonly string virtualDiskId;
        private readonly Stream stream;

        /// <summary>
        /// Set only for NTFS or FAT; for any other stream the constructor throws, so a constructed
        /// instance never has this null.
        /// </summary>
        internal readonly DiscFileSystem DiscFileSystem;

        public FileLevelRestoreFileSystem(Stream stream, int partitionId,
            string virtualDiskId)
        {
            this.partitionId = partitionId;
            this.virtualDiskId = virtualDiskId;
            this.stream = stream;

            // Set when no known file system matched; the two flags are checked after the try so
            // their exceptions are not wrapped as ALTERR_FLRFILESYSTEM_002.
            bool isSupported = false;
            bool isReFS = false;
            try
            {
                if (stream == null)
                {
                    throw new ArgumentNullException(nameof(stream));
                }

                // Order matters: NTFS is probed before FAT, and ReFS only when neither DiscUtils
                // detector accepts the stream.
                if (NtfsFileSystem.Detect(stream))
                {
                    DiscFileSystem = new NtfsFileSystem(stream);

                    // Enable hidden file access
                    NtfsFileSystem ntfs = (NtfsFileSystem)DiscFileSystem;
                    // Without these two settings, hidden and system files would be left out of
                    // listings and restores.
                    ntfs.NtfsOptions.HideHiddenFiles = false;
                    ntfs.NtfsOptions.HideSystemFiles = false;
                }
                else if (FatFileSystem.Detect(stream))
                {
                    DiscFileSystem = new FatFileSystem(stream);
                }
                else if (IsResilientFileSystem(stream))
                {
                    Tracer.Info("ReFS Detected!", this);
                    isReFS = true;
                }
                else
                {
                    isSupported = true;
                    Tracer.Warn("FileStream is not NTFS or FAT", this);
                }
            }
            catch (Exception ex)
            {
                // Any failure during detection, including a null stream or an unreadable,
                // unseekable stream, ends here and is rethrown as ALTERR_FLRFILESYSTEM_002.
                Tracer.Error(
                    string.Format("Failed to open partition {0} of virtual disk {1}", partitionId, virtualDiskId), 
                    ex, this);
                throw new Exception("ALTERR_FLRFILESYSTEM_002", ex);
            }

            if (isSupported)
            {
                throw new Exception("ALTERR_FLRFILESYSTEM_001");
            }

            if (isReFS)
            {
                throw new Exception("ALTERR_FLRFILESYSTEM_004");
            }
        }

        private bool IsResilientFileSystem(Stream stream)
        {
            byte[] ReFsSignature = new byte[] { 0x00, 0x00, 0x00, 0x52, 0x65, 0x46, 0x53 };

            // This check is outside the try below, so it propagates to the constructor instead of
            // being logged as a warning.
            if (!stream.CanRead || !stream.CanSeek)
            {
                throw new Exception("The partition stream cannot be read or seeked.");
            }

            // Saved so the finally block can put the stream back where the caller left it,
            // whatever the outcome.
            long oldPosition = stream.Position;
            try
            {
                // A too-short stream or a mismatch is raised as an exception only to reach the
                // warning below, which then yields false.
                if (stream.Length < ReFsSignature.Length)
                {
                    throw new Exception("Stream isn't long enough to contain ReFS Signature.");
                }

                stream.Position = 0;
                byte[] fsSignature = new byte[ReFsSignature.Length];
                stream.Read(fsSignature, 0, ReFsSignature.Length);

                if (!Lannoto.Common.Core.Collections.ByteArray.EqualityComparer.Equals(ReFsSignature, fsSignature))
                {
                    throw new Exception("Stream doesn't start with ReFS Signature.");
                }

                return true;
            }
            catch (Exception ex)
            {
                // Log errors at a lower level. 
                Tracer.Warn("Failed to detect ReFS", ex, this);
            }
            finally
            {
                stream.Position = oldPosition;
            }

            return false;
        }

        /// <summary>
        /// Disposes the file system first and then the stream it reads from.
        /// </summary>
        public void Dispose()
        {
            if (DiscFileSystem != null)
            {
                DiscFileSystem.Dispose();
            }

            if (stream != null)
            {
                stream.Dispose();
            }
        }

        public string[] ListFiles(string path)
        {
            try
            {
                // GetFileInfo is called once per file, so the cost grows with the number of
                // entries in the directory.
                string[] files = DiscFileSystem.GetFiles(path);
                string[] records = new string[files.Length];
                for (int i = 0; i < files.Length; i++)
                {
                    StringBuilder sb = new StringBuilder();
                    DiscFileInfo disFileInfo = DiscFileSystem.GetFileInfo(files[i]);

                    // Builds one record as length|last write UTC|creation UTC|path; a 1024-byte
                    // file gives "1024|", then the two times in invariant culture, then its full
                    // path.
                    sb.Append(disFileInfo.Length.ToString(CultureInfo.InvariantCulture));
                    sb.Append('|');
                    sb.Append(disFileInfo.LastWriteTimeUtc.ToString(CultureInfo.InvariantCulture));
                    sb.Append('|');
                    sb.Append(disFileInfo.CreationTimeUtc.ToString(CultureInfo.InvariantCulture));
                    sb.Append('|');
                    sb.Append(files[i]);

                    records[i] = sb.ToString();
                }

                return records;
            }
            catch (Exception ex)
            {
                Tracer.Error("FILELEVELRESTORE_FILESYSTEM - virtualDiskId:" + virtualDiskId + " - partition:" + partitionId, ex, this);
                // The path is appended after "|^|" so the caller can tell which directory failed.
                throw new Exception("ALTERR_FLRFILESYSTEM_004" + "|^|" + path, ex);
            }
        }

        public string[] ListDirectories(string path)
        {
            try
            {
                return DiscFileSystem.GetDirectories(path);
            }
            catch (Exception ex)
            {
                Tracer.Error("FILELEVELRESTORE_FILESYSTEM - virtualDiskId: " + virtualDiskId + " - partition: " + partitionId, ex, this);
                throw new Exception("ALTERR_FLRFILESYSTEM_003" + "|^|" + path, ex);
            }
        }

        public Stream OpenFile(string path)
        {
            try
            {
                // Returns null both for a missing file and for any exception while opening.
                return DiscFileSystem.FileExists(path)
                    ? DiscFileSystem.OpenFile(path, FileMode.Open)
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public long FileLength(string path)
        {
            try
            {
                // -1 marks a missing file or a failed lookup, keeping it apart from a real length
                // of zero.
                return DiscFileSystem.FileExists(path) ?
                    DiscFileSystem.GetFileLength(path) :
                    -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public Stream GetStream(string fsPath)
        {
            try
            {
                // Unlike OpenFile, no existence check is made first; a missing file or any other
                // failure gives null.
                return DiscFileSystem.OpenFile(fsPath, FileMode.Open);
            }
            catch
            {
                return null;
            }
        }
    }
}
