/*
 * Puts paths into absolute form with one separator kind, then uses that form to strip a base
 * directory from a path by a case-insensitive prefix match.
 */
using System;
using System.IO;

namespace Lannoto.Common.Utils.IO
{
    public static class Paths
    {
        public static string NormalizePath(string path, bool ensureTerminated = false)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));

            path = Path.GetFullPath(path);
            path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (ensureTerminated && path.Length > 0 && path[path.Length - 1] != Path.DirectorySeparatorChar && path[path.Length - 1] != Path.VolumeSeparatorChar)
                path += Path.DirectorySeparatorChar;
            return path;
        }

        public static string MakeRelative(string fullPath, string baseDirectory)
        {
            fullPath = NormalizePath(fullPath);
            // The base gets a trailing separator, so C:\Source matches C:\Source\a but not
            // C:\Source2\a. C:\Source\Folder\File.txt gives Folder\File.txt. A path outside the
            // base gives null, and so does the base itself unless that path also ends with a
            // separator.
            baseDirectory = NormalizePath(baseDirectory, true);
            if (fullPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                return fullPath.Substring(baseDirectory.Length);
            return null;
        }

        public static bool IsRelative(string fullPath, string baseDirectory) => MakeRelative(fullPath,baseDirectory) != null;
    }
}
