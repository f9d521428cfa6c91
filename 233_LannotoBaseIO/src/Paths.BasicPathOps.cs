namespace Lannoto.Base.IO {
    public static partial class Paths {
        /// <summary>
        /// Trailing separator handling on a path's text alone, without touching the file system.
        /// </summary>
        public static class BasicPathOps {
            /// <summary>
            /// The path with one trailing backslash, so a file name can be appended; a path that
            /// already ends with a separator is returned as it is.
            /// </summary>
            public static string AddSlash(string path) {
                if (path == null) {
                    return null;
                }
                return path.EndsWith("\\") || path.EndsWith("/") ? path : path + "\\";
            }

            /// <summary>
            /// The path without its trailing separators, for example C:\Backups\ gives C:\Backups.
            /// </summary>
            public static string RemoveSlash(string path) {
                return path?.TrimEnd('\\', '/');
            }

            /// <summary>
            /// The drive letter of a local path, e.g. "D" for D:\Restore; empty when there is none.
            /// </summary>
            public static string GetDriveLetter(string path) {
                return !string.IsNullOrEmpty(path) && path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0])
                    ? path.Substring(0, 1).ToUpperInvariant()
                    : string.Empty;
            }

            /// <summary>
            /// True for a UNC path (\\server\share\..., also as \\?\UNC\...) or a path on a
            /// mapped network drive.
            /// </summary>
            public static bool IsNetworkLocation(string path) {
                if (string.IsNullOrEmpty(path)) {
                    return false;
                }
                if (path.StartsWith(@"\\?\UNC\", System.StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
                if (path.StartsWith(@"\\?\")) {
                    return false;
                }
                if (path.StartsWith(@"\\") || path.StartsWith("//")) {
                    return true;
                }
                if (path.Length >= 2 && path[1] == ':') {
                    try {
                        return new System.IO.DriveInfo(path.Substring(0, 1)).DriveType == System.IO.DriveType.Network;
                    } catch (System.Exception) {
                        return false;
                    }
                }
                return false;
            }
        }
    }
}
