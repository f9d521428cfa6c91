/*
 * Adds the Windows extended-length prefix to rooted paths when the platform is a Windows family,
 * so longer paths can be passed to file APIs; on other platforms, and for relative paths, the path
 * comes back unchanged.
 */
using System;
using System.IO;

namespace Lannoto.Common.Utils.IO
{
    public static class LongPaths
    {
        public static bool OSNeedsFixes = false;

        public const string LocalPathExtendedPrefix = @"\\?\";
        public const string UncPathExtendedPrefix = @"\\?\UNC\";

        static LongPaths()
        {
            var platform = Environment.OSVersion.Platform;
            // Set once in the static constructor; any of the four Windows platform IDs turns
            // prefixing on.
            OSNeedsFixes =
                platform == PlatformID.Win32S ||
                platform == PlatformID.Win32Windows ||
                platform == PlatformID.Win32NT ||
                platform == PlatformID.WinCE;
        }

        public static string Fix(string path)
        {
            if (OSNeedsFixes && !path.StartsWith(LocalPathExtendedPrefix))
            {
                // The UNC form keeps its server and share, so \\server\share\a becomes
                // \\?\UNC\server\share\a, while C:\a becomes \\?\C:\a.
                if (path.StartsWith(@"\\"))
                {
                    return UncPathExtendedPrefix + path.Substring(2);
                }
                else if (Path.IsPathRooted(path))
                {
                    return LocalPathExtendedPrefix + path;
                }
            }
            return path;
        }
    }
}
