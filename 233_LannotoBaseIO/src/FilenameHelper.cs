using System;

namespace Lannoto.Base.IO {
    /// <summary>
    /// Names (of virtual machines, for example) made fit to be file or folder names.
    /// </summary>
    public static class FilenameHelper {
        /// <summary>
        /// Characters that a Windows file or folder name cannot hold, besides control characters.
        /// </summary>
        private static readonly char[] SpecialChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>
        /// A name without special characters is returned as it is. A name with one is escaped
        /// whole as URI data (Uri.EscapeDataString), so "vm:1" gives "vm%3A1"; the result holds
        /// only letters, digits, '%', '-', '_', '.' and '~', and Uri.UnescapeDataString gives the
        /// name back.
        /// </summary>
        public static string EncodeStringIfSpecialCharExists(string name) {
            if (string.IsNullOrEmpty(name)) {
                return name;
            }

            foreach (char c in name) {
                if (char.IsControl(c) || Array.IndexOf(SpecialChars, c) >= 0) {
                    return Uri.EscapeDataString(name);
                }
            }
            return name;
        }
    }
}
