using System;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Lannoto.Base.IO {
    /// <summary>
    /// File operations that report failures as coded errors, "ALTERR_BASE_FILEOP_nnn|^|path", with
    /// the original exception inside. A sharing violation on open is always code 034.
    /// </summary>
    public static class FileOp {
        public const string OpenFailed = "ALTERR_BASE_FILEOP_001";
        public const string DeleteFailed = "ALTERR_BASE_FILEOP_003";
        public const string MoveFailed = "ALTERR_BASE_FILEOP_004";
        public const string CopyFailed = "ALTERR_BASE_FILEOP_005";
        public const string SizeFailed = "ALTERR_BASE_FILEOP_008";
        public const string AttributesFailed = "ALTERR_BASE_FILEOP_009";
        public const string SharingViolation = "ALTERR_BASE_FILEOP_034";

        private const int ErrorSharingViolation = 32;
        private const int ErrorLockViolation = 33;

        /// <summary>
        /// Win32 file attributes (low bits) and CreateFile flags (high bits) in one set.
        /// </summary>
        [Flags]
        public enum FileAttrib : uint {
            None = 0,
            ReadOnly = 0x1,
            FILE_ATTRIBUTE_READONLY = ReadOnly,
            Hidden = 0x2,
            FILE_ATTRIBUTE_HIDDEN = Hidden,
            System = 0x4,
            Normal = 0x80,
            NORMAL = Normal,
            FILE_ATTRIBUTE_NORMAL = Normal,
            Temporary = 0x100,
            TEMPORARY = Temporary,
            TemporaryFile = Temporary,
            Compressed = 0x800,
            Encrypted = 0x4000,
            CompressedAndEncrypted = Compressed | Encrypted,
            OpenNoRecall = 0x00100000,
            OpenReparsePoint = 0x00200000,
            BackupSemantics = 0x02000000,
            SequentialScan = 0x08000000,
            RandomAccess = 0x10000000,
            NoBuffering = 0x20000000,
            Overlapped = 0x40000000,
            FILE_FLAG_OVERLAPPED = Overlapped,
            WriteThrough = 0x80000000,
            // Open hints of the product's own (not Win32) bits: sparse, compressed restore targets,
            // write buffering where the volume has no hardware cache, and files tagged as the
            // product's own. The SDK open has no such options and ignores them.
            EnableAutomaticSparseCompression = 0x00010000,
            EnableWriteBufferingIfNoHardware = 0x00020000,
            UserProperty = 0x00040000,
            // A file that is not to be given its full size up front (an empty marker file).
            NoPreallocate = 0x00080000,
            // Others may delete or write the file while it is open (the SDK open takes its sharing
            // from FileShare alone).
            DeleteWriteAllow = 0x00400000,
            // Follow a symbolic link to its target: no bit, the opposite of OpenReparsePoint.
            OpenReparseFollowSymlink = 0,
            // Others may delete the file while it is open (the heartbeat file's name for it).
            AllowDelete = DeleteWriteAllow,
        }

        public static bool Exists(string path) {
            return File.Exists(path);
        }

        /// <summary>
        /// Opens the file and hands back its handle; the caller closes it. The flags that .NET
        /// file options know (write-through, overlapped, sequential, random) are applied.
        /// </summary>
        public static SafeFileHandle Open(string path, FileMode mode, FileAccess access, FileShare share, FileAttrib attributes) {
            var stream = OpenStream(path, mode, access, share, attributes);
            // The handle outlives the stream object, so the stream's finalizer must not close it.
            GC.SuppressFinalize(stream);
            return stream.SafeFileHandle;
        }

        /// <summary>
        /// The FileStream behind Open, with the same error codes.
        /// </summary>
        public static FileStream OpenStream(string path, FileMode mode, FileAccess access, FileShare share, FileAttrib attributes, int bufferSize = 4096) {
            try {
                return new FileStream(path, mode, access, share, bufferSize, ToFileOptions(attributes));
            } catch (IOException ex) when (IsSharingViolation(ex)) {
                throw new Exception(SharingViolation + "|^|" + path, ex);
            } catch (Exception ex) {
                throw new Exception(OpenFailed + "|^|" + path, ex);
            }
        }

        public static bool IsSharingViolation(IOException ex) {
            int code = ex.HResult & 0xFFFF;
            return code == ErrorSharingViolation || code == ErrorLockViolation;
        }

        /// <summary>
        /// A missing file is not an error. With force, a read-only file is made writable first.
        /// </summary>
        public static void SafeDelete(string path, bool force = false) {
            try {
                if (!File.Exists(path)) {
                    return;
                }
                if (force) {
                    File.SetAttributes(path, FileAttributes.Normal);
                }
                File.Delete(path);
            } catch (Exception ex) {
                throw new Exception(DeleteFailed + "|^|" + path, ex);
            }
        }

        /// <summary>
        /// Retries the delete until it works or waitMillis have passed, for files another process
        /// is still closing.
        /// </summary>
        public static void SafeDeleteEx(string path, int waitMillis = 0) {
            var end = DateTime.UtcNow.AddMilliseconds(waitMillis);
            while (true) {
                try {
                    SafeDelete(path, true);
                    return;
                } catch (Exception) when (DateTime.UtcNow < end) {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// SafeDeleteEx with the wait given as a time span.
        /// </summary>
        public static void SafeDeleteEx(string path, TimeSpan wait) {
            SafeDeleteEx(path, (int)wait.TotalMilliseconds);
        }

        /// <summary>
        /// With overwrite an existing destination is replaced, otherwise it is an error. With merge
        /// the destination's missing parent folders are created, and a source folder is merged
        /// into an existing destination folder file by file.
        /// </summary>
        public static void SafeMove(string source, string destination, bool disableBuffering = false, bool overwrite = false, bool isExternalLocation = false, bool throwNonImpExceptions = false, bool merge = false) {
            try {
                if (merge) {
                    if (Directory.Exists(source)) {
                        MergeFolder(source, destination, overwrite);
                        return;
                    }
                    var parent = Path.GetDirectoryName(destination);
                    if (!string.IsNullOrEmpty(parent)) {
                        Directory.CreateDirectory(parent);
                    }
                }
                if (overwrite && File.Exists(destination)) {
                    SafeDelete(destination, true);
                }
                File.Move(source, destination);
            } catch (Exception ex) {
                throw new Exception(MoveFailed + "|^|" + source + "|^|" + destination, ex);
            }
        }

        private static void MergeFolder(string source, string destination, bool overwrite) {
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.GetFiles(source)) {
                var target = Path.Combine(destination, Path.GetFileName(file));
                if (overwrite && File.Exists(target)) {
                    SafeDelete(target, true);
                }
                File.Move(file, target);
            }
            foreach (var folder in Directory.GetDirectories(source)) {
                MergeFolder(folder, Path.Combine(destination, Path.GetFileName(folder)), overwrite);
            }
            Directory.Delete(source);
        }

        public static void SafeCopy(string source, string destination, bool overwrite = false, bool throwNonImpExceptions = false) {
            try {
                File.Copy(source, destination, overwrite);
            } catch (Exception ex) {
                throw new Exception(CopyFailed + "|^|" + source + "|^|" + destination, ex);
            }
        }

        /// <summary>
        /// Size in bytes; a missing or unreadable file gives 0 unless throwExceptions.
        /// </summary>
        public static long GetFileSize(string path, bool throwExceptions = false) {
            try {
                return new FileInfo(path).Length;
            } catch (Exception ex) {
                if (throwExceptions) {
                    throw new Exception(SizeFailed + "|^|" + path, ex);
                }
                return 0;
            }
        }

        /// <summary>
        /// Size of a file read through a volume shadow copy path; the shadow path is read like any
        /// other path, and failures throw.
        /// </summary>
        public static long GetFileSizeVss(string path) {
            return GetFileSize(path, true);
        }

        public static long GetFileSize(SafeFileHandle handle) {
            // Not disposed: closing this wrapper would close the caller's handle.
            var stream = new FileStream(handle, FileAccess.Read);
            GC.SuppressFinalize(stream);
            return stream.Length;
        }

        /// <summary>
        /// Cuts or extends the file to the current position of the stream.
        /// </summary>
        public static void SetEndOfFile(FileStream stream) {
            stream.SetLength(stream.Position);
        }

        public static void Flush(FileStream stream) {
            stream.Flush(true);
        }

        /// <summary>
        /// Flushes the file's data to disk through its handle.
        /// </summary>
        public static void Flush(SafeFileHandle handle) {
            // Not disposed: closing this wrapper would close the caller's handle.
            var stream = new FileStream(handle, FileAccess.ReadWrite, 1);
            GC.SuppressFinalize(stream);
            stream.Flush(true);
        }

        /// <summary>
        /// Writes the first length bytes of buffer at the handle's position, which moves past them.
        /// </summary>
        public static void SafeWrite(SafeFileHandle handle, byte[] buffer, uint length) {
            // Not disposed: closing this wrapper would close the caller's handle.
            var stream = new FileStream(handle, FileAccess.Write, 1);
            GC.SuppressFinalize(stream);
            stream.Write(buffer, 0, checked((int)length));
            stream.Flush();
        }

        /// <summary>
        /// Cuts or extends the file to the current position of the handle's file pointer.
        /// </summary>
        public static void SetEndOfFile(SafeFileHandle handle) {
            var stream = new FileStream(handle, FileAccess.ReadWrite, 1);
            GC.SuppressFinalize(stream);
            stream.SetLength(stream.Position);
        }

        public static void Close(SafeHandle handle) {
            if (handle != null && !handle.IsClosed) {
                handle.Close();
            }
        }

        public static void Close(Stream stream) {
            stream?.Close();
        }

        public static int GetFileAttributes(string path) {
            try {
                return (int)File.GetAttributes(path);
            } catch (Exception ex) {
                throw new Exception(AttributesFailed + "|^|" + path, ex);
            }
        }

        public static void SetFileAttributes(string path, uint attributes) {
            try {
                File.SetAttributes(path, (FileAttributes)attributes);
            } catch (Exception ex) {
                throw new Exception(AttributesFailed + "|^|" + path, ex);
            }
        }

        private static FileOptions ToFileOptions(FileAttrib attributes) {
            var options = FileOptions.None;
            if ((attributes & FileAttrib.WriteThrough) != 0) options |= FileOptions.WriteThrough;
            if ((attributes & FileAttrib.Overlapped) != 0) options |= FileOptions.Asynchronous;
            if ((attributes & FileAttrib.SequentialScan) != 0) options |= FileOptions.SequentialScan;
            if ((attributes & FileAttrib.RandomAccess) != 0) options |= FileOptions.RandomAccess;
            return options;
        }
    }
}
