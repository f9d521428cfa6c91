using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;

namespace Lannoto.Base.IO {
    /// <summary>
    /// File time stamps, in local time.
    /// </summary>
    public static class FileTime {
        public static void GetFileLastModTimeAndSize(string path, out DateTime lastModified, out long size) {
            var fileInfo = new FileInfo(path);
            lastModified = fileInfo.LastWriteTime;
            size = fileInfo.Length;
        }

        /// <summary>
        /// The file's last write time as a Win32 FILETIME (UTC, 100 ns ticks since 1601).
        /// </summary>
        public static FILETIME GetFileLastModFileTime(string path) {
            long ticks = File.GetLastWriteTimeUtc(path).ToFileTimeUtc();
            return new FILETIME { dwHighDateTime = (int)(ticks >> 32), dwLowDateTime = (int)(ticks & 0xFFFFFFFF) };
        }

        public static DateTime FileTime2DateTime(FILETIME fileTime) {
            long ticks = ((long)(uint)fileTime.dwHighDateTime << 32) | (uint)fileTime.dwLowDateTime;
            return DateTime.FromFileTime(ticks);
        }

        /// <summary>
        /// The folder's last write time.
        /// </summary>
        public static DateTime GetDirectoryLastModifiedTime(string path) {
            return Directory.GetLastWriteTime(path);
        }
    }
}
