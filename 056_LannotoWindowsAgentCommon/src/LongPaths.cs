/*
 * Adds and strips the Windows extended-length path prefixes; the static constructor decides
 * whether the platform is Windows-family, and otherwise both conversions return paths unchanged.
 */
using System;
using System.IO;

namespace Lannoto.WindowsAgent.Common
{
    public static class LongPaths
    {
        public static bool OSNeedsFixes = false;

        public const string LocalPathExtendedPrefix = @"\\?\";
        public const string UncPathExtendedPrefix = @"\\?\UNC\";

        static LongPaths()
        {
            PlatformID P = System.Environment.OSVersion.Platform;
            OSNeedsFixes = (((P == PlatformID.Win32S) || (P == PlatformID.Win32Windows)) || (P == PlatformID.Win32NT)) || (P == PlatformID.WinCE);
        }

        public static string Fix(this string path)
        {
            if (OSNeedsFixes && !path.StartsWith(@"\\?\"))
            {
                if (path.StartsWith(@"\\"))
                {
                    // A UNC path such as \\server\share becomes \\?\UNC\server\share, dropping its
                    // own two leading backslashes because the UNC prefix supplies them.
                    return UncPathExtendedPrefix + path.Substring(2);
                }
                else if (Path.IsPathRooted(path))
                {
                    return LocalPathExtendedPrefix + path;
                }
            }

            // Relative paths and paths already carrying a prefix are returned as given.
            return path;
        }

        public static string Revert(string path)
        {
            if (OSNeedsFixes)
            {
                if (path.IndexOf(UncPathExtendedPrefix) == 0)
                {
                    return @"\\" + path.Replace(UncPathExtendedPrefix, "");
                }
                else
                {
                    return path.Replace(LocalPathExtendedPrefix, "");
                }
            }
            else
            {
                return path;
            }
        }
    }
}
