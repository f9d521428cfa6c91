using System.Collections.Generic;
using System.IO;

namespace Lannoto.Base.IO {
    /// <summary>
    /// File searches by wildcard pattern ("*", "*.log"); a missing folder yields no files.
    /// </summary>
    public static class FolderSearch {
        public static IEnumerable<string> GetFilePattern(string folder, string filePattern) {
            return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, filePattern, SearchOption.TopDirectoryOnly) : new string[0];
        }

        public static IEnumerable<string> GetFilePatternRecursive(string folder, string filePattern) {
            return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, filePattern, SearchOption.AllDirectories) : new string[0];
        }
    }
}
