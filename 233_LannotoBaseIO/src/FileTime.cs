using System;
using System.IO;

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
    }
}
