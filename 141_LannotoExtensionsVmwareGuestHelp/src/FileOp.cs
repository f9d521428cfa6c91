/*
 * Gathers the guest helper's file calls under one static class. Open hands its FileAttrib value to
 * the base Open as the base enum, and returns a SafeFileHandle that callers later pass to
 * wFlushFileBuffers and Close. The pattern searches return whatever the base FolderSearch yields.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using BaseFileOp = Lannoto.Base.IO.FileOp;

namespace Lannoto.Extensions.VmwareGuestHelper
{
    /// <summary>
    /// The guest helper's file operations, written from its callers: they hand on to
    /// Lannoto.Base.IO, except the volume flush, which is the Win32 call.
    /// </summary>
    internal static class FileOp
    {
        /// <summary>
        /// Normal is given the base enum's own value, so the cast in Open passes the same number
        /// through to the base call.
        /// </summary>
        internal enum FileAttrib : uint
        {
            Normal = BaseFileOp.FileAttrib.Normal
        }

        internal static class BasicPathOps
        {
            public static string RemoveSlash(string path) => Lannoto.Base.IO.Paths.BasicPathOps.RemoveSlash(path);
        }

        public static SafeFileHandle Open(string path, FileMode mode, FileAccess access, FileShare share, FileAttrib attributes) =>
            BaseFileOp.Open(path, mode, access, share, (BaseFileOp.FileAttrib)attributes);

        public static void Close(SafeHandle handle) => BaseFileOp.Close(handle);

        public static bool Exists(string path) => BaseFileOp.Exists(path);

        public static void SafeDelete(string path, bool force = false) => BaseFileOp.SafeDelete(path, force);

        public static IEnumerable<string> GetFilePattern(string folder, string filePattern) => Lannoto.Base.IO.FolderSearch.GetFilePattern(folder, filePattern);

        public static IEnumerable<string> GetFilePatternRecursive(string folder, string filePattern) => Lannoto.Base.IO.FolderSearch.GetFilePatternRecursive(folder, filePattern);

        /// <summary>
        /// SetLastError lets a caller read the Win32 error code with Marshal.GetLastWin32Error when
        /// this returns false.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FlushFileBuffers", SetLastError = true)]
        public static extern bool wFlushFileBuffers(SafeFileHandle handle);
    }
}
