/*
 * Helpers ProfileMigrator uses to build archive-relative names and to check directory arguments.
 */
using System;
using System.IO;
namespace Lannoto.Common.ProfileMigrator
{
    internal static class Utils
    {
        /// <summary>
        /// Drops the first sourcePath.Length characters and any leading separators: C:\p with
        /// C:\p\a\b.txt gives a\b.txt. Relies on targetPath starting with sourcePath.
        /// </summary>
        internal static string DifferentiatePath(string sourcePath, string targetPath)
            => targetPath.Substring(sourcePath.Length).TrimStart(Path.DirectorySeparatorChar);

        internal static void ValidateDirectory(string path, string pathName)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException($"Invalid {pathName}");
            }
        }

        internal static void ValidateDirectoryAndExistance(string path, string pathName)
        {
            ValidateDirectory(path, pathName);
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException($"{pathName} does not exist");
            }
        }
    }
}
