using System;
using System.IO;
using System.Linq;

namespace Lannoto.Base.IO {
    /// <summary>
    /// Path helpers; MakeRelative and SafePath can also be called as extensions on a string.
    /// </summary>
    public static partial class Paths {
        /// <summary>
        /// Windows limits plain paths to 259 characters; longer ones need the \\?\ prefix.
        /// </summary>
        public const int MaxShortPathLength = 259;

        private const string LongPathPrefix = @"\\?\";

        public static string Combine(string path1, string path2) {
            return Path.Combine(path1, path2);
        }

        /// <summary>
        /// Null or empty parts are skipped, so a relative part of "" adds nothing.
        /// </summary>
        public static string CombineMultiple(params string[] paths) {
            return Path.Combine(paths.Where(p => !string.IsNullOrEmpty(p)).ToArray());
        }

        public static string GetDirectoryName(string path) {
            return Path.GetDirectoryName(path);
        }

        public static string GetFileName(string path) {
            return Path.GetFileName(path);
        }

        public static string GetExtension(string path) {
            return Path.GetExtension(path);
        }

        /// <summary>
        /// True when both name the same location, ignoring case and a trailing separator.
        /// </summary>
        public static bool Compare(string path1, string path2) {
            return string.Equals(Trim(path1), Trim(path2), StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsLongFilePath(string path) {
            return path != null && path.Length > MaxShortPathLength;
        }

        /// <summary>
        /// The part of fullPath below baseDirectory: "" for the base itself, null when fullPath
        /// lies outside it. Case is ignored.
        /// </summary>
        public static string MakeRelative(this string fullPath, string baseDirectory) {
            string full = Trim(Path.GetFullPath(fullPath));
            string root = Trim(Path.GetFullPath(baseDirectory));
            if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase)) {
                return "";
            }
            root += Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full.Substring(root.Length) : null;
        }

        /// <summary>
        /// On Windows a path too long for the plain API gets the \\?\ prefix; elsewhere, and for
        /// short or already prefixed paths, the path is returned as it is.
        /// </summary>
        public static string SafePath(this string path) {
            if (Path.DirectorySeparatorChar != '\\' || !IsLongFilePath(path) || path.StartsWith(LongPathPrefix, StringComparison.Ordinal)) {
                return path;
            }
            return path.StartsWith(@"\\", StringComparison.Ordinal) ? LongPathPrefix + @"UNC\" + path.Substring(2) : LongPathPrefix + path;
        }

        /// <summary>
        /// A VM name made fit for a file name: each character that Windows forbids in a file name
        /// (&lt;&gt;:"/\|?* and control characters) becomes '_'.
        /// </summary>
        public static string SanitizeVmNameForPath(string vmName) {
            if (vmName == null) {
                return null;
            }
            char[] chars = vmName.ToCharArray();
            for (int i = 0; i < chars.Length; i++) {
                if (chars[i] < ' ' || "<>:\"/\\|?*".IndexOf(chars[i]) >= 0) {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        private static string Trim(string path) {
            return path?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
