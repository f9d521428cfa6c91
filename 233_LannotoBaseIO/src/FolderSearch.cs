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
    }
}
