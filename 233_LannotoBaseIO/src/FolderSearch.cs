using System.Collections.Generic;
using System.IO;

namespace Lannoto.Base.IO {
    /// <summary>
    /// File searches by wildcard pattern ("*", "*.log") and subfolder listings; a missing folder yields none.
    /// </summary>
    public static class FolderSearch {
        public static IEnumerable<string> GetFilePattern(string folder, string filePattern) {
            return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, filePattern, SearchOption.TopDirectoryOnly) : new string[0];
        }

        public static IEnumerable<string> GetFilePatternRecursive(string folder, string filePattern) {
            return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, filePattern, SearchOption.AllDirectories) : new string[0];
        }

        public static IEnumerable<string> GetDirectories(string folder) {
            return Directory.Exists(folder) ? Directory.EnumerateDirectories(folder) : new string[0];
        }

        /// <summary>
        /// True when the folder holds no file and no subfolder; a missing folder counts as empty.
        /// </summary>
        public static bool IsDirectoryEmpty(string folder) {
            if (!Directory.Exists(folder)) {
                return true;
            }
            using (var entries = Directory.EnumerateFileSystemEntries(folder).GetEnumerator()) {
                return !entries.MoveNext();
            }
        }
    }
}
