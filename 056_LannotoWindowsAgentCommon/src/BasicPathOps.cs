using System;
using System.IO;

namespace Lannoto.WindowsAgent.Common
{
    /// <summary>
    /// Small facts read from a path's text alone, without touching the file system.
    /// </summary>
    public static class BasicPathOps
    {
        /// <summary>
        /// The drive letter of a local path, e.g. "D" for D:\Restore; empty when there is none.
        /// </summary>
        public static string GetDriveLetter(string path)
        {
            return !string.IsNullOrEmpty(path) && path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0])
                ? path.Substring(0, 1).ToUpperInvariant()
                : string.Empty;
        }

        /// <summary>
        /// True for UNC paths such as \\server\share\folder (not \\?\ local long paths).
        /// </summary>
        public static bool IsNetworkLocation(this string path)
        {
            return !string.IsNullOrEmpty(path)
                && (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)
                    || (path.StartsWith(@"\\") && !path.StartsWith(@"\\?\") && !path.StartsWith(@"\\.\")));
        }
    }
}
