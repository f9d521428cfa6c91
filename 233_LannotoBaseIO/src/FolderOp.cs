using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lannoto.Base.IO {
    /// <summary>
    /// Folder operations that report failures as "ALTERR_BASE_FOLDEROP_nnn|^|path" with the
    /// original exception inside.
    /// </summary>
    public static class FolderOp {
        public const string CreateFailed = "ALTERR_BASE_FOLDEROP_001";
        public const string DeleteFailed = "ALTERR_BASE_FOLDEROP_002";
        public const string MoveFailed = "ALTERR_BASE_FOLDEROP_003";
        public const string SizeFailed = "ALTERR_BASE_FOLDEROP_004";

        public static bool Exists(string path) {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Creates the folder and any missing parents; an existing folder is left as it is.
        /// </summary>
        public static void Create(string path) {
            try {
                Directory.CreateDirectory(path);
            } catch (Exception ex) {
                throw new Exception(CreateFailed + "|^|" + path, ex);
            }
        }

        /// <summary>
        /// Without filters the folder goes with everything in it. With filters only the files whose
        /// names match one of the regular expressions are deleted, in all subfolders.
        /// </summary>
        public static void Delete(string path, List<string> matchFileFilters = null) {
            try {
                if (!Directory.Exists(path)) {
                    return;
                }
                if (matchFileFilters == null) {
                    Directory.Delete(path, true);
                    return;
                }
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)) {
                    if (Matches(Path.GetFileName(file), matchFileFilters)) {
                        FileOp.SafeDelete(file, true);
                    }
                }
            } catch (Exception ex) {
                throw new Exception(DeleteFailed + "|^|" + path, ex);
            }
        }

        /// <summary>
        /// With overwrite an existing destination folder is deleted first.
        /// </summary>
        public static void SafeMove(string source, string destination, bool overwrite = false) {
            try {
                if (overwrite && Directory.Exists(destination)) {
                    Directory.Delete(destination, true);
                }
                Directory.Move(source, destination);
            } catch (Exception ex) {
                throw new Exception(MoveFailed + "|^|" + source + "|^|" + destination, ex);
            }
        }

        /// <summary>
        /// Total size of the files below the folder. Files whose full path matches one of the
        /// exclusion expressions are not counted; a missing folder has size 0.
        /// </summary>
        public static long GetSize(string path, List<string> excludePatterns = null) {
            try {
                if (!Directory.Exists(path)) {
                    return 0;
                }
                return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories)
                    .Where(f => excludePatterns == null || !Matches(f.FullName, excludePatterns))
                    .Sum(f => f.Length);
            } catch (Exception ex) {
                throw new Exception(SizeFailed + "|^|" + path, ex);
            }
        }

        private static bool Matches(string text, IEnumerable<string> patterns) {
            return patterns.Any(p => Regex.IsMatch(text, p, RegexOptions.IgnoreCase));
        }
    }
}
